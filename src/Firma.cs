/*
 * Validates a two-part token against an expected origin. It first checks an RSA PKCS#1 SHA-256
 * signature over the token's first part, trying each embedded public key in turn. Only after a key
 * matches does it decode that first part as JSON and compare its "origen" property with the given
 * origin. Any malformed token, bad base64, or parse failure ends in false rather than an
 * exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GARRIVO.Impresora;

/// <summary>
/// Comprueba que un origen de impresiones viene acompañado de una firma válida.
/// </summary>
internal static class Firma
{
    // Las claves cuya firma se acepta, fijadas en el código al compilar.
    // Sólo la pública: leer estos trozos no permite falsificar nada, sólo comprobarlo.
    private static readonly string[] ClavesPublicas =
    {
        """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtlQ8TP+gOujGoJ96dgO7
        Vbn4qsu8XW/Qet2F74WQHLRILM9A62fXvdWJnTIW5s5FgQJwHaP3r6JeOlLLTW3T
        EPWJ0TEOgqIsqXQKIqjaywMArJgEoTpe0tB54VMQgplIqbRUqxKwjA4IEGOQQYMp
        lbeCLUKYIaiY6+z0m044kLtCZu5GnwA3i/ahbrYpDAxNkykZuVdNCmVxzEfnFUR+
        cWJSPL+UcFb57zCUlJeHPGa/lejcpNEtW0hpnzwOai0QSHwlF/6J62OFeUdb+kUr
        Ii+UekpjfJiJ0M8VknKyolYFs+gn1rFc1YXk5TnCkFsTHiB7UBO+2VJhOeABu6p4
        GwIDAQAB
        -----END PUBLIC KEY-----
        """,
        """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAsUU/XmW8O4nw59Ha22fO
        R9pX1hW/ibKkviLC6LYQNbzvI1FYXbF+V3+7gHnlK73NOiPzDwugkC+lGzZwtcLU
        WUPcjwAcXAVmIdo04wvK/tbnIzK//pGQ3svip0zGRCNybttt9k6uJJXY4Mcz3Xl1
        kxgNvJBvFTd4TA7nJAtercn/00Fx3EpG3z6w593chMYruTyFVdLWzIt5BMxqJYCL
        KLKjz68vWMhRXVXb3Bou5UGmhqS9yJK0tjN49IXhzKlZdxRp4LrIa+vGQkpMppah
        2OdP/yVkZKYvDWmU9CQFVjbyvBsyFzrDJrda3JxmBO3YbPGXIa5Tk4yurveAK8aj
        IQIDAQAB
        -----END PUBLIC KEY-----
        """
    };

    /// <summary>Formato: base64url({"origen":...}) y base64url(RSA-SHA256 del primer trozo), separados por un punto.</summary>
    public static bool Valida(string token, string origen)
    {
        try
        {
            var p = token.Trim().Split('.');
            if (p.Length != 2) return false;

            // The signature covers the base64url text exactly as sent, not its decoded bytes, so
            // the signer must sign those same characters.
            var datos = Encoding.ASCII.GetBytes(p[0]);
            var firma = Base64Url(p[1]);

            var valida = false;
            // Keys are tried in order, and the first one that verifies ends the loop. Each RSA
            // object is disposed at the end of its iteration.
            foreach (var pem in ClavesPublicas)
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                if (rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) { valida = true; break; }
            }
            if (!valida) return false;
            using var doc = JsonDocument.Parse(Base64Url(p[0]));
            // A missing property gives false. A non-string value makes GetString throw, which the
            // catch turns into false. The comparison is ordinal and case-sensitive.
            return doc.RootElement.TryGetProperty("origen", out var o) && o.GetString() == origen;
        }
        catch (Exception) { return false; }
    }

    private static byte[] Base64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores standard base64 and pads to a multiple of four. For example, a length of 6 gets
        // 2 '=' characters and a length of 8 gets none. A length of 5 gets 3, which
        // FromBase64String rejects.
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }

}
