using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace GARRIVO.Impresora;

static class Impresion
{

    // Impresiones de documentos: 1 a la vez, para que no se mezclen los trabajos en la cola.
    static readonly SemaphoreSlim UnaALaVez = new(1, 1);

    public enum Tipo { Hoja, Etiqueta, Ticket }

    public static Tipo Clasificar(double anchoMm, double altoMm)
    {
        double chico = Math.Min(anchoMm, altoMm), grande = Math.Max(anchoMm, altoMm);
        // The shorter side decides tickets whatever the length, so an 80 x 300 mm receipt is still
        // a ticket. For example 100 x 150 falls to the label branch, and 210 x 297 becomes a
        // sheet.
        if (chico <= 85) return Tipo.Ticket;  // 72–80 mm + margen
        if (grande <= 200) return Tipo.Etiqueta;
        return Tipo.Hoja;
    }

    // impresora que corresponde al tamaño; Windows no la conoce -> predeterminada.
    public static string Destino(Tipo t, Config c)
    {
        string impresora = t == Tipo.Etiqueta ? c.Etiquetas :
            t == Tipo.Ticket ? c.Tickets : c.Hojas;
        // The configured name must match an installed printer exactly. An empty value means the
        // Windows default.
        if (impresora != "" && Win32.Impresoras().Contains(impresora)) return impresora;
        // venía de la configuración y Windows ya no la tiene: va a la predeterminada.
        return Win32.Predeterminada() ?? throw new InvalidOperationException(
            "No hay ninguna impresora predeterminada en Windows.");
    }

