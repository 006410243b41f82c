/*
 * Holds the settings the installer passes to the service, read from JSON under fixed property
 * names. Text fields default to empty and the three booleans default to true, so a key left out of
 * the JSON turns that option on. GestorConfiguracionInicial requires the coordinator URL, user and
 * password to be non-blank.
 */
using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Datos que el instalador entrega al servicio para la configuración inicial.
/// </summary>
public sealed class DatosConfiguracionInstalador
{
    /// <summary>
    /// Each JsonPropertyName pins the camelCase key used in the bootstrap file.
    /// </summary>
    [JsonPropertyName("urlCoordinador")]
    public string UrlCoordinador { get; set; } = "";

    [JsonPropertyName("usuario")]
    public string Usuario { get; set; } = "";

    [JsonPropertyName("clave")]
    public string Clave { get; set; } = "";

    [JsonPropertyName("redId")]
    public string RedId { get; set; } = "";

    [JsonPropertyName("nombrePeer")]
    public string NombrePeer { get; set; } = "";

    [JsonPropertyName("aliasEquipo")]
    public string AliasEquipo { get; set; } = "";

    [JsonPropertyName("iniciarConWindows")]
    public bool IniciarConWindows { get; set; } = true;

    [JsonPropertyName("servicioPersistente")]
    public bool ServicioPersistente { get; set; } = true;

    [JsonPropertyName("reconexionAutomatica")]
    public bool ReconexionAutomatica { get; set; } = true;
}
