/*
 * Copies config.json and the tunnels folder into a respaldo-actualizacion folder under the data
 * directory, together with a meta.json that records the local version and UTC time. Later it
 * restores them when the active config is missing, unreadable, unusable or less complete than the
 * copy. CrearRespaldoPreActualizacion is meant to run before an update and RestaurarSiNecesario
 * after it. Each new backup deletes the previous one. The decision to restore rests on a usability
 * check and a completeness score applied to both configs.
 */
using System.Reflection;
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Anti-pérdida en instalaciones: respalda config.json y la carpeta de túneles
/// antes de actualizar y restaura si la nueva versión arranca con datos vacíos.
/// </summary>
public static class GestorRespaldoConfiguracion
{
    private const string NombreCarpetaRespaldo = "respaldo-actualizacion";
    private const string NombreMeta = "meta.json";
    /// <summary>
    /// Shared by the meta.json write and the config reads; WriteIndented affects only writing.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new() { WriteIndented = true };

    public static string CarpetaRespaldo() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreCarpetaRespaldo);

    /// <summary>
    /// A missing config or tunnels folder is simply not copied; meta.json is written in every case.
    /// </summary>
    public static void CrearRespaldoPreActualizacion()
    {
        var carpeta = CarpetaRespaldo();
        if (Directory.Exists(carpeta))
            Directory.Delete(carpeta, recursive: true);

        Directory.CreateDirectory(carpeta);

        var configActiva = AlmacenConfiguracion.RutaArchivoConfig();
        if (File.Exists(configActiva))
            File.Copy(configActiva, Path.Combine(carpeta, "config.json"), overwrite: true);

        var carpetaTuneles = AlmacenConfiguracion.CarpetaTuneles();
        var destinoTuneles = Path.Combine(carpeta, "tuneles");
        if (Directory.Exists(carpetaTuneles))
            CopiarDirectorioRecursivo(carpetaTuneles, destinoTuneles);

        var meta = new Dictionary<string, string>
        {
            ["version"] = ObtenerVersionLocal(),
            ["utc"] = DateTime.UtcNow.ToString("O")
        };
        File.WriteAllText(
            Path.Combine(carpeta, NombreMeta),
            JsonSerializer.Serialize(meta, OpcionesJson));
    }

    /// <summary>Restaura respaldo si la config activa está vacía o peor que el respaldo.</summary>
    public static void RestaurarSiNecesario()
    {
        var carpetaRespaldo = CarpetaRespaldo();
        var configRespaldo = Path.Combine(carpetaRespaldo, "config.json");
        // Without a config.json in the backup nothing is restored; meta.json is never read here.
        if (!File.Exists(configRespaldo))
            return;

        var rutaActiva = AlmacenConfiguracion.RutaArchivoConfig();
        if (!NecesitaRestaurar(rutaActiva, configRespaldo))
            return;

        var carpetaDatos = AlmacenConfiguracion.CarpetaDatos();
        Directory.CreateDirectory(carpetaDatos);
        File.Copy(configRespaldo, rutaActiva, overwrite: true);

        // Tunnels are replaced only when the backup holds a tuneles folder; otherwise the active
        // tunnels stay next to the restored config.
        var tunelesRespaldo = Path.Combine(carpetaRespaldo, "tuneles");
        var tunelesActivos = AlmacenConfiguracion.CarpetaTuneles();
        if (Directory.Exists(tunelesRespaldo))
        {
            // Deleting first keeps tunnel files that are absent from the backup from surviving the
            // restore.
            if (Directory.Exists(tunelesActivos))
                Directory.Delete(tunelesActivos, recursive: true);
            CopiarDirectorioRecursivo(tunelesRespaldo, tunelesActivos);
        }
    }

    /// <summary>
    /// An unusable or unreadable backup never wins. A missing or unusable active config always
    /// loses. Otherwise the strictly higher score wins, and a tie keeps the active config.
    /// </summary>
    private static bool NecesitaRestaurar(string rutaActiva, string rutaRespaldo)
    {
        var respaldo = IntentarCargarConfig(rutaRespaldo);
        if (respaldo == null || !EsConfigUtilizable(respaldo))
            return false;

        if (!File.Exists(rutaActiva))
            return true;

        var activa = IntentarCargarConfig(rutaActiva);
        if (activa == null || !EsConfigUtilizable(activa))
            return true;

        return PuntuacionCompletitud(respaldo) > PuntuacionCompletitud(activa);
    }

    /// <summary>
    /// An empty, unreadable or invalid file yields null, which NecesitaRestaurar treats as
    /// unusable.
    /// </summary>
    private static ConfiguracionCliente? IntentarCargarConfig(string ruta)
    {
        try
        {
            var json = File.ReadAllText(ruta);
            if (string.IsNullOrWhiteSpace(json))
                return null;
            return JsonSerializer.Deserialize<ConfiguracionCliente>(json, OpcionesJson);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A token dominates the score. Token, URL and two networks with one connected give 100+10+6+5
    /// = 121, while URL and user alone give 15.
    /// </summary>
    private static int PuntuacionCompletitud(ConfiguracionCliente cfg)
    {
        var n = 0;
        if (!string.IsNullOrWhiteSpace(cfg.Token)) n += 100;
        if (!string.IsNullOrWhiteSpace(cfg.UrlCoordinador)) n += 10;
        if (!string.IsNullOrWhiteSpace(cfg.UsuarioCoordinador)) n += 5;
        n += cfg.Redes.Count * 3;
        n += cfg.Redes.Count(r => r.Conectada) * 5;
        return n;
    }

    /// <summary>
    /// A URL without a user, or a user without a URL, does not make a config usable.
    /// </summary>
    private static bool EsConfigUtilizable(ConfiguracionCliente cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.Token))
            return true;
        if (cfg.Redes.Count > 0)
            return true;
        if (!string.IsNullOrWhiteSpace(cfg.UrlCoordinador) && !string.IsNullOrWhiteSpace(cfg.UsuarioCoordinador))
            return true;
        return false;
    }

    /// <summary>
    /// Existing files are overwritten; files present only in the destination remain.
    /// </summary>
    private static void CopiarDirectorioRecursivo(string origen, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (var archivo in Directory.GetFiles(origen))
        {
            var nombre = Path.GetFileName(archivo);
            File.Copy(archivo, Path.Combine(destino, nombre), overwrite: true);
        }

        foreach (var subdir in Directory.GetDirectories(origen))
        {
            var nombre = Path.GetFileName(subdir);
            CopiarDirectorioRecursivo(subdir, Path.Combine(destino, nombre));
        }
    }

    private static string ObtenerVersionLocal()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var informacional = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informacional))
        {
            // Keeps only the text before the first '+', which drops build metadata from the
            // informational version.
            var sep = informacional.IndexOf('+', StringComparison.Ordinal);
            return sep >= 0 ? informacional[..sep] : informacional;
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