    // PDF de una sola página del tamaño pedido, con un texto y un recuadro, para probar impresoras.
    public static byte[] PdfDePrueba(double ancho, double alto, string texto)
    {
        // 72 points per inch, so 210 mm gives about 595 pt.
        double aPts(double mm) => mm / 25.4 * 72;
        double anchoPts = aPts(ancho), altoPts = aPts(alto);
        // Backslash and parentheses delimit PDF literal strings, so they are escaped. The
        // backslash is escaped first so the added backslashes are not doubled.
        string textoPdf = texto.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        // The font size is kept between 8 and 18. An 80 mm ticket (227 pt) gives about 10.
        double tamano = Math.Max(8, Math.Min(18, anchoPts / 22)); // que entre en el ancho
        string contenido = $"BT /F1 {tamano:0} Tf 18 {altoPts - 40:0} Td ({textoPdf}) Tj " +
            $"0 -{tamano + 8:0} Td (R CIB Impresora - prueba) Tj ET " +
            $"2 w 10 10 {anchoPts - 20:0} {altoPts - 20:0} re S";
        string[] objetos = [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {anchoPts:0} {altoPts:0}] " +
                "/Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {contenido.Length} >>\nstream\n{contenido}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var pos = new List<int>();
        for (int i = 0; i < objetos.Length; i++)
        {
            // The byte offset of each object is recorded for the xref table. It is valid because
            // every character is written as one byte.
            pos.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Entry 0 is the mandatory free-list head, which is why the count is objects plus one.
        pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        // The xref format needs 10-digit offsets, so each line is a fixed 20 bytes.
        foreach (var p in pos) pdf.Append($"{p:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\n" +
            $"startxref\n{xref}\n%%EOF\n");
        // Characters outside ASCII become '?', one byte each, so the offsets stay correct.
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }

    // Manda el PDF a las impresoras: cada página a la de su tamaño, agrupadas en orden.
    public static async Task<string> Imprimir(byte[] pdf, int copias, string titulo, Config config)
    {
        // Every document waits here. The finally block below always releases the semaphore, and
        // does so last, after the collection.
        await UnaALaVez.WaitAsync();
        try
        {
            using var flujo = new InMemoryRandomAccessStream();
            await flujo.WriteAsync(pdf.AsBuffer());
            flujo.Seek(0);
            var documento = await PdfDocument.LoadFromStreamAsync(flujo);

            // agrupa las páginas consecutivas que van a la misma impresora
            var grupos = new List<(string Impresora, Tipo Tipo, List<uint> Paginas)>();
            for (uint i = 0; i < documento.PageCount; i++)
            {
                using var pagina = documento.GetPage(i);
                // PdfPage.Size is in device-independent pixels (1/96 inch), so dividing by 96 and
                // multiplying by 25.4 gives millimetres. An A4 page of 793.7 DIP becomes 210 mm.
                Tipo t = Clasificar(pagina.Size.Width / 96 * 25.4, pagina.Size.Height / 96 * 25.4);
                string dest = Destino(t, config);
                // A group continues only if both the printer and the type match. When two types
                // fall back to the same default printer they stay in separate groups, because
                // ImprimirGrupo scales each type differently.
                if (grupos.Count > 0 && grupos[^1].Impresora == dest && grupos[^1].Tipo == t)
                    grupos[^1].Paginas.Add(i);
                else
                    grupos.Add((dest, t, [i]));
            }

            var resultados = new List<string>();
            foreach (var (impresora, tipo, paginas) in grupos)
            {
                // Copies are limited to 1–10 whatever the caller asks. The same clamp is repeated
                // in the summary text.
                await ImprimirGrupo(documento, impresora, tipo, paginas,
                    Math.Clamp(copias, 1, 10), titulo);
                resultados.Add($"{paginas.Count} pág. ({tipo}) × {Math.Clamp(copias, 1, 10)} en {impresora}");
            }
            return string.Join("; ", resultados);
        }
        finally
        {
            // Suelta la memoria del PDF y de los raster apenas termina.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            // This forced, compacting collection returns the large pixel arrays before the next
            // job gets in.
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            UnaALaVez.Release();
        }
    }

    // Un documento grande sale página por página: se dibuja una hoja y va a la impresora antes
    // de pasar a la próxima.
    static async Task ImprimirGrupo(PdfDocument documento, string impresora, Tipo tipo,
        List<uint> paginas, int copias, string titulo)
    {
        nint dc = Win32.CreateDC(null, impresora, null, nint.Zero);
        if (dc == nint.Zero) throw new InvalidOperationException(
            $"No se pudo abrir la impresora \"{impresora}\".");
        try
        {
            // The device DPI is never taken below 96. Below, rendering is also capped at 300 to
            // limit the raster size.
            int dpi = Math.Max(Win32.GetDeviceCaps(dc, Win32.LOGPIXELSX), 96);
            int anchoPap = Win32.GetDeviceCaps(dc, Win32.HORZRES);
            int altoPap = Win32.GetDeviceCaps(dc, Win32.VERTRES);
            // QA: GARRIVO_SALIDA_PRUEBA — la prueba va a un archivo, sin papel.
            string? salida = Environment.GetEnvironmentVariable("GARRIVO_SALIDA_PRUEBA");
            var doc = new Win32.DOCINFO
            {
                cbSize = Marshal.SizeOf<Win32.DOCINFO>(), lpszDocName = titulo,
                lpszOutput = string.IsNullOrEmpty(salida) ? null : salida,
            };
            if (Win32.StartDoc(dc, ref doc) <= 0) throw new InvalidOperationException(
                $"La impresora \"{impresora}\" no aceptó el trabajo.");
            try
            {
                for (int copia = 0; copia < copias; copia++)
                foreach (uint n in paginas)
                using (var pagina = documento.GetPage(n))
                {
                    (byte[] px, int w, int h) = await Dibujar(pagina, Math.Min(dpi, 300),
                        girar: tipo != Tipo.Ticket
                            && (pagina.Size.Width > pagina.Size.Height) != (anchoPap > altoPap));
                    // Ticket: ancho al papel y, si el alto no cabe, va por BANDAS del alto del
                    // papel, cada banda como página propia. A4 y etiqueta: entera, centrada.
                    double escala = tipo == Tipo.Ticket ? (double)anchoPap / w
                        : Math.Min((double)anchoPap / w, (double)altoPap / h);
                    int wPap = (int)(w * escala);
                    int altoBanda = tipo == Tipo.Ticket
                        ? Math.Max(1, (int)(altoPap / escala)) : h;
                    for (int y0 = 0; y0 < h; y0 += altoBanda)
                    {
                        int filas = Math.Min(altoBanda, h - y0);
                        // With a single band the whole raster is passed as is, which avoids a
                        // copy.
                        byte[] banda = filas == h ? px
                            : px.AsSpan(y0 * w * 4, filas * w * 4).ToArray();
                        int hPap = (int)(filas * escala);
                        int x0 = (anchoPap - wPap) / 2;                 // centrado horizontal
                        // Ticket bands start at the top of each page. Sheets and labels are
                        // centred vertically, and Max(0, ...) stops them going above the edge.
                        int yPap = tipo == Tipo.Ticket ? 0 : Math.Max(0, (altoPap - hPap) / 2);
                        var bmi = new Win32.BITMAPINFO { bmiHeader = new Win32.BITMAPINFOHEADER {
                            biSize = Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
                            biWidth = w, biHeight = -filas, biPlanes = 1, biBitCount = 32 } };
                        Win32.StartPage(dc);
                        // mezcla fina de colores, no vecino más cercano
                        Win32.SetStretchBltMode(dc, Win32.HALFTONE);
                        Win32.StretchDIBits(dc, x0, yPap, wPap, hPap, 0, 0, w, filas, banda,
                            ref bmi, 0, Win32.SRCCOPY);
                        Win32.EndPage(dc);
                    }
                }
                // EndDoc runs only after every copy and every page of the group has been drawn.
                Win32.EndDoc(dc);
            }
            catch
            {
                Win32.AbortDoc(dc);
                throw;
            }
        }
        finally
        {
            // The finally block releases the DC on every path, including when StartDoc fails.
            Win32.DeleteDC(dc);
        }
    }

    // Dibuja la página al DPI pedido y, si hace falta, la gira con el decodificador.
    // Devuelve los píxeles en B8G8R8A8 + ancho + alto.
    static async Task<(byte[] Bytes, int Ancho, int Alto)> Dibujar(PdfPage pagina, int dpi,
        bool girar)
    {
        // DIP to pixels: 793.7 DIP at 300 dpi gives 2480 px. Max(1, ...) keeps a degenerate page
        // at least one pixel.
        uint ancho = (uint)Math.Max(1, Math.Round(pagina.Size.Width / 96 * dpi));
        uint alto = (uint)Math.Max(1, Math.Round(pagina.Size.Height / 96 * dpi));
        using var flujo = new InMemoryRandomAccessStream();
        await pagina.RenderToStreamAsync(flujo, new PdfPageRenderOptions
        {
            DestinationWidth = ancho, DestinationHeight = alto,
            BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
        });
        flujo.Seek(0);
        BitmapDecoder decodificador = await BitmapDecoder.CreateAsync(flujo);

        var transformacion = new BitmapTransform
        { Rotation = girar ? BitmapRotation.Clockwise90Degrees : BitmapRotation.None };
        PixelDataProvider datos = await decodificador.GetPixelDataAsync(BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore, transformacion, ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        // After a 90° rotation the decoder's height becomes the output width, so the two
        // dimensions are swapped.
        int anchoFinal = (int)(girar ? decodificador.PixelHeight : decodificador.PixelWidth);
        int altoFinal = (int)(girar ? decodificador.PixelWidth : decodificador.PixelHeight);
        return (datos.DetachPixelData(), anchoFinal, altoFinal);
    }
}
