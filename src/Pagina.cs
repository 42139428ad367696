/*
 * Builds the local settings page as one HTML string on every call. It asks Win32 once for the
 * installed printers and the default. From the saved Config it then fills three dropdowns, one per
 * paper class (A4 sheets, labels, tickets), with a test-print button under each. It also lists the
 * authorized origins, each with its own remove button. Everything posts back to /config or
 * /prueba, and printer names, origins and the message all pass through H before they enter the
 * markup.
 */
namespace GARRIVO.Impresora;

static class Pagina
{
    // Página local de configuración: una impresora por tamaño, pruebas y sitios autorizados.
    public static string Html(Config config, string? mensaje = null)
    {
        // Each test button is its own form that carries only the hidden tipo, so /prueba learns
        // the paper class but not the dropdown's current, possibly unsaved, choice.
        static string Prueba(string tipo, string texto) =>
            $"<form method=\"post\" action=\"/prueba\" style=\"display:inline\">" +
            $"<input type=\"hidden\" name=\"tipo\" value=\"{tipo}\"><button class=\"chico\">{texto}</button></form>";

        // Read once and shared by all three Selector calls, so every dropdown lists the same
        // printers; when Win32 reports no default, the label reads "(ninguna)".
        List<string> impresoras = Win32.Impresoras();
        string predeterminada = Win32.Predeterminada() ?? "(ninguna)";

        // The empty-valued first option stands for Windows' default. An option is marked selected
        // only on an exact name match. So if elegida is empty, or names a printer that is no
        // longer installed such as "Vieja", nothing is marked and the browser shows the default
        // option.
        string Selector(string nombre, string elegida)
        {
            var html = new System.Text.StringBuilder(
                $"<select name=\"{nombre}\"><option value=\"\">La predeterminada de Windows ({H(predeterminada)})</option>");
            foreach (string impresora in impresoras)
                html.Append($"<option value=\"{H(impresora)}\"{(impresora == elegida ? " selected" : "")}>" +
                    $"{H(impresora)}</option>");
            return html.Append("</select>").ToString();
        }

        var sitios = new System.Text.StringBuilder();
        // Each remove form resends the three saved printer names as hidden fields next to quitar,
        // because /config reads them too; removing a site therefore keeps the stored choices, not
        // whatever the dropdowns currently show.
        foreach (string origen in config.Origenes)
        {
            sitios.Append($"<li>{H(origen)} <form method=\"post\" action=\"/config\" style=\"display:inline\">" +
                $"<input type=\"hidden\" name=\"hojas\" value=\"{H(config.Hojas)}\">" +
                $"<input type=\"hidden\" name=\"etiquetas\" value=\"{H(config.Etiquetas)}\">" +
                $"<input type=\"hidden\" name=\"tickets\" value=\"{H(config.Tickets)}\">" +
                $"<input type=\"hidden\" name=\"quitar\" value=\"{H(origen)}\">" +
                "<button class=\"chico\">Quitar</button></form></li>");
        }

        // The $$ prefix makes single braces literal, so the CSS needs no escaping and only the
        // doubled braces interpolate.
        return $$"""
            <!doctype html>
            <html lang="es"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
            <title>R CIB Impresora</title>
            <style>
              body { font-family: system-ui, Segoe UI, sans-serif; background: #f4f6f8; color: #1d2733; margin: 0; }
              main { max-width: 720px; margin: 32px auto; background: #fff; border-radius: 12px; padding: 24px 28px; box-shadow: 0 2px 10px rgba(0,0,0,.08); }
              h1 { font-size: 1.4rem; margin: 0 0 4px; } p { line-height: 1.5; }
              label { display: block; font-weight: 600; margin: 16px 0 6px; }
              select { width: 100%; padding: 8px; font-size: 1rem; border: 1px solid #c5ced8; border-radius: 6px; }
              button { background: #1f8a4c; color: #fff; border: 0; border-radius: 6px; padding: 10px 18px; font-size: 1rem; cursor: pointer; margin-top: 18px; }
              button.chico { padding: 4px 10px; font-size: .85rem; margin: 6px 0 0; background: #5a6b7d; }
              .ok { background: #e7f6ec; border: 1px solid #9fd8b2; padding: 10px 14px; border-radius: 8px; }
              .suave { color: #5a6b7d; font-size: .9rem; } ul { padding-left: 20px; }
            </style></head><body><main>
            <h1>R CIB Impresora</h1>
            <p class="suave">Versión 1.0.4 · Imprime directo desde R CIB Encomiendas, sin vista previa. Funciona solo en esta PC.</p>
            {{(mensaje == null ? "" : "<p class=\"ok\">" + H(mensaje) + "</p>")}}
            <form method="post" action="/config">
              <label>Hojas A4 (comprobantes, planillas, liquidaciones)</label>{{Selector("hojas", config.Hojas)}}
              {{Prueba("hojas", "Imprimir prueba A4")}}
              <label>Etiquetas (10 x 10 / 10 x 15 cm)</label>{{Selector("etiquetas", config.Etiquetas)}}
              {{Prueba("etiquetas", "Imprimir prueba de etiqueta")}}
              <label>Tickets (80 mm)</label>{{Selector("tickets", config.Tickets)}}
              {{Prueba("tickets", "Imprimir prueba de ticket")}}
              <div><button>Guardar</button></div>
            </form>
            <h2 style="font-size:1.1rem;margin-top:28px">Sitios autorizados a imprimir</h2>
            <ul>{{(sitios.Length == 0 ? "<li class=\"suave\">Ninguno todavía: se autoriza la primera vez que el sistema lo pide.</li>" : sitios.ToString())}}</ul>
            <p class="suave">Cada página va a la impresora de su tamaño. Para desinstalar: Configuración de Windows → Aplicaciones → R CIB Impresora.</p>
            </main></body></html>
            """;
    }

    /// <summary>
    /// HtmlEncode escapes quotes as well as &lt;, &gt; and &amp;, so one helper serves both element
    /// text and double-quoted attribute values.
    /// </summary>
    static string H(string texto) => System.Net.WebUtility.HtmlEncode(texto);
}
