/*
 * Immutable snapshot of how ready WireGuard is on this machine, with separate flags for
 * installation, Wintun, the manager service, tunnel readiness and a pending reboot, plus summary
 * and detail text. Every value is set once at construction through init-only setters, and nothing
 * here computes one flag from another.
 */
namespace ZalraRa.Nucleo.Modelos
{
    public sealed class EstadoWireGuardSistema
    {
        public bool WireGuardInstalado { get; init; }
        public string Version { get; init; } = string.Empty;
        public bool WintunPresente { get; init; }
        public bool WintunEmbebido { get; init; }
        public bool WintunDllDesplegada { get; init; }
        public bool ManagerCorriendo { get; init; }
        public bool ListoParaTuneles { get; init; }
        public bool ReinicioPendiente { get; init; }
        public string TextoEstado { get; init; } = string.Empty;
        public string TextoDetalle { get; init; } = string.Empty;
    }
}
