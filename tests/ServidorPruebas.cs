using System.Net;
using Xunit;
using static GARRIVO.Impresora.Pruebas.Arranque;

namespace GARRIVO.Impresora.Pruebas;

public class ServidorPruebas
{
    const string Sitio = "https://sistema.example";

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
