using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Guarda usuario y email del coordinador en disco (no la contraseña).
/// En instalaciones antiguas el JSON cifrado podía incluir <c>Clave</c>; al cargar se lee solo el email para no mantener secretos.
/// </summary>
public static class AlmacenCredencialesCoordinador
{
    private const string NombreArchivo = "credenciales-coordinador.dat";

    private static string RutaArchivo() => Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivo);

    public static void Guardar(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return;
        var e = email.Trim();
        // Usuario also gets the email, so readers that look only at Usuario see the same value.
        var obj = new CredencialesJson { Email = e, Usuario = e };
        // No naming policy is set, so property names are written as declared. This differs from
        // the camelCase station file.
        var json = JsonSerializer.Serialize(obj);
        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(RutaArchivo(), cifrado);
    }

    /// <summary>Compatibilidad con código antiguo que pasaba email + clave; el segundo argumento se ignora.</summary>
    public static void Guardar(string email, string _)
        => Guardar(email);

    /// <summary>Compatibilidad: la contraseña ya no se guarda; la clave devuelta siempre está vacía.</summary>
    public static (string email, string clave)? IntentarCargar()
    {
        var email = IntentarCargarEmail();
        return email == null ? null : (email, "");
    }

    /// <summary>Lee el email del inicio de sesión coordinador guardado en el dispositivo.</summary>
    public static string? IntentarCargarEmail()
    {
        var ruta = RutaArchivo();
        if (!File.Exists(ruta))
            return null;
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(ruta), null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(bytes);
            var o = JsonSerializer.Deserialize<CredencialesJson>(json);
            if (o is null)
                return null;
            // Email takes priority, and Usuario is the fallback for files that hold only a user
            // name. Both values are trimmed, and a blank result gives null.
            var raw = !string.IsNullOrWhiteSpace(o.Email) ? o.Email.Trim() : o.Usuario?.Trim();
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
        catch
        {
            return null;
        }
    }

    public static void Borrar()
    {
        // A failed delete is swallowed, so callers cannot tell whether the file is still there.
        try
        {
            var ruta = RutaArchivo();
            if (File.Exists(ruta))
                File.Delete(ruta);
        }
        catch { }
    }

    private sealed class CredencialesJson
    {
        public string Usuario { get; set; } = "";
        /// <summary>Solo lectura histórica si el archivo antiguo incluía contraseña; la app nueva solo escribe Usuario y Email.</summary>
        public string Clave { get; set; } = "";
        public string Email { get; set; } = "";
    }
}
