/*
 * Declares two JSON shapes for updates. The first is a public manifest whose camelCase keys map
 * onto Spanish-named properties through JsonPropertyName. The second is an internal record of
 * failed attempts for one version.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Every string property defaults to "", so a key absent from the JSON reads as empty rather than
/// null. Only the publish time and the installer size are nullable, so their absence can be told
/// apart.
/// </summary>
public class ManifiestoActualizacion
{
    [JsonPropertyName("product")]
    public string Producto { get; set; } = "";

    [JsonPropertyName("displayTitle")]
    public string Titulo { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("installer")]
    public string Instalador { get; set; } = "";

    /// <summary>
    /// Kept as text; nothing here parses it as a date.
    /// </summary>
    [JsonPropertyName("publishedAtUtc")]
    public string? PublicadoUtc { get; set; }

    [JsonPropertyName("installerSizeBytes")]
    public long? TamanoInstaladorBytes { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string UrlDescarga { get; set; } = "";

    [JsonPropertyName("directInstallerUrl")]
    public string UrlInstaladorDirecto { get; set; } = "";

    [JsonPropertyName("versionCheckUrl")]
    public string UrlVerificacion { get; set; } = "";

    [JsonPropertyName("manifestUrl")]
    public string UrlManifiesto { get; set; } = "";

    [JsonPropertyName("releaseNotes")]
    public string NotasVersion { get; set; } = "";
}

/// <summary>
/// Holds retry state for one version: an attempt count, the last error and the time of the last
/// attempt, also as a string. Its JSON keys are Spanish, unlike the manifest's.
/// </summary>
internal sealed class RegistroFallosActualizacion
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("intentos")]
    public int Intentos { get; set; }

    [JsonPropertyName("ultimoError")]
    public string UltimoError { get; set; } = "";

    [JsonPropertyName("ultimoIntentoUtc")]
    public string UltimoIntentoUtc { get; set; } = "";
}
