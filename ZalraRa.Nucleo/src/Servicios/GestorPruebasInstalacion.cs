/*
 * Runs a full post-install check list and returns one ResultadoPruebaInstalacion per finding, each
 * with a state, a detail message and an optional suggested action. The checks run in order:
 * coordinator health, service state, the WireGuard manager, each RH_ tunnel, ProgramData
 * permissions, adapter IPs, pings for every connected network, an optional service restart and a
 * missing-token warning. Failures in one step are recorded rather than aborting the run, except
 * where noted. All values come from the GestorRedes configuration snapshot read once at the start.
 */
using System.ServiceProcess;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Valida servicio, túneles, adaptadores y coordinador tras instalar o reparar.</summary>
public static class GestorPruebasInstalacion
{
    public static async Task<List<ResultadoPruebaInstalacion>> EjecutarTodasAsync(
        GestorRedes gestor,
        string? claveCoordinador = null,
        bool probarReinicioServicio = false)
    {
        var lista = new List<ResultadoPruebaInstalacion>();
        var cfg = gestor.Configuracion;
        // If normalisation returns null the raw configured URL is probed as is.
        var url = GestorRedes.NormalizarUrlCoordinador(cfg.UrlCoordinador) ?? cfg.UrlCoordinador;

        try
        {
            // The health probe is built with an empty string in place of cfg.Token, so it does not
            // depend on having a session.
            var cliente = new ClienteCoordinador(url, "");
            var ok = await cliente.ProbarSaludAsync();
            lista.Add(Crear("Coordinador /salud", ok ? EstadoDiagnostico.Ok : EstadoDiagnostico.Error,
                ok ? $"{url}/salud OK" : "Sin respuesta", ok ? "" : "Verifique VPS y firewall 8080"));
        }
        catch (Exception ex)
        {
            // Exceptions from the probe become an Error entry so the remaining checks still run.
            lista.Add(Crear("Coordinador /salud", EstadoDiagnostico.Error, ex.Message, ""));
        }

        var servicio = GestorAprovisionamientoServicio.VerificarEstado();
        // Three-way mapping: operational gives Ok, installed but not operational gives Aviso, and
        // not installed gives Error.
        var estadoSvc = servicio.Operativo ? EstadoDiagnostico.Ok : servicio.Instalado ? EstadoDiagnostico.Aviso : EstadoDiagnostico.Error;
        var detSvc = $"instalado={servicio.Instalado}, RUNNING={servicio.Corriendo}, runtimes={servicio.RuntimesOk}";
        // The binary path is appended only when the service reports one, keeping the detail short
        // for a missing service.
        if (!string.IsNullOrEmpty(servicio.BinPath))
            detSvc += $", bin={servicio.BinPath}";
        lista.Add(Crear("ZalraRaServicio", estadoSvc, detSvc,
            servicio.Operativo ? "" : "Active servicio persistente o Aplicar permisos"));

        // Without WireGuard only an Error entry is added here; the tunnel listing below still
        // runs.
        if (GestorTunelWireGuard.WireGuardDisponible())
        {
            var estWg = GestorTunelWireGuard.ConsultarWireGuardManager();
            var ok = estWg.Corriendo ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso;
            lista.Add(Crear("WireGuardManager", ok, estWg.ResumenInstalacionEjecucion(), ""));
        }
        else
            lista.Add(Crear("WireGuard", EstadoDiagnostico.Error, "No instalado", ""));

        var tuneles = GestorTunelWireGuard.ListarEstadosTunelesZalraRa();
        // No tunnels is an Aviso with a single entry; otherwise each tunnel gets its own entry
        // named after its interface.
        if (tuneles.Count == 0)
            lista.Add(Crear("Túneles RH_*", EstadoDiagnostico.Aviso, "Sin túneles", "Conecte el hub VPN"));
        else
        {
            foreach (var t in tuneles)
            {
                // Same three-way mapping as the service: running is Ok, installed but stopped is
                // Aviso, absent is Error.
                var est = t.Servicio.Corriendo ? EstadoDiagnostico.Ok
                    : t.Servicio.Instalado ? EstadoDiagnostico.Aviso : EstadoDiagnostico.Error;
                lista.Add(Crear($"Túnel {t.NombreInterfaz}", est, t.Describir(), ""));
            }
        }

        // The permission check uses the configured ModoPermisos, so the result reflects the mode
        // the user chose.
        var perm = GestorPermisosProgramData.ConsultarEstado(cfg.ModoPermisos);
        lista.Add(Crear("Permisos ProgramData", perm.EscrituraOk ? EstadoDiagnostico.Ok : EstadoDiagnostico.Error,
            $"{perm.Detalle} — {perm.Carpeta}",
            perm.EscrituraOk ? "" : "Aplique permisos en Seguridad (admin)"));

        // Only connected networks with a virtual IP are checked. Adapter results are all added
        // before any ping result because the two loops run one after the other.
        foreach (var red in cfg.Redes.Where(r => r.Conectada && !string.IsNullOrWhiteSpace(r.IpVirtual)))
        {
            var esperado = UtilidadesDireccionVpn.SoloHost(red.IpVirtual);
            var real = UtilidadesDireccionVpn.LeerDesdeAdaptador(red.NombreInterfaz);
            // An adapter that cannot be read gets an Error, and continue skips the IP comparison
            // for it.
            if (real is null)
            {
                lista.Add(Crear($"Adaptador {red.NombreInterfaz}", EstadoDiagnostico.Error,
                    "No visible en ipconfig", "Active el túnel WireGuard"));
                continue;
            }

            // A mismatch between the adapter IP and the configured address is an Aviso, not an
            // Error, since the tunnel is up but addressed differently.
            var coincide = string.Equals(real.Value.Ip, esperado, StringComparison.OrdinalIgnoreCase);
            lista.Add(coincide
                ? Crear($"Adaptador {red.NombreInterfaz}", EstadoDiagnostico.Ok,
                    $"ipconfig={real.Value.Ip}, config={esperado}")
                : Crear($"Adaptador {red.NombreInterfaz}", EstadoDiagnostico.Aviso,
                    $"ipconfig={real.Value.Ip}, config={esperado}"));
        }

        foreach (var red in cfg.Redes.Where(r => r.Conectada && !string.IsNullOrWhiteSpace(r.IpVirtual)))
        {
            var ip = red.IpVirtual.Split('/')[0];
            var ping = await ServicioPruebasRed.ProbarPingAsync(ip);
            lista.Add(Crear($"Ping {ip}", ping.ok ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso,
                $"{red.NombreRed} / {red.NombreInterfaz}", ""));
        }

        // The restart test runs only when requested and the service is installed. The sc exit
        // results are not inspected; success is judged solely by re-reading the state after the
        // delays.
        if (probarReinicioServicio && servicio.Instalado)
        {
            GestorTunelWireGuard.EjecutarScConLog("stop ZalraRaServicio");
            // The pauses of 1.5 s after stop and 3 s after start give the service time to change
            // state before the final check.
            await Task.Delay(1500);
            GestorTunelWireGuard.EjecutarScConLog("start ZalraRaServicio");
            await Task.Delay(3000);
            var tras = GestorAprovisionamientoServicio.VerificarEstado();
            lista.Add(Crear("Reinicio servicio", tras.Operativo ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso,
                tras.Operativo ? "Servicio RUNNING tras stop/start" : "Servicio no operativo tras reinicio", ""));
        }

        // A missing token is reported last and only as an Aviso, since the other checks do not
        // need a session.
        if (string.IsNullOrWhiteSpace(cfg.Token))
            lista.Add(Crear("Sesión coordinador", EstadoDiagnostico.Aviso,
                "Sin token; login OTP requerido en Equipos", ""));

        return lista;
    }

    private static ResultadoPruebaInstalacion Crear(string nombre, EstadoDiagnostico estado, string mensaje, string accion = "") =>
        new() { Nombre = nombre, Estado = estado, Mensaje = mensaje, Accion = accion };
}
