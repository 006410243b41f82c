/*
 * Lists the outcomes an update check can report, from no change to postponed or error.
 */
namespace ZalraRa.Nucleo.Servicios;

public enum EstadoActualizacion
{
    SinCambios,
    ActualizacionDisponible,
    InstalacionPendiente,
    ActualizacionAplicada,
    BackoffPospuesto,
    Error,
}
