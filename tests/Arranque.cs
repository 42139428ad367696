using System.Net.Http;
using GARRIVO.Impresora;
using Xunit;

// Todas las pruebas comparten el puerto 17777 y Config.Carpeta: van de a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARRIVO.Impresora.Pruebas;

/// <summary>
/// El servidor, arrancado una vez como lo arranca Main (con su mutex), y un cliente para hablarle.
/// </summary>
static class Arranque
{
    /// <summary>El sitio autorizado de las pruebas.</summary>
    public const string Sitio = "https://sistema.example";

    /// <summary>Donde gdi32.dll (stubs/windows.c) escribe lo que se imprime.</summary>
    public static readonly string Salida = Path.Combine(Path.GetTempPath(), "garrivo-salida-prueba.txt");

    static Mutex? unica;

    static readonly Lazy<HttpClient> Cliente = new(() =>
    {
        Environment.SetEnvironmentVariable("GARRIVO_SALIDA_PRUEBA", Salida);
        unica = new Mutex(true, "Local\\GARRIVO-Impresora", out _);
        _ = Task.Run(Servidor.Iniciar);
        var cliente = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:17777") };
        for (int i = 0; i < 50; i++)
        {
            try { cliente.GetAsync("/estado").Wait(); return cliente; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        return cliente;
    });

    /// <summary>Guarda la configuración de la que parte cada prueba.</summary>
    public static void Configurar(params string[] origenes) => Configurar(new Config(), origenes);

    public static void Configurar(Config config, params string[] origenes)
    {
        config.Origenes = [.. origenes];
        config.Guardar();
        File.Delete(Salida);
    }

    public static async Task<HttpResponseMessage> Pedir(HttpMethod metodo, string ruta, string? origen,
        HttpContent? cuerpo = null, params (string, string)[] encabezados)
    {
        var pedido = new HttpRequestMessage(metodo, ruta) { Content = cuerpo };
        if (origen != null) pedido.Headers.Add("Origin", origen);
        foreach (var (nombre, valor) in encabezados) pedido.Headers.Add(nombre, valor);
        return await Cliente.Value.SendAsync(pedido);
    }
}
