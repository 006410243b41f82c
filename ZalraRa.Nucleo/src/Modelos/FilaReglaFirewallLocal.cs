/*
 * Defines the UI states of a local firewall rule and a row of ready-to-show text for one rule,
 * keyed by an internal name kept apart from the visible one.
 */
namespace ZalraRa.Nucleo.Modelos;

public enum EstadoReglaFirewallUi
{
    Activa,
    Deshabilitada,
    Eliminada,
    AusenteEnWindows,
}

public sealed class FilaReglaFirewallLocal
{
    public string NombreInterno { get; set; } = "";
        public string NombreVisible { get; set; } = "";
        public EstadoReglaFirewallUi Estado { get; set; }
        public string ProtocoloTexto { get; set; } = "";
        public string PuertoTexto { get; set; } = "";
        public string SubredRemota { get; set; } = "";
        public string EstadoTexto { get; set; } = "";
        public string EnWindowsTexto { get; set; } = "";
        public string FechaTexto { get; set; } = "";
        /// <summary>
        /// Set by whoever fills the row; nothing here derives it from Estado.
        /// </summary>
        public bool PuedeEliminar { get; set; }
}
