using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Cola JSON para levantar/bajar el túnel WireGuard desde el servicio LocalSystem,
/// evitando Win32 error 5 cuando no hay consola elevada.
/// </summary>
public sealed class SolicitudTunelElevado
{
    /// <summary>
    /// Property names are fixed by JsonPropertyName, so both ends of the queue must use these exact
    /// keys. Timestamps are plain strings, so their format is up to the writer.
    /// </summary>
    [JsonPropertyName("nombreInterfaz")]
    public string NombreInterfaz { get; set; } = "";

    [JsonPropertyName("rutaConf")]
    public string RutaConf { get; set; } = "";

    [JsonPropertyName("accion")]
    public string Accion { get; set; } = "";

    [JsonPropertyName("solicitadoUtc")]
    public string SolicitadoUtc { get; set; } = "";
}

/// <summary>
/// Ok defaults to false, so a result read without that key counts as a failure.
/// </summary>
public sealed class ResultadoTunelElevado
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("mensaje")]
    public string Mensaje { get; set; } = "";

    [JsonPropertyName("completadoUtc")]
    public string CompletadoUtc { get; set; } = "";
}
