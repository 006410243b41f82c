namespace ZalraRa.Nucleo.Modelos
{
    /// <summary>
    /// One line of a diagnostic report: what was checked, its outcome, a message and a suggested
    /// action.
    /// </summary>
    public class ResultadoDiagnosticoItem
    {
        public EstadoDiagnostico Estado { get; set; }
        public string Nombre { get; set; } = "";
        public string Mensaje { get; set; } = "";
        public string AccionSugerida { get; set; } = "";
    }

    public class ResultadoReparacion
    {
        public bool Aplicado { get; set; }
        /// <summary>
        /// Starts empty, so callers can add actions without a null check.
        /// </summary>
        public List<string> Acciones { get; set; } = new();
    }

    /// <summary>Resultado de comprobaciones previas a iniciar un túnel VPN.</summary>
    public sealed class ResultadoPrecondicionConexion
    {
        /// <summary>Si es true, conviene pedir confirmación al usuario antes de conectar.</summary>
        public bool Bloqueante { get; init; }
        public string Mensaje { get; init; } = "";
        /// <summary>Resumen para log / UI (puede diferir de <see cref="Mensaje"/>).</summary>
        public string Accion { get; init; } = "";
    }
}
