// Reemplazo, fuera de Windows, del registro de Windows: solo lo que llama Program.cs.
// HKEY_CURRENT_USER se guarda en ~/.registro: una clave es una carpeta y un valor, un archivo con
// su texto.

namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey CurrentUser { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registro"));
}

public enum RegistryValueKind { DWord = 4 }

public sealed class RegistryKey(string carpeta) : IDisposable
{
    private string Ruta(string nombre) => Path.Combine(carpeta, nombre.Replace('\\', '/'));

    public RegistryKey CreateSubKey(string nombre)
    {
        Directory.CreateDirectory(Ruta(nombre));
        return new RegistryKey(Ruta(nombre));
    }

    public RegistryKey? OpenSubKey(string nombre, bool escribible) =>
        Directory.Exists(Ruta(nombre)) ? new RegistryKey(Ruta(nombre)) : null;

    public void SetValue(string nombre, object valor) => File.WriteAllText(Ruta(nombre), valor.ToString());

    public void SetValue(string nombre, object valor, RegistryValueKind tipo) => SetValue(nombre, valor);

    public void DeleteValue(string nombre, bool errorSiFalta)
    {
        if (errorSiFalta && !File.Exists(Ruta(nombre)))
            throw new ArgumentException("No existe el valor " + nombre);
        File.Delete(Ruta(nombre));
    }

    public void DeleteSubKeyTree(string nombre, bool errorSiFalta)
    {
        if (Directory.Exists(Ruta(nombre))) Directory.Delete(Ruta(nombre), true);
        else if (errorSiFalta) throw new ArgumentException("No existe la clave " + nombre);
    }

    public void Dispose() { }
}
