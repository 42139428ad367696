/*
 * Decides what each launch of the executable does. With --desinstalar it removes the autostart and
 * uninstall registry entries and deletes the install folder. A copy running from anywhere but the
 * fixed install path (and without --servidor) copies itself there, registers itself, starts the
 * installed copy and exits. The installed copy takes a named mutex so only one server runs; later
 * launches just open the local panel in the browser. Startup errors are logged and shown to the
 * user, and the process exits with 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using Microsoft.Win32;

namespace GARRIVO.Impresora;

internal static class Program
{
    /// <summary>
    /// Fixed path the server must run from; Main compares it with the running executable's path,
    /// ignoring case.
    /// </summary>
    private static string Instalado => Path.Combine(Config.Carpeta, "GARRIVO-Impresora.exe");

    [STAThread]
    private static int Main(string[] args)
    {
        // An empty path makes Path.GetFullPath throw when --servidor is absent, and that lands in
        // the general catch.
        var yo = Environment.ProcessPath ?? "";
        try
        {
            if (args.Contains("--desinstalar"))
            {
                Desinstalar();
                return 0;
            }
            // Cualquier arranque que no sea el instalado instala (o actualiza) y se vuelve a lanzar desde la carpeta fija
            var esServidor = args.Contains("--servidor");
            // --servidor skips this check, so a copy outside the install folder can still run as
            // the server.
            if (!esServidor && !string.Equals(Path.GetFullPath(yo), Path.GetFullPath(Instalado), StringComparison.OrdinalIgnoreCase))
            {
                Instalar(yo, args.Contains("--silencioso"));
                return 0;
            }
            // Si ya hay una instancia corriendo, solo se abre el panel
            using var unica = new Mutex(true, "Local\\GARRIVO-Impresora", out var primera);
            // The mutex is held until Main returns; a second launch sees primera false and opens
            // the panel on the server's port instead of starting another server.
            if (!primera)
            {
                Process.Start(new ProcessStartInfo("http://127.0.0.1:17777/") { UseShellExecute = true });
                return 0;
            }
            // Blocks this thread until the server's task finishes.
            Servidor.Iniciar().GetAwaiter().GetResult();
            return 0;
        }
        catch (SocketException ex)
        {
            // SocketException is caught before the general handler so a busy port gets its own
            // message.
            Registro.Escribir("No se pudo abrir el puerto 17777: " + ex.Message);
            Win32.Aviso("No se pudo iniciar R CIB Impresora: el puerto 17777 está ocupado por otro programa.", true);
            return 1;
        }
        catch (Exception ex)
        {
            Registro.Escribir("Error: " + ex);
            Win32.Aviso("R CIB Impresora tuvo un error: " + ex.Message, true);
            return 1;
        }
    }

    private static void Instalar(string deDonde, bool silencioso)
    {
        // Any running installed copy is closed first, so File.Copy can overwrite its executable.
        CerrarInstalado();
        Directory.CreateDirectory(Config.Carpeta);
        File.Copy(deDonde, Instalado, true);
        // Stamps the install time into the configuration on every install or update.
        var cfg = Config.Cargar();
        cfg.InstaladoEn = DateTime.Now;
        cfg.Guardar();
        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            run.SetValue("GARRIVO Impresora", '"' + Instalado + '"');
        using (var entrada = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GARRIVO-Impresora")!)
        {
            entrada.SetValue("DisplayName", "R CIB Impresora");
            entrada.SetValue("DisplayVersion", "1.0.4");
            entrada.SetValue("Publisher", "R CIB Encomiendas");
            entrada.SetValue("DisplayIcon", Instalado);
            entrada.SetValue("InstallLocation", Config.Carpeta);
            entrada.SetValue("UninstallString", '"' + Instalado + "\" --desinstalar");
            entrada.SetValue("NoModify", 1, RegistryValueKind.DWord);
            entrada.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        // The copy's path now equals Instalado, so this launch takes the server branch.
        Process.Start(new ProcessStartInfo(Instalado) { UseShellExecute = false, WorkingDirectory = Config.Carpeta });
        Registro.Escribir("Instalado (versión 1.0.4).");
        if (!silencioso)
            Win32.Aviso("Listo: R CIB Impresora quedó instalada. Volvé al sistema.", false);
    }

    private static void Desinstalar()
    {
        // Declining the question leaves the registry and files untouched.
        if (!Win32.Pregunta("¿Desinstalar R CIB Impresora? El sistema va a volver a imprimir con la vista previa del navegador."))
            return;
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            run?.DeleteValue("GARRIVO Impresora", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GARRIVO-Impresora", false);
        CerrarInstalado();
        Win32.Aviso("R CIB Impresora se desinstaló.", false);
        // El ejecutable no puede borrarse a sí mismo: una consola espera a que se cierre y borra.
        // Se lanza después del aviso, que espera al usuario, para que los dos segundos alcancen.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Config.Carpeta + '"')
        { CreateNoWindow = true, UseShellExecute = false });
    }

    // Solo la instalada que no soy yo: la de desarrollo la cierra el depurador.
    private static void CerrarInstalado()
    {
        var yo = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName("GARRIVO-Impresora"))
        {
            try
            {
                // Skips itself and same-named processes from other paths; MainModule can throw for
                // processes it cannot inspect, and the empty catch skips those as well.
                if (p.Id == yo || !string.Equals(p.MainModule?.FileName, Instalado, StringComparison.OrdinalIgnoreCase))
                    continue;
                p.Kill();
                p.WaitForExit(5000);
            }
            catch { }
        }
    }
}
