using System.Security.Cryptography;
using System.Text;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Hash SHA256 de la clave admin local + clave de migración histórica.
/// </summary>
public static class GestorClaveAdmin
{
    private const string ClaveMigracionLegacy = "<CLAVE_MIGRACION_LEGACY>";

    public static string CalcularHash(string clave)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(clave));
        // The 32-byte digest becomes 44 Base64 characters.
        return Convert.ToBase64String(bytes);
    }

    /// <summary>True si el intento coincide con el hash guardado o con la clave legacy.</summary>
    public static bool Validar(string clave, ZalraRa.Nucleo.Modelos.ConfiguracionCliente config)
    {
        // Null or empty attempts always fail, even with no stored hash.
        if (string.IsNullOrEmpty(clave))
        {
            return false;
        }

        // The legacy key works only while no hash is stored; once EstablecerHash sets one, only
        // the hashed key validates.
        if (config is not null && !string.IsNullOrWhiteSpace(config.HashClaveAdmin))
        {
            return CalcularHash(clave) == config.HashClaveAdmin;
        }

        return clave == ClaveMigracionLegacy;
    }

    public static void EstablecerHash(ZalraRa.Nucleo.Modelos.ConfiguracionCliente config, string claveNueva)
    {
        config.HashClaveAdmin = CalcularHash(claveNueva);
    }
}
