using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Instalador en cola (<c>Updates\pending.json</c>) que la tarea <c>ZalraRaActualizador</c> ejecuta en silencio.
/// </summary>
public sealed class SolicitudInstalacionPendiente
{
    [JsonPropertyName("rutaInstalador")]
    public string RutaInstalador { get; set; } = "";

    /// <summary>ISO 8601 ("O"); la edad de la cola se mide desde aquí.</summary>
    [JsonPropertyName("solicitadoUtc")]
    public string SolicitadoUtc { get; set; } = "";
}

/// <summary>
/// Estado de la sesión a restaurar cuando la bandeja arranca tras una actualización
/// (<c>Updates\post-update-session.json</c>).
/// </summary>
public sealed class EstadoPostActualizacion
{
    [JsonPropertyName("restaurarAdminLocal")]
    public bool RestaurarAdminLocal { get; set; }

    [JsonPropertyName("mostrarVentana")]
    public bool MostrarVentana { get; set; }

    [JsonPropertyName("solicitadoUtc")]
    public string SolicitadoUtc { get; set; } = "";
}

/// <summary>
/// Resumen de la cola de actualización para el diagnóstico. No se serializa.
/// </summary>
public sealed class ResumenColaActualizacion
{
    public bool HayCola { get; set; }
    public bool InstalacionEnCurso { get; set; }
    public bool TareaRegistrada { get; set; }
    public string? RutaScript { get; set; }
    public string? UltimoError { get; set; }
    public string? NombreInstalador { get; set; }

    /// <summary>Null cuando la fecha de la solicitud falta o no se puede leer.</summary>
    public TimeSpan? EdadCola { get; set; }

    public bool ColaObsoleta { get; set; }
}
