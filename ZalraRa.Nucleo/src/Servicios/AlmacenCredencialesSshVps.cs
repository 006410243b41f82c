using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Guarda la contraseña SSH del VPS cifrada con DPAPI (solo en este equipo para la cuenta que ejecuta ZalraRa).
/// </summary>
public static class AlmacenCredencialesSshVps
{
    private const string NombreArchivo = "credenciales-ssh-vps.dat";

    private static string RutaArchivo() => Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivo);

    public static void Guardar(string clave)
    {
        // A blank password is ignored and any earlier saved one is kept. Use Borrar to remove it.
        if (string.IsNullOrWhiteSpace(clave))
            return;
        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(clave), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(RutaArchivo(), cifrado);
    }

    /// <returns>null si no hay archivo o no se puede descifrar.</returns>
    public static string? IntentarCargarClave()
    {
        var ruta = RutaArchivo();
        if (!File.Exists(ruta))
            return null;
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(ruta), null, DataProtectionScope.CurrentUser);
            // The password is stored as raw UTF-8 with no wrapper and comes back exactly as saved,
            // untrimmed.
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // A failed decrypt, such as another user or a damaged file, is reported the same as a
            // missing file.
            return null;
        }
    }

    public static void Borrar()
    {
        try
        {
            var ruta = RutaArchivo();
            if (File.Exists(ruta))
                File.Delete(ruta);
        }
        catch { }
    }
}
