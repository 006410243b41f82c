using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Solicitud de reparación (<c>repair.request</c>) que la bandeja deja para el servicio o la tarea
/// <c>ZalraRaReparador</c>.
/// </summary>
public sealed class SolicitudReparacionPendiente
{
    /// <summary>Una de las constantes <c>GestorAutoreparacionElevada.Accion*</c>.</summary>
    [JsonPropertyName("accion")]
    public string Accion { get; set; } = "";

    /// <summary>Puerto TCP, solo para las acciones que lo necesitan.</summary>
    [JsonPropertyName("puerto")]
    public int? Puerto { get; set; }

    [JsonPropertyName("solicitadoUtc")]
    public string SolicitadoUtc { get; set; } = "";
}

/// <summary>
/// Resultado de la reparación (<c>repair.result</c>). Exito defaults to false, so a result read
/// without that key counts as a failure.
/// </summary>
public sealed class ResultadoReparacionPendiente
{
    [JsonPropertyName("exito")]
    public bool Exito { get; set; }

    [JsonPropertyName("mensaje")]
    public string Mensaje { get; set; } = "";

    [JsonPropertyName("finalizadoUtc")]
    public string FinalizadoUtc { get; set; } = "";
}
