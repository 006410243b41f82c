/*
 * Holds one installation check's outcome as a name, a diagnostic state, a message and an action
 * text, all set at construction.
 */
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

public sealed class ResultadoPruebaInstalacion
{
    public string Nombre { get; init; } = "";

    public EstadoDiagnostico Estado { get; init; }

    public string Mensaje { get; init; } = "";

    public string Accion { get; init; } = "";
}
