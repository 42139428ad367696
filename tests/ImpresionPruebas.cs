/*
 * Checks that Impresion.Clasificar sorts page sizes, given like 210 x 297 for A4, into Ticket,
 * Etiqueta or Hoja, with 85 against 86 marking the ticket–label edge.
 */
using Xunit;
using static GARRIVO.Impresora.Impresion;

namespace GARRIVO.Impresora.Pruebas;

public class ImpresionPruebas
{
    [Theory]
    [InlineData(85, 300, "Ticket")]
    [InlineData(86, 200, "Etiqueta")]
    [InlineData(100, 150, "Etiqueta")]
    [InlineData(210, 297, "Hoja")]
    public void ClasificarPorTamano(double ancho, double alto, string esperado) =>
        Assert.Equal(Enum.Parse<Tipo>(esperado), Clasificar(ancho, alto));
}
