/*
 * Runs the published executable as a separate process with the stubs folder first on PATH, then
 * checks what it leaves behind. That means the copied program under Config.Carpeta, plus the Run
 * and Uninstall entries that the stub registry stores as files and folders under ~/.registro. Each
 * case first reaches the in-process server from Arranque, so the child finds an instance already
 * listening.
 */
using System.Diagnostics;
using Xunit;

namespace GARRIVO.Impresora.Pruebas;

/// <summary>El programa publicado, corrido como un usuario, con stubs/ en el PATH.</summary>
public class InstalacionPruebas
{
    /// <summary>
    /// Four folders above the test binaries, which is where stubs/ is expected to sit.
    /// </summary>
    static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Instalado = Path.Combine(Config.Carpeta, "GARRIVO-Impresora.exe");
    /// <summary>
    /// These paths follow the stub registry's layout, where a key is a folder and a value is a
    /// file. So Run is a folder holding the file "GARRIVO Impresora", and the Uninstall key is a
    /// folder holding UninstallString.
    /// </summary>
    static readonly string Claves = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registro/Software/Microsoft/Windows/CurrentVersion");
    static readonly string Inicio = Path.Combine(Claves, "Run", "GARRIVO Impresora");
    static readonly string Desinstalacion = Path.Combine(Claves, "Uninstall", "GARRIVO-Impresora");

    /// <summary>
    /// Corre el programa y espera a que cierren la salida él y lo que haya lanzado (la copia
    /// instalada, el navegador).
    /// </summary>
    static async Task<(int Codigo, string Salida)> Correr(string entrada, params string[] argumentos)
    {
        var inicio = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "publicado", "GARRIVO-Impresora"), argumentos)
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The colon separator is the Unix one, matching the non-Windows stubs.
        inicio.Environment["PATH"] = Path.Combine(Raiz, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var proceso = Process.Start(inicio)!;
        await proceso.StandardInput.WriteAsync(entrada);
        // Closing stdin gives end-of-file, so a prompt waiting for an answer ends even when
        // entrada is empty.
        proceso.StandardInput.Close();
        // Both pipes are drained together so neither fills up and stalls the child. They complete
        // only once every process holding them, including what the child launched, has closed
        // them, and WaitAsync fails the test after a minute instead of hanging.
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var errores = proceso.StandardError.ReadToEndAsync();
        var todo = await Task.WhenAll(salida, errores).WaitAsync(TimeSpan.FromMinutes(1));
        await proceso.WaitForExitAsync();
        return (proceso.ExitCode, todo[0] + todo[1]);
    }

    static async Task Instalar()
    {
        await Arranque.Pedir(HttpMethod.Get, "/estado", null); // la copia instalada ve que ya hay una
        Assert.Equal(0, (await Correr("", "--silencioso")).Codigo);
    }

    [Fact]
    public async Task SeInstalaEnLaCarpetaDelPrograma()
    {
        await Instalar();
        Assert.True(File.Exists(Instalado));
        Assert.NotNull(Config.Cargar().InstaladoEn);
        Assert.Equal($"\"{Instalado}\"", File.ReadAllText(Inicio));
        Assert.Equal($"\"{Instalado}\" --desinstalar", File.ReadAllText(Path.Combine(Desinstalacion, "UninstallString")));
    }

    [Fact]
    public async Task DesinstalarPreguntaAntes()
    {
        await Instalar();
        // Answering n must still exit with 0 and leave the Run value, the Uninstall key and the
        // installed copy in place.
        Assert.Equal(0, (await Correr("n\n", "--desinstalar")).Codigo);
        Assert.True(File.Exists(Inicio) && Directory.Exists(Desinstalacion) && File.Exists(Instalado));

        var (codigo, salida) = await Correr("s\n", "--desinstalar");
        Assert.Equal(0, codigo);
        Assert.Contains("se desinstaló", salida);
        Assert.False(File.Exists(Inicio) || Directory.Exists(Desinstalacion));
        // cmd.exe espera dos segundos a que el programa se cierre y borra la carpeta.
        for (int i = 0; i < 100 && Directory.Exists(Config.Carpeta); i++) await Task.Delay(100);
        Assert.False(Directory.Exists(Config.Carpeta));
    }

    [Fact]
    public async Task LaSegundaVezAbreLaPaginaEnElNavegador()
    {
        await Arranque.Pedir(HttpMethod.Get, "/estado", null);
        // With the shared server already on the port, the second launch is expected to print the
        // page address.
        var (codigo, salida) = await Correr("", "--servidor");
        Assert.Equal(0, codigo);
        Assert.Contains("Abrir en el navegador: http://127.0.0.1:17777/", salida);
    }
}
