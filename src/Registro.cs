using System;
using System.IO;

namespace GARRIVO.Impresora;

/// <summary>
/// Anota lo que va sucediendo. El programa es de segundo plano y el usuario final no lo ve
/// trabajar: este archivo es lo que nos dice qué ha pasado.
///
/// Se guarda en ProgramData, junto a la configuración.
/// </summary>
internal static class Registro
{
    private static readonly object Cerrojo = new();

    public static void Escribir(string mensaje)
    {
        try
        {
            lock (Cerrojo)
            {
                // Logging may happen before any configuration was saved, so the folder is ensured
                // here.
                Directory.CreateDirectory(Config.Carpeta);
                var archivo = Path.Combine(Config.Carpeta, "registro.txt");

                // Sin crecimiento sin fin: si se desborda, se empieza de cero.
                if (File.Exists(archivo) && new FileInfo(archivo).Length > 1_000_000)
                    File.Delete(archivo);

                // Timestamps are local time. After the deletion above, appending creates a fresh
                // file.
                File.AppendAllText(archivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensaje}{Environment.NewLine}");
            }
        }
        catch { /* un registro que no se puede escribir no puede tumbar la impresión */ }
    }
}
