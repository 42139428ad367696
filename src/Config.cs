/*
 * Keeps a list of origins and three printer names, stored as indented JSON in config.json under a
 * folder in the common application data directory that Registro also uses. Cargar reads that file
 * and Guardar writes it. Both hold the same lock, so within this process a load never overlaps a
 * save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GARRIVO.Impresora;

/// <summary>
/// Qué sitios pueden imprimir y a qué impresora va cada tipo.
/// Se guarda en ProgramData.
/// </summary>
internal sealed class Config
{
    public List<string> Origenes { get; set; } = new();
    public string Hojas { get; set; } = "";
    public string Etiquetas { get; set; } = "";
    public string Tickets { get; set; } = "";
    public DateTime? InstaladoEn { get; set; }

    public static string Carpeta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GARRIVO-Impresora");

    private static string Archivo => Path.Combine(Carpeta, "config.json");

    private static readonly object Cerrojo = new();

    /// <summary>
    /// Returns a fresh default Config when the file is missing, cannot be read or parsed, or holds
    /// JSON null. A read error is logged rather than thrown, so callers always get an instance.
    /// Registro uses its own lock, so logging here does not re-enter this one.
    /// </summary>
    public static Config Cargar()
    {
        lock (Cerrojo)
        {
            try
            {
                if (File.Exists(Archivo))
                    return JsonSerializer.Deserialize(File.ReadAllText(Archivo), ConfigJson.Default.Config) ?? new Config();
            }
            catch (Exception e) { Registro.Escribir("No se pudo leer la configuración: " + e.Message); }
            return new Config();
        }
    }

    public void Guardar()
    {
        lock (Cerrojo)
        {
            // The folder is created first so the first save on a new machine succeeds. Unlike in
            // Cargar, write errors are not caught and reach the caller.
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(this, ConfigJson.Default.Config));
        }
    }
}

/// <summary>Contexto de serialización estático: sin reflexión, y compatible con el recorte del ejecutable.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Config))]
internal partial class ConfigJson : JsonSerializerContext;
