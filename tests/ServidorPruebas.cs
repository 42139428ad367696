/*
 * Talks over HTTP to the server that Arranque starts once in-process, resetting the saved Config
 * and deleting the output file before most cases. It covers /estado, the CORS preflight, unknown
 * routes, /imprimir routing and rejections, the page's printer list, /config's origin check,
 * /prueba and /autorizar. The printers Oficina (the default), Zebra and Ticketera come from the
 * stubs, and what gets printed is read back from Arranque.Salida.
 */
using System.Net;
using System.Text.Json;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using Xunit;
using static GARRIVO.Impresora.Pruebas.Arranque;

namespace GARRIVO.Impresora.Pruebas;

public class ServidorPruebas
{
    [Fact]
    public async Task EstadoDiceSiElOrigenEstaAutorizado()
    {
        Configurar(Sitio);
        var ajeno = await Pedir(HttpMethod.Get, "/estado", "http://x");
        Assert.Equal("{\"ok\":true,\"version\":\"1.0.4\",\"autorizado\":false}", await ajeno.Content.ReadAsStringAsync());
        var propio = await Pedir(HttpMethod.Get, "/estado", Sitio);
        Assert.Equal("{\"ok\":true,\"version\":\"1.0.4\",\"autorizado\":true}", await propio.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OptionsRespondeLaPreguntaPreviaDelNavegador()
    {
        // The preflight gets 204 and echoes the caller's Origin, allows the custom X-Copias
        // header, and answers Private Network Access so a public page may reach the loopback
        // address.
        var respuesta = await Pedir(HttpMethod.Options, "/imprimir", "http://x");
        Assert.Equal(HttpStatusCode.NoContent, respuesta.StatusCode);
        Assert.Equal("http://x", respuesta.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("X-Copias", respuesta.Headers.GetValues("Access-Control-Allow-Headers").Single());
        Assert.Equal("true", respuesta.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
    }

    [Fact]
    public async Task RutaDesconocidaDa404()
    {
        var respuesta = await Pedir(HttpMethod.Get, "/nada", null);
        Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
    }
}

public class ImprimirPruebas
{
    static async Task<JsonElement> Json(HttpResponseMessage respuesta) =>
        JsonDocument.Parse(await respuesta.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task CadaPaginaVaALaImpresoraDeSuTamano()
    {
        // Hojas no está instalada: va a la predeterminada, la primera de IMPRESORAS.
        Configurar(new Config { Hojas = "Vieja", Tickets = "Ticketera" }, Sitio);
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(PageSize.A4); // 595 x 842 pt: 2479 x 3508 puntos a 300 dpi
        // The second page is 80 x 200 mm converted to points (80 / 25.4 * 72 ≈ 226.8 by about
        // 566.9), narrow enough to be classified as a ticket.
        pdf.AddPage(80 / 25.4 * 72, 200 / 25.4 * 72);
        // X-Titulo travels percent-encoded as UTF-8 and is expected back decoded as "Envío 42" on
        // each job's Documento line.
        var respuesta = await Pedir(HttpMethod.Post, "/imprimir", Sitio, new ByteArrayContent(pdf.Build()),
            ("X-Copias", "2"), ("X-Titulo", "Env%C3%ADo%2042"));

        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        Assert.Equal("1 pág. (Hoja) × 2 en Oficina; 1 pág. (Ticket) × 2 en Ticketera",
            (await Json(respuesta)).GetProperty("detalle").GetString());
        // Splitting on the end marker yields one chunk per print job. In the A4 job the single
        // page is listed twice, once for each of the 2 copies.
        var documentos = File.ReadAllText(Salida).Split("Fin: impreso\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, documentos.Length);
        Assert.Equal("Impresora: Oficina\nDocumento: Envío 42\n" +
            "Página 1: origen 2479 x 3508, destino 0,0 2479 x 3508\n" +
            "Página 2: origen 2479 x 3508, destino 0,0 2479 x 3508\n", documentos[0]);
        // El ticket va al ancho del papel, en bandas del alto del papel: dos por copia.
        Assert.StartsWith("Impresora: Ticketera\nDocumento: Envío 42\n", documentos[1]);
        Assert.Equal(4, documentos[1].Split('\n').Count(l => l.StartsWith("Página")));
    }

    [Fact]
    public async Task RechazaSitiosNoAutorizadosYLoQueNoEsPdf()
    {
        Configurar(Sitio);
        var pdf = new ByteArrayContent(Impresion.PdfDePrueba(210, 297, "x"));
        // A valid PDF from an unlisted origin gets 403, and a non-PDF body from the authorized
        // origin gets 400; since Configurar deleted Salida, its absence shows that neither request
        // reached a printer.
        Assert.Equal(HttpStatusCode.Forbidden, (await Pedir(HttpMethod.Post, "/imprimir", "app://otro", pdf)).StatusCode);
        var texto = new ByteArrayContent("hola"u8.ToArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await Pedir(HttpMethod.Post, "/imprimir", Sitio, texto)).StatusCode);
        Assert.False(File.Exists(Salida));
    }

    [Fact]
    public async Task LaPaginaListaLasImpresoras()
    {
        // A fresh Config selects no printer, so no option carries " selected" and the exact option
        // markup below can match.
        Configurar();
        var html = await (await Pedir(HttpMethod.Get, "/", null)).Content.ReadAsStringAsync();
        Assert.Contains("La predeterminada de Windows (Oficina)", html);
        foreach (var impresora in new[] { "Oficina", "Zebra", "Ticketera" })
            Assert.Contains($"<option value=\"{impresora}\">{impresora}</option>", html);
    }

    [Fact]
    public async Task ConfigGuardaSoloDesdeLaPaginaPropia()
    {
        Configurar(Sitio, "https://viejo.example");
        var form = new StringContent("hojas=Zebra&etiquetas=&tickets=Ticketera&quitar=https%3A%2F%2Fviejo.example");
        // Sitio may print but is still refused here; only the page's own origin may save, so Hojas
        // keeps the empty value from the fresh Config.
        var ajena = await Pedir(HttpMethod.Post, "/config", Sitio, form);
        Assert.Equal(HttpStatusCode.Forbidden, ajena.StatusCode);
        Assert.Equal("", Config.Cargar().Hojas);

        // From the loopback origin the form is applied: an empty etiquetas means Windows' default,
        // and quitar removes the old site, leaving only Sitio.
        await Pedir(HttpMethod.Post, "/config", "http://127.0.0.1:17777", form);
        var config = Config.Cargar();
        Assert.Equal(("Zebra", "", "Ticketera"), (config.Hojas, config.Etiquetas, config.Tickets));
        Assert.Equal([Sitio], config.Origenes);
    }

    [Fact]
    public async Task PruebaDeTicket()
    {
        Configurar(new Config { Tickets = "Ticketera" });
        // /prueba answers with the page's HTML, where H turns characters such as á and × into
        // numeric entities, so the text is decoded before the comparison.
        var respuesta = await Pedir(HttpMethod.Post, "/prueba", "http://127.0.0.1:17777", new StringContent("tipo=tickets"));
        Assert.Contains("Prueba enviada: 1 pág. (Ticket) × 1 en Ticketera",
            WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync()));
        Assert.StartsWith("Impresora: Ticketera\nDocumento: Prueba R CIB\n", File.ReadAllText(Salida));
    }

    [Fact]
    public async Task AutorizarConFirmaInvalida()
    {
        Configurar();
        // A token that fails verification is refused with 403 and a JSON error, and no origin is
        // added; Firma.Valida also rejects a three-part token and a part that uses characters
        // outside base64.
        var respuesta = await Pedir(HttpMethod.Post, "/autorizar", Sitio, new StringContent("e30.AAAA"));
        Assert.Equal(HttpStatusCode.Forbidden, respuesta.StatusCode);
        Assert.Equal("Autorización inválida.", (await Json(respuesta)).GetProperty("error").GetString());
        Assert.Empty(Config.Cargar().Origenes);
        Assert.False(Firma.Valida("e30.AAAA.AAAA", Sitio));
        Assert.False(Firma.Valida("e30.no*es*base64", Sitio));
    }
}
