/*
 * Wraps the Windows calls the program uses for printing and for user dialogs: GDI structures and
 * functions that draw a device-independent bitmap onto a printer device context, winspool calls
 * that list printers and find the default one, and MessageBox for notices and yes/no questions.
 * Impresoras and Predeterminada each call their API twice, first to learn the buffer size and then
 * to fill a buffer of that size. The GDI imports are exposed as they are, so callers handle the
 * device context and the document and page order.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GARRIVO.Impresora;

/// <summary>
/// La zona insegura del programa. Todo lo que toca la impresora o la ventana
/// de la caja pasa por aquí, en un solo sitio.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// Passed by ref to StartDoc, with cbSize set to this struct's marshalled size. CharSet.Unicode
    /// matches the wide-string StartDoc import below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DOCINFO
    {
        public int cbSize;
        public string lpszDocName;
        public string? lpszOutput;
        public string? lpszDatatype;
        public int fwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>
    /// Mirrors the native BITMAPINFO with room for one color table entry, held as an int, and is
    /// passed by ref to StretchDIBits along with the pixel bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        public int bmiColors;
    }

    // ---------------------------------------------------------------
    // GDI, modo sencillo.
    // ---------------------------------------------------------------

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateDC(string? driver, string device, string? output, nint devmode);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// These are GetDeviceCaps indexes: LOGPIXELSX gives horizontal dots per inch, and HORZRES and
    /// VERTRES give the printable width and height in pixels. HALFTONE is the SetStretchBltMode
    /// mode for smoother scaling.
    /// </summary>
    public const int LOGPIXELSX = 88, HORZRES = 8, VERTRES = 10, HALFTONE = 4;
    /// <summary>
    /// This raster operation copies source pixels unchanged, for StretchDIBits' rop argument.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;

    /// <summary>logpixelsx = 88, horzres = 8, vertres = 10</summary>
    [DllImport("gdi32.dll")]
    public static extern int GetDeviceCaps(nint hdc, int index);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern int StartDoc(nint hdc, ref DOCINFO lpdi);

    [DllImport("gdi32.dll")]
    public static extern int EndDoc(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int AbortDoc(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int StartPage(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int EndPage(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    public static extern int StretchDIBits(
        nint hdc, int xDest, int yDest, int DestWidth, int DestHeight,
        int xSrc, int ySrc, int SrcWidth, int SrcHeight,
        byte[] bits, ref BITMAPINFO info, uint iUsage, uint rop);

    // ---------------------------------------------------------------
    // Impresoras. EnumPrinters en nivel 4: nombre y atributos, sin abrir
    // la impresora.
    // ---------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        /// <summary>
        /// The marshaller reads each string through a native pointer stored in the record, so the
        /// text lies elsewhere in the same buffer.
        /// </summary>
        public string? pPrinterName;
        public string? pServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetDefaultPrinter(StringBuilder buffer, ref int size);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumPrinters(int flags, string? name, int level,
        nint buffer, int size, out int needed, out int returned);

    /// <summary>Todas las impresoras, en orden sin distinguir mayúsculas.</summary>
    public static List<string> Impresoras()
    {
        const int PRINTER_ENUM_LOCAL = 0x00000002, PRINTER_ENUM_CONNECTIONS = 0x00000004;
        const int flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
        var lista = new List<string>();

        // A call with no buffer only reports in needed how many bytes the records and their
        // strings take; zero gives an empty list.
        EnumPrinters(flags, null, 4, nint.Zero, 0, out int needed, out _);
        if (needed <= 0) return lista;

        // The finally block frees this even if reading a record throws.
        nint buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (EnumPrinters(flags, null, 4, buffer, needed, out _, out int returned))
            {
                // Records sit back to back at this stride, so record i starts at buffer + i *
                // paso; with 8-byte pointers the stride is 24 (two pointers plus a padded int),
                // and record 2 starts at offset 48.
                int paso = Marshal.SizeOf<PRINTER_INFO_4>();
                for (int i = 0; i < returned; i++)
                {
                    var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * paso);
                    lista.Add(info.pPrinterName!);
                }
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }

        // This is a culture-aware, case-insensitive order, so names that differ only in case sort
        // next to each other.
        lista.Sort(StringComparer.CurrentCultureIgnoreCase);
        return lista;
    }

    public static string? Predeterminada()
    {
        int tam = 0;
        // With a size of zero the call fails and sets tam to the characters needed, terminator
        // included; zero means no default printer is set.
        GetDefaultPrinter(null!, ref tam);
        if (tam <= 0) return null;

        var sb = new StringBuilder(tam);
        return GetDefaultPrinter(sb, ref tam) ? sb.ToString() : null;
    }

    // ---------------------------------------------------------------
    // La ventana de la caja: avisos y preguntas con MessageBox.
    // ---------------------------------------------------------------

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// 0x00050000 joins the topmost and set-foreground flags so the box shows above other windows
    /// without an owner window; 0x10 adds the error icon, 0x40 the information icon.
    /// </summary>
    public static void Aviso(string texto, bool error = false)
        => MessageBox(nint.Zero, texto, "R CIB Impresora", 0x00050000 | (error ? 0x10u : 0x40u));

    /// <summary>
    /// 0x00050024 adds Yes/No buttons and the question icon to the same flags; 6 is IDYES, so any
    /// other answer returns false.
    /// </summary>
    public static bool Pregunta(string texto)
        => MessageBox(nint.Zero, texto, "R CIB Impresora", 0x00050024) == 6;
}
