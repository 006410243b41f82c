/*
 * Keeps a per-station cache of the WireGuard pieces returned by the coordinator in one file. The
 * file holds a JSON dictionary keyed by station id and is encrypted with DPAPI for the current
 * Windows user. Each public method reloads the whole map from disk and changes it in memory. When
 * something changed, it writes the whole map back, so no state is kept between calls. A file that
 * is missing, can't be decrypted or can't be parsed reads as an empty map.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Guarda el bloque parcial WireGuard por estación (<c>estacionId</c>) como respuesta del coordinador.
/// </summary>
public static class AlmacenConfEstacionesHub
{
    private const string NombreArchivo = "conf-estaciones-hub.dat";

    private static string RutaArchivo() => Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivo);

    public static void Guardar(string estacionId, RespuestaAltaEstacionHub respuesta)
    {
        // A blank station id or an empty client configuration makes the call a no-op, so Guardar
        // never stores an entry without client configuration.
        if (string.IsNullOrWhiteSpace(estacionId) || string.IsNullOrWhiteSpace(respuesta.ConfCliente))
            return;

        var mapa = CargarMapa();
        // Replaces any earlier entry for the same id. Keys are compared ordinally and
        // case-sensitively by the dictionary's default comparer, and every entry written here is
        // flagged as partial.
        mapa[estacionId] = new ConfEstacionHubCache
        {
            ConfCliente = respuesta.ConfCliente,
            BloqueInterface = respuesta.BloqueInterface,
            BloquePeer = respuesta.BloquePeer,
            ComandoVps = respuesta.ComandoVps,
            ClaveActivacion = respuesta.ClaveActivacion,
            EsParcial = true
        };
        PersistirMapa(mapa);
    }

    /// <summary>
    /// Intenta recuperar el bloque parcial cacheado para <paramref name="estacionId"/>.
    /// </summary>
    public static ConfEstacionHubCache? IntentarObtener(string estacionId)
    {
        if (string.IsNullOrWhiteSpace(estacionId))
            return null;
        var mapa = CargarMapa();
        return mapa.TryGetValue(estacionId, out var cache) ? cache : null;
    }

    /// <summary>
    /// Elimina el cache de configuración de una estación (cuando ya no se necesita).
    /// </summary>
    public static void Eliminar(string estacionId)
    {
        if (string.IsNullOrWhiteSpace(estacionId))
            return;
        var mapa = CargarMapa();
        // When the id was not present, the file is left unwritten.
        if (!mapa.Remove(estacionId))
            return;
        PersistirMapa(mapa);
    }

    /// <summary>
    /// The camel-case policy renames properties (for example confCliente) on both write and read.
    /// The dictionary keys, the station ids, are not changed by it.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static Dictionary<string, ConfEstacionHubCache> CargarMapa()
    {
        var ruta = RutaArchivo();
        if (!File.Exists(ruta))
            return new();
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(ruta), null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(bytes);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, ConfEstacionHubCache>>(json, _json);
            return loaded ?? new();
        }
        catch
        {
            // Every failure here, from data protected under another account to malformed JSON,
            // yields an empty map. The next Guardar then writes a file holding only its own entry.
            return new();
        }
    }

    private static void PersistirMapa(Dictionary<string, ConfEstacionHubCache> mapa)
    {
        var json = JsonSerializer.Serialize(mapa, _json);
        // CurrentUser scope ties the file to this Windows account. No extra entropy is passed,
        // matching the null given to Unprotect when loading.
        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(RutaArchivo(), cifrado);
    }
}

/// <summary>
/// Datos del cliente WireGuard cacheados para un registro parcial de estación.
/// </summary>
public class ConfEstacionHubCache
{
    public string ConfCliente { get; set; } = "";
    public string BloqueInterface { get; set; } = "";
    public string BloquePeer { get; set; } = "";
    public string ComandoVps { get; set; } = "";
    public string ClaveActivacion { get; set; } = "";
    public bool EsParcial { get; set; } = true;
}
