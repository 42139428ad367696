/*
 * Runs a small HTTP/1.1 server on the loopback interface that passes PDF bodies from approved web
 * origins to Impresion.Imprimir and serves a local settings page. Iniciar accepts connections
 * forever and hands each one to Atender on the thread pool. Atender has Leer parse one request,
 * and Responder routes it and writes exactly one response through Enviar before the socket closes.
 * Approved origins live in the config's Origenes list. Autorizado, AutorizarFirmado and the
 * settings save each load, change and save that list while holding the UnaPregunta semaphore.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace GARRIVO.Impresora;

internal static class Servidor
{
    /// <summary>
    /// Count of one, shared by every path that edits and saves the config, and it keeps at most one
    /// approval question open at a time.
    /// </summary>
    private static readonly SemaphoreSlim UnaPregunta = new(1, 1);
    /// <summary>
    /// Maps an origin to the local time it was last refused; it is only read or written inside
    /// Autorizado while UnaPregunta is held.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Rechazados = [];

    /// <summary>
    /// Leer lower-cases the header names, so lookups here must use lower-case keys such as "origin"
    /// or "x-copias".
    /// </summary>
    private sealed record Pedido(string Metodo, string Ruta, Dictionary<string, string> Encabezados, byte[] Cuerpo)
    {
        public string? Origen => Encabezados.TryGetValue("origin", out var o) ? o : null;

        /// <summary>
        /// A missing header yields "" rather than null, so callers can parse or compare it
        /// directly.
        /// </summary>
        public string Encabezado(string nombre) => Encabezados.TryGetValue(nombre, out var v) ? v : "";
    }

    public static async Task Iniciar()
    {
        // Because it binds to loopback only, just processes on this machine, browsers included,
        // can connect.
        var escucha = new TcpListener(IPAddress.Loopback, 17777);
        escucha.Start();
        Registro.Escribir("Escuchando en http://127.0.0.1:17777 (versión 1.0.4).");
        while (true)
        {
            var cliente = await escucha.AcceptTcpClientAsync();
            // The client is served without awaiting, so a slow request or an open approval
            // question doesn't stop new connections. Nothing observes this task, which is why
            // Atender catches everything itself.
            _ = Task.Run(() => Atender(cliente));
        }
    }

    private static async Task Atender(TcpClient cliente)
    {
        // Disposing the client closes the socket after the single response, which matches the
        // Connection: close header that Enviar sends.
        using (cliente)
        {
            try
            {
                cliente.ReceiveTimeout = 30000;
                var red = cliente.GetStream();
                var pedido = await Leer(red);
                // A null request (peer closed early, malformed request line or rejected length)
                // gets no response at all.
                if (pedido != null)
                    await Responder(red, pedido);
            }
            catch (Exception ex)
            {
                Registro.Escribir("Error atendiendo un pedido: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line that ends the headers is consumed,
    /// which leaves the body in the stream for the Content-Length read. At 32768 header bytes the
    /// loop stops and parsing goes on with what was read.
    /// </summary>
    private static async Task<Pedido?> Leer(NetworkStream red)
    {
        // Leer hasta el final de los encabezados
        var memoria = new MemoryStream();
        var uno = new byte[1];
        while (memoria.Length < 32768)
        {
            if (await red.ReadAsync(uno) == 0) return null;
            memoria.WriteByte(uno[0]);
            var b = memoria.GetBuffer();
            var n = memoria.Length;
            // GetBuffer avoids a copy. The length n bounds the check because the underlying buffer
            // can be larger than the data written.
            if (n >= 4 && b[n - 4] == 13 && b[n - 3] == 10 && b[n - 2] == 13 && b[n - 1] == 10) break;
        }
        var crudo = Encoding.ASCII.GetString(memoria.ToArray()).Split("\r\n");
        var primera = crudo[0].Split(' ');
        // The request line needs at least a method and a path; "POST /imprimir HTTP/1.1" splits
        // into three parts.
        if (primera.Length < 2) return null;
        var encabezados = new Dictionary<string, string>();
        foreach (var linea in crudo.Skip(1))
        {
            var i = linea.IndexOf(':');
            // Splits at the first colon only, so values that contain colons stay whole. A repeated
            // header keeps its last value, and lines without a name before a colon are ignored.
            if (i > 0) encabezados[linea[..i].Trim().ToLowerInvariant()] = linea[(i + 1)..].Trim();
        }
        // An absent or unparsable Content-Length counts as 0, which gives an empty body.
        var largo = encabezados.TryGetValue("content-length", out var s) && int.TryParse(s, out var v) ? v : 0;
        if (largo < 0 || largo > 60_000_000) return null;
        var cuerpo = new byte[largo];
        var leido = 0;
        while (leido < largo)
        {
            var r = await red.ReadAsync(cuerpo.AsMemory(leido, largo - leido));
            // If the peer closes early, the loop stops and the rest of the declared length stays
            // as zero bytes.
            if (r == 0) break;
            leido += r;
        }
        // The query string is cut off, so "/estado?x=1" routes as "/estado". Upper-casing the
        // method makes method matching case-insensitive.
        return new Pedido(primera[0].ToUpperInvariant(), primera[1].Split('?')[0], encabezados, cuerpo);
    }

    private static async Task Responder(NetworkStream red, Pedido pedido)
    {
        var config = Config.Cargar();
        var origen = pedido.Origen;
        var cors = new Dictionary<string, string>();
        // Any foreign origin gets CORS headers, approved or not, so approval is enforced per
        // route. The listener's own page is same-origin and needs none.
        if (origen != null && origen != "http://127.0.0.1:17777")
        {
            cors["Access-Control-Allow-Origin"] = origen;
            cors["Vary"] = "Origin";
            cors["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            cors["Access-Control-Allow-Headers"] = "Content-Type, X-Copias, X-Titulo";
            cors["Access-Control-Allow-Private-Network"] = "true";
            cors["Access-Control-Max-Age"] = "600";
        }

        if (pedido.Metodo == "OPTIONS")
        {
            // Preflights get 204 with an empty body whatever the path.
            await Enviar(red, 204, "text/plain", [], cors);
            return;
        }

        switch (pedido.Metodo, pedido.Ruta)
        {
            case ("GET", "/estado"):
                // Only reports whether the origin is already listed; this route never prompts.
                var autorizado = origen != null && config.Origenes.Contains(origen);
                await Json(red, $"{{\"ok\":true,\"version\":\"1.0.4\",\"autorizado\":{(autorizado ? "true" : "false")}}}", cors);
                break;

            case ("POST", "/autorizar"):
                // With no origin or no body, this falls back to the interactive approval, and a
                // missing origin is always refused. Otherwise the body is read as ASCII and must
                // pass Firma.Valida for this origin, which approves the site without a question.
                if (origen == null || pedido.Cuerpo.Length == 0)
                {
                    if (origen == null || !await Autorizado(origen, config))
                    {
                        await Json(red, Error("No autorizado en esta PC."), cors, 403);
                        break;
                    }
                    await Json(red, "{\"ok\":true}", cors);
                    break;
                }
                if (!Firma.Valida(Encoding.ASCII.GetString(pedido.Cuerpo), origen))
                {
                    await Json(red, Error("Autorización inválida."), cors, 403);
                    break;
                }
                AutorizarFirmado(origen);
                await Json(red, "{\"ok\":true}", cors);
                break;

            case ("POST", "/imprimir"):
                if (origen == null || !await Autorizado(origen, config))
                {
                    await Json(red, Error("Este sitio no está autorizado a imprimir en esta PC."), cors, 403);
                    break;
                }
                // Only the five-byte "%PDF-" prefix is checked.
                if (pedido.Cuerpo.Length < 5 || Encoding.ASCII.GetString(pedido.Cuerpo, 0, 5) != "%PDF-")
                {
                    await Json(red, Error("No es un PDF."), cors, 400);
                    break;
                }
                try
                {
                    // A missing or non-numeric X-Copias means one copy; any other parsed value is
                    // passed through as is.
                    var copias = int.TryParse(pedido.Encabezado("x-copias"), out var c) ? c : 1;
                    // The title arrives percent-encoded because header bytes are read as ASCII. If
                    // it is empty, a fixed default title is used.
                    var titulo = Uri.UnescapeDataString(pedido.Encabezado("x-titulo"));
                    var detalle = await Impresion.Imprimir(pedido.Cuerpo, copias,
                        titulo == "" ? "R CIB Encomiendas" : titulo, Config.Cargar());
                    Registro.Escribir($"Impreso desde {origen}: {detalle}");
                    // JsonEncodedText.Encode escapes quotes and backslashes in the detail, so the
                    // JSON stays valid.
                    await Json(red, "{\"ok\":true,\"detalle\":\"" + JsonEncodedText.Encode(detalle) + "\"}", cors);
                }
                catch (Exception ex)
                {
                    Registro.Escribir("No se pudo imprimir: " + ex);
                    await Json(red, Error(ex.Message), cors, 500);
                }
                break;

            case ("GET", "/"):
                // The settings page is sent without CORS headers, so scripts from other origins
                // can't read it.
                await Enviar(red, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Pagina.Html(config)), []);
                break;

            case ("POST", "/config") or ("POST", "/prueba"):
                // Only posts whose Origin header equals the listener's own origin, as from the
                // form served at "/", may save settings or print a test. A request with no Origin
                // is refused.
                if (origen != "http://127.0.0.1:17777")
                {
                    await Enviar(red, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Prohibido"), []);
                    break;
                }
                var form = Formulario(Encoding.UTF8.GetString(pedido.Cuerpo));
                string? mensaje = null;
                if (pedido.Ruta == "/config")
                {
                    // Same semaphore as the approvals, and the config loaded again inside it, so a
                    // save never overwrites a site approved meanwhile, nor is overwritten by it.
                    await UnaPregunta.WaitAsync();
                    try
                    {
                        config = Config.Cargar();
                        config.Hojas = form.GetValueOrDefault("hojas", "");
                        config.Etiquetas = form.GetValueOrDefault("etiquetas", "");
                        config.Tickets = form.GetValueOrDefault("tickets", "");
                        // Each save can remove one approved origin, named by the "quitar" field.
                        if (form.TryGetValue("quitar", out var quitar))
                            config.Origenes.Remove(quitar);
                        config.Guardar();
                    }
                    finally
                    {
                        UnaPregunta.Release();
                    }
                    mensaje = "Configuración guardada.";
                }
                else
                {
                    (double ancho, double alto, string nombre) = form.GetValueOrDefault("tipo") switch
                    {
                        "etiquetas" => (100.0, 100.0, "Etiqueta 10 x 10 cm"),
                        "tickets" => (80.0, 120.0, "Ticket 80 mm"),
                        _ => (210.0, 297.0, "Hoja A4"),
                    };
                    try
                    {
                        // The test prints one copy using the config loaded at the start of this
                        // request.
                        var detalle = await Impresion.Imprimir(Impresion.PdfDePrueba(ancho, alto, nombre), 1, "Prueba R CIB", config);
                        mensaje = "Prueba enviada: " + detalle;
                    }
                    catch (Exception ex)
                    {
                        mensaje = "No se pudo imprimir la prueba: " + ex.Message;
                    }
                }
                // The config is reloaded so the returned page shows what was just saved.
                await Enviar(red, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Pagina.Html(Config.Cargar(), mensaje)), []);
                break;

            default:
                await Enviar(red, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("No encontrado"), cors);
                break;
        }
    }

    /// <summary>
    /// Blocks synchronously on the semaphore. If the origin is already listed, it returns without
    /// saving or logging, so repeated signed approvals are harmless.
    /// </summary>
    private static void AutorizarFirmado(string origen)
    {
        UnaPregunta.Wait();
        try
        {
            var config = Config.Cargar();
            if (config.Origenes.Contains(origen)) return;
            config.Origenes.Add(origen);
            config.Guardar();
            Registro.Escribir("Sitio autorizado con la firma del sistema: " + origen);
        }
        finally
        {
            UnaPregunta.Release();
        }
    }

    private static async Task<bool> Autorizado(string origen, Config config)
    {
        // Fast path on the caller's config without taking the semaphore. Origins that aren't
        // absolute http or https URIs, such as the literal "null", are refused without a question.
        if (config.Origenes.Contains(origen)) return true;
        if (!Uri.TryCreate(origen, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http")) return false;

        // Only one approval runs at a time, so two requests from the same new site raise a single
        // question. AutorizarFirmado and the settings save take the same semaphore, so the load,
        // change and save of the config never overlap.
        await UnaPregunta.WaitAsync();
        try
        {
            var actual = Config.Cargar();
            // Checked again after acquiring the semaphore: a second request that waited while the
            // first was approved returns true without a second question.
            if (actual.Origenes.Contains(origen)) return true;

            // A refused origin gets false for one minute with no question, and after that it is
            // asked again.
            if (Rechazados.TryGetValue(origen, out var rechazado) && DateTime.Now - rechazado < TimeSpan.FromMinutes(1))
                return false;
            var permitir = Win32.Pregunta(
                $"¿Permitir que {origen} imprima directo en las impresoras de esta PC?\n\n" +
                "Respondé Sí solo si es el sistema R CIB Encomiendas de tu empresa.");
            if (!permitir)
            {
                Rechazados[origen] = DateTime.Now;
                return false;
            }

            actual.Origenes.Add(origen);
            if (u.Host is "localhost" or "127.0.0.1")
            {
                // Autorizar también la otra forma de nombrar al sitio.
                var otro = $"{u.Scheme}://{(u.Host == "localhost" ? "127.0.0.1" : "localhost")}{(u.IsDefaultPort ? "" : $":{u.Port}")}";
                if (!actual.Origenes.Contains(otro)) actual.Origenes.Add(otro);
            }
            actual.Guardar();
            Registro.Escribir("Sitio autorizado: " + origen);
            return true;
        }
        finally
        {
            UnaPregunta.Release();
        }
    }

    /// <summary>
    /// Parses a form-encoded body by splitting pairs on '&amp;' (empty pairs dropped) and keys from
    /// values at the first '='. Both parts are URL-decoded, a key with no '=' maps to "", and a
    /// duplicate key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> Formulario(string cuerpo)
    {
        var resultado = new Dictionary<string, string>();
        foreach (var par in cuerpo.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var partes = par.Split('=', 2);
            resultado[WebUtility.UrlDecode(partes[0])] = partes.Length > 1 ? WebUtility.UrlDecode(partes[1]) : "";
        }
        return resultado;
    }

    private static string Error(string mensaje) => "{\"ok\":false,\"error\":\"" + JsonEncodedText.Encode(mensaje) + "\"}";

    private static Task Json(NetworkStream red, string json, Dictionary<string, string> encabezados, int estado = 200)
        => Enviar(red, estado, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json), encabezados);

    private static async Task Enviar(NetworkStream red, int estado, string tipo, byte[] cuerpo, Dictionary<string, string> encabezados)
    {
        // Only the codes this class uses have names, so 500 goes out as "500 Error".
        var nombre = estado switch { 200 => "OK", 204 => "No Content", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", _ => "Error" };
        // Content-Length is always sent, even when it is 0, because the connection closes after
        // the response.
        var respuesta = new StringBuilder($"HTTP/1.1 {estado} {nombre}\r\nContent-Type: {tipo}\r\nContent-Length: {cuerpo.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n");
        foreach (var (clave, valor) in encabezados)
            respuesta.Append($"{clave}: {valor}\r\n");
        respuesta.Append("\r\n");
        await red.WriteAsync(Encoding.ASCII.GetBytes(respuesta.ToString()));
        // The body is written separately after the ASCII header block, and empty bodies skip the
        // write.
        if (cuerpo.Length > 0) await red.WriteAsync(cuerpo);
        await red.FlushAsync();
    }
}
