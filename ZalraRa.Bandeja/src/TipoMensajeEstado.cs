/*
 * Severity levels for status messages, from information to error.
 */
namespace ZalraRa.Bandeja;

public enum TipoMensajeEstado
{
    Info,
    Ok,
    Aviso,
    Error
}
