/*
 * A watchdog pass that keeps the hub tunnel running. Each call to MantenerRedesVivasAsync first
 * stands aside while an elevated tunnel operation or a WireGuard update is in progress. It then
 * makes sure WireGuard is installed, or that its service is running, and checks the health of the
 * hub network's tunnel. If the tunnel is unhealthy and the reconnect cooldown allows it, the pass
 * reloads the config and asks the elevated channel to start the service, falling back to a full
 * GestorRedes reconnect. A healthy outcome resets the self-repair failure counter; every failed or
 * throwing attempt increments it.
 */
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Mantiene activo el túnel del hub, reconectándolo cuando no está saludable.
/// </summary>
public class GestorVigilanciaRed
{
    /// <summary>
    /// Calls that arrive within 30 s of the last warning skip both the log entry and the install
    /// attempt.
    /// </summary>
    private static readonly TimeSpan ThrottleWireGuardRoto = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Static, so every instance shares one throttle. Null means no outage is being tracked, so the
    /// first outage warns at once.
    /// </summary>
    private static DateTime? _ultimoAvisoWireGuardNoDisponibleUtc;
    private readonly GestorRedes _gestor;

    public GestorVigilanciaRed(GestorRedes gestor)
    {
        _gestor = gestor;
    }

    public async Task MantenerRedesVivasAsync()
    {
        // Operaciones del túnel WireGuard en curso: inhibir el ciclo para evitar
        // que reinstale o detenga el servicio a mitad de operación.
        if (GestorTunelElevado.HayOperacionEnCurso())
            return;
        if (GestorActualizacionWireGuard.ActualizacionEnCurso())
            return;

        if (!GestorTunelWireGuard.WireGuardDisponible())
        {
            // Worked example: a warning at t=0 means a call at t=20 s is skipped (20 < 30), while
            // a call at t=31 s warns and tries to install again.
            if (!_ultimoAvisoWireGuardNoDisponibleUtc.HasValue || DateTime.UtcNow - _ultimoAvisoWireGuardNoDisponibleUtc.Value >= ThrottleWireGuardRoto)
            {
                RegistroLogZalraRa.Aviso("Vigilancia", "WireGuard no disponible");
                _ultimoAvisoWireGuardNoDisponibleUtc = DateTime.UtcNow;
                // The pass awaits the install attempt and then continues to the hub check even if
                // WireGuard is still missing.
                await GestorInstalacionWireGuard.AsegurarInstaladoAsync(false, CancellationToken.None);
            }
        }
        else
        {
            // Clearing the timestamp makes the next outage warn immediately instead of waiting out
            // the throttle.
            _ultimoAvisoWireGuardNoDisponibleUtc = null;

            // The WireGuard service is only ensured when the Wintun driver is also present.
            if (GestorTunelWireGuard.WintunDisponible())
                GestorTunelWireGuard.AsegurarServicioWireGuard();
        }

        var cfg = _gestor.Configuracion;
        if (!cfg.Hub.EstaCompleto())
            return;

        // Only the hub network is watched, and only while it is marked connected.
        var hubRed = cfg.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub && r.Conectada);
        if (hubRed == null)
            return;

        // Fills in the default interface name on the configured network object itself, so the
        // change persists beyond this pass.
        if (string.IsNullOrEmpty(hubRed.NombreInterfaz))
            hubRed.NombreInterfaz = GestorHubWireGuard.NombreInterfaz;

        var ipEsperada = cfg.Hub.IpCliente;

        if (GestorTunelWireGuard.TunelSaludable(hubRed.NombreInterfaz, ipEsperada))
        {
            GestorAutoreparacionTunel.ReiniciarFallosReconexion();
            GestorRedes.RepararPerfilHubSiTunelActivo(false);
            return;
        }

        // Re-verificar: otra operación pudo iniciarse
        // mientras comprobábamos la salud del túnel.
        if (GestorTunelElevado.HayOperacionEnCurso())
            return;

        // The attempt is marked before anything is tried, so a reconnect that fails or throws
        // still counts toward the cooldown.
        if (!AyudaCooldownReconexion.PuedeReconectar())
            return;

        var scEstado = GestorTunelWireGuard.ObtenerEstadoTunelTexto(hubRed.NombreInterfaz);
        RegistroLogZalraRa.Aviso("Vigilancia",
            $"Túnel no saludable {hubRed.NombreInterfaz} (SCM={scEstado}), reconectando");
        AyudaCooldownReconexion.MarcarIntento();

        try
        {
            // Recargar el conf del túnel, corregir la ruta del servicio y arrancarlo.
            var confPath = GestorTunelWireGuard.RecargarConfTunel(hubRed.NombreInterfaz);
            // Passed to ReconectarUnaAsync so it knows whether a service start was already tried
            // on the fast path.
            var arrancarIntentado = false;
            // The fast path runs only when the tunnel service exists and the reloaded conf file is
            // on disk.
            if (GestorTunelWireGuard.ServicioTunelInstalado(hubRed.NombreInterfaz) &&
                File.Exists(confPath))
            {
                GestorTunelWireGuard.CorregirBinPathServicioTunel(hubRed.NombreInterfaz, confPath);
                arrancarIntentado = true;
                var okStart = await GestorTunelElevado.SolicitarYEsperarAsync(
                    hubRed.NombreInterfaz,
                    confPath,
                    AccionTunelElevado.Arrancar,
                    TimeSpan.FromSeconds(35),
                    CancellationToken.None);

                // Success needs both a confirmed start within 35 s and a fresh health check with
                // the expected client IP.
                if (okStart && GestorTunelWireGuard.TunelSaludable(hubRed.NombreInterfaz, ipEsperada))
                {
                    GestorAutoreparacionTunel.ReiniciarFallosReconexion();
                    GestorRedes.RepararPerfilHubSiTunelActivo(false);
                    RegistroLogZalraRa.Info("Vigilancia",
                        $"Túnel reactivado tras recargar conf: {hubRed.NombreInterfaz}");
                    return;
                }
            }

            // Otra operación en curso tras los awaits: no encadenar ReconectarUnaAsync.
            if (GestorTunelElevado.HayOperacionEnCurso())
                return;

            // Fallback: a full reconnect of the hub network.
            await _gestor.ReconectarUnaAsync(hubRed, arrancarIntentado);

            if (GestorTunelWireGuard.TunelSaludable(hubRed.NombreInterfaz, ipEsperada))
            {
                GestorAutoreparacionTunel.ReiniciarFallosReconexion();
                GestorRedes.RepararPerfilHubSiTunelActivo(false);
                RegistroLogZalraRa.Info("Vigilancia", $"Reconexión hub OK {hubRed.NombreInterfaz}");
            }
            else
            {
                GestorAutoreparacionTunel.RegistrarFalloReconexion();
                var estadoFinal = GestorServiciosScm.Consultar(GestorTunelWireGuard.NombreServicioTunel(hubRed.NombreInterfaz), false);
                RegistroLogZalraRa.Aviso("Vigilancia",
                    $"Reconexión hub fallida {hubRed.NombreInterfaz} — SCM={estadoFinal.EstadoTexto} fallos={GestorAutoreparacionTunel.FallosReconexionConsecutivos}");
            }
        }
        catch (Exception ex)
        {
            // Exceptions count as failures on the same consecutive counter as an unhealthy result.
            GestorAutoreparacionTunel.RegistrarFalloReconexion();
            RegistroLogZalraRa.Excepcion("Vigilancia", ex, $"Reconexión {hubRed.NombreInterfaz}");
        }
    }
}
