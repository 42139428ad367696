// Reemplazo, fuera de Windows, del renderizador de PDF de WinRT (Windows.Data.Pdf,
// Windows.Graphics.Imaging, Windows.Storage.Streams): solo lo que llama Impresion.
// La cantidad de páginas y el tamaño de cada una salen del PDF real, con PdfPig. No dibuja el
// contenido: cada página es un raster del tamaño pedido, pintado con el color de fondo.

using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static ReadOnlyMemory<byte> AsBuffer(this byte[] origen) => origen;
    }
}

namespace Windows.Foundation
{
    /// <summary>En DIP, 1/96 de pulgada.</summary>
    public readonly record struct Size(double Width, double Height);
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : MemoryStream
    {
        public void Seek(ulong posicion) => Position = (long)posicion;
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private readonly List<Size> tamanos = [];

        public uint PageCount => (uint)tamanos.Count;

        public static Task<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream flujo)
        {
            var documento = new PdfDocument();
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(flujo.ToArray());
            // PdfPig numera desde 1 y mide en puntos (1/72 de pulgada).
            for (int n = 1; n <= pdf.NumberOfPages; n++)
            {
                var pagina = pdf.GetPage(n);
                documento.tamanos.Add(new Size(pagina.Width * 96 / 72, pagina.Height * 96 / 72));
            }
            return Task.FromResult(documento);
        }

        public PdfPage GetPage(uint indice) => new(tamanos[(int)indice]);
    }

    public sealed class PdfPage(Size tamano) : IDisposable
    {
        public Size Size => tamano;

        /// <summary>Escribe el ancho, el alto y los píxeles B8G8R8A8 del fondo.</summary>
        public Task RenderToStreamAsync(InMemoryRandomAccessStream flujo, PdfPageRenderOptions opciones)
        {
            var escritor = new BinaryWriter(flujo);
            escritor.Write(opciones.DestinationWidth);
            escritor.Write(opciones.DestinationHeight);
            var c = opciones.BackgroundColor;
            var fila = new byte[opciones.DestinationWidth * 4];
            for (int i = 0; i < fila.Length; i += 4)
                (fila[i], fila[i + 1], fila[i + 2], fila[i + 3]) = (c.B, c.G, c.R, c.A);
            for (uint y = 0; y < opciones.DestinationHeight; y++)
                escritor.Write(fila);
            escritor.Flush();
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapRotation { None, Clockwise90Degrees }
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Ignore = 2 }
    public enum ExifOrientationMode { IgnoreExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    public sealed class BitmapTransform
    {
        public BitmapRotation Rotation { get; set; }
    }

    public sealed class BitmapDecoder
    {
        private byte[] pixeles = [];

        public uint PixelWidth { get; private set; }
        public uint PixelHeight { get; private set; }

        /// <summary>Lee lo que escribió PdfPage.RenderToStreamAsync.</summary>
        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream flujo)
        {
            var lector = new BinaryReader(flujo);
            var decodificador = new BitmapDecoder { PixelWidth = lector.ReadUInt32(), PixelHeight = lector.ReadUInt32() };
            decodificador.pixeles = lector.ReadBytes((int)(decodificador.PixelWidth * decodificador.PixelHeight * 4));
            return Task.FromResult(decodificador);
        }

        /// <summary>Píxeles B8G8R8A8 por filas; con el giro de 90° el ancho y el alto se cambian.</summary>
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat formato, BitmapAlphaMode alfa,
            BitmapTransform transformacion, ExifOrientationMode exif, ColorManagementMode color)
        {
            if (transformacion.Rotation == BitmapRotation.None)
                return Task.FromResult(new PixelDataProvider(pixeles));
            int w = (int)PixelWidth, h = (int)PixelHeight;
            var origen = MemoryMarshal.Cast<byte, uint>(pixeles);
            var girado = new byte[pixeles.Length];
            var destino = MemoryMarshal.Cast<byte, uint>(girado.AsSpan());
            // En sentido horario: la fila y pasa a ser la columna h - 1 - y.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    destino[x * h + (h - 1 - y)] = origen[y * w + x];
            return Task.FromResult(new PixelDataProvider(girado));
        }
    }

    public sealed class PixelDataProvider(byte[] pixeles)
    {
        public byte[] DetachPixelData() => pixeles;
    }
}
