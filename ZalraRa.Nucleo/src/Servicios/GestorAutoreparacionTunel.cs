/*
 * Walks the hub tunnel through an escalating repair sequence and records each step in a result
 * object. A healthy tunnel ends the run at once. Otherwise the manager service is checked, the
 * tunnel config is synced, an orphaned tunnel is cleaned, the tunnel service is installed, stopped
 * and started, and the inbound ICMP firewall rule is ensured. Tunnel actions run in-process when
 * the code runs as the Windows service, and are otherwise requested from an elevated helper. A
 * final health check sets success and updates a lock-protected count of consecutive reconnection
 * failures. When a step needs user elevation and the caller allows it, the result is handed to
 * GestorAutoreparacionElevada and the tunnel is checked again.
 */
using System.Net.NetworkInformation;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// NivelAlcanzado holds the last step number set, not the highest. For example, an installed but
/// unhealthy running tunnel goes 2, 4, 3 and ends at 3, or at 7 if the firewall rule was missing.
/// </summary>
public sealed class ResultadoAutoreparacionTunel
{
    public bool Exito { get; set; }
    public int NivelAlcanzado { get; set; }
    public List<string> Acciones { get; set; } = new();
    public bool RequiereUacUsuario { get; set; }
    public string MotivoUac { get; set; } = "";
}

/// <summary>
/// Autoreparación nivel 0→8: Windows Services + SCM + WireGuardManager sin sesión interactiva.
/// </summary>
public static class GestorAutoreparacionTunel
{
    /// <summary>
    /// Guards the static counter, which is shared by every caller in the process.
    /// </summary>
    private static readonly object CandadoFallos = new();
    private static int _fallosReconexionConsecutivos;

    public static int FallosReconexionConsecutivos
    {
        get { lock (CandadoFallos) { return _fallosReconexionConsecutivos; } }
    }

    public static void RegistrarFalloReconexion()
    {
        lock (CandadoFallos)
        {
            _fallosReconexionConsecutivos++;
        }
    }

    public static void ReiniciarFallosReconexion()
    {
        lock (CandadoFallos)
        {
            _fallosReconexionConsecutivos = 0;
        }
    }

    /// <summary>
    /// Intenta recuperar el túnel del Hub siguiendo niveles 0→8.
    /// </summary>
    public static async Task<ResultadoAutoreparacionTunel> EjecutarAsync(
        GestorRedes gestor,
        ModoAutoreparacion modo,
        bool aplicar = true,
        bool permitirUacUsuario = false)
    {
        ResultadoAutoreparacionTunel resultado = new();
        ConfiguracionCliente cfg = gestor.Configuracion;

        // An incomplete hub, or no connected hub entry, ends the run with Exito false and without
        // counting a failure.
        if (!cfg.Hub.EstaCompleto())
        {
            resultado.Acciones.Add("Hub incompleto; sin autoreparación");
            return resultado;
        }

        ConexionRedGuardada? hubRed = cfg.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub && r.Conectada);
        if (hubRed is null)
        {
            resultado.Acciones.Add("Hub no marcado conectado; sin autoreparación");
            return resultado;
        }

        string nombreTunel = GestorHubWireGuard.NombreInterfaz;

        // The saved entry is pointed at the hub interface name before any check; it is written to
        // disk only in the success branch below.
        hubRed.NombreInterfaz = nombreTunel;
        string ipEsperada = cfg.Hub.IpCliente;

        // Level 0: a tunnel that is healthy with the expected client IP also resets the failure
        // count.
        if (GestorTunelWireGuard.TunelSaludable(nombreTunel, ipEsperada))
        {
            resultado.Exito = true;
            resultado.NivelAlcanzado = 0;
            ReiniciarFallosReconexion();
            resultado.Acciones.Add("Túnel " + nombreTunel + " ya saludable");
            return resultado;
        }

        // Dry run: the intended repair is reported and Exito stays false.
        if (!aplicar)
        {
            resultado.Acciones.Add("Reparar túnel " + nombreTunel + " (simulación)");
            return resultado;
        }

        GestorTunelElevado.LimpiarSenalesObsoletas();

        try
        {
            // A failure here is only noted in the actions; the sequence continues.
            GestorTunelWireGuard.AsegurarServicioWireGuard();
            resultado.NivelAlcanzado = 1;
            resultado.Acciones.Add("WireGuardManager verificado");
        }
        catch (Exception ex)
        {
            resultado.Acciones.Add("WireGuardManager: " + ex.Message);
        }

        if (GestorTunelWireGuard.WireGuardDisponible())
        {
            GestorInstalacionWireGuard.IntentarDespertarGuiSinConfigurar(permitirUac: false);
            resultado.Acciones.Add("GUI WireGuard despierta si faltaba");
        }

        // Level 2. An empty or missing path ends the run with Exito false and without counting a
        // failure.
        string rutaConf = await SincronizarConfHubAsync(nombreTunel, cfg, resultado);
        if (string.IsNullOrEmpty(rutaConf) || !File.Exists(rutaConf))
        {
            resultado.Acciones.Add("Sin .conf válido para el túnel");
            return resultado;
        }

        // Level 6: config files without an installed service are treated as an orphan. After
        // cleanup, the conf is prepared again from the tunnels folder so the install below gets a
        // fresh path.
        if (!GestorTunelWireGuard.ServicioTunelInstalado(nombreTunel)
            && GestorTunelWireGuard.TieneArchivosConfWireGuard(nombreTunel))
        {
            resultado.NivelAlcanzado = 6;
            resultado.Acciones.Add("Túnel huérfano " + nombreTunel + "; limpieza e instalación");
            GestorTunelWireGuard.LimpiarTunelWireGuardHuerfano(nombreTunel);
            rutaConf = GestorTunelWireGuard.PrepararRutaConfParaServicioTunnel(nombreTunel, File.ReadAllText(Path.Combine(AlmacenConfiguracion.CarpetaTuneles(), nombreTunel + ".conf")));
        }

        if (!GestorTunelWireGuard.ServicioTunelInstalado(nombreTunel))
        {
            resultado.NivelAlcanzado = 5;
            resultado.Acciones.Add("Instalar servicio túnel " + nombreTunel);
            // Install may wait up to 130 s when requested from the helper. On failure,
            // InstalarTunel is flagged for user elevation and the remaining steps are skipped.
            bool ok = await EjecutarAccionTunelAsync(nombreTunel, rutaConf, AccionTunelElevado.Instalar);
            if (!ok)
            {
                resultado.RequiereUacUsuario = true;
                resultado.MotivoUac = "InstalarTunel";
                return await FinalizarConUacSiAplicaAsync(gestor, resultado, permitirUacUsuario);
            }
        }

        // Level 4: a running tunnel that is still unhealthy is stopped first, with a 500 ms pause,
        // so that the start below restarts it.
        if (GestorTunelWireGuard.TunelEnEjecucion(nombreTunel))
        {
            resultado.NivelAlcanzado = 4;
            resultado.Acciones.Add("Reinicio SCM " + nombreTunel + " (SCM sin IP)");
            GestorTunelWireGuard.EjecutarScConLog("stop WireGuardTunnel$" + nombreTunel);
            await Task.Delay(500);
        }

        resultado.NivelAlcanzado = 3;
        resultado.Acciones.Add("Arrancar túnel " + nombreTunel);
        // If the start fails, one reinstall and one further start are tried. Their results are not
        // checked here; the final health check decides.
        bool arranco = await EjecutarAccionTunelAsync(nombreTunel, rutaConf, AccionTunelElevado.Arrancar);
        if (!arranco)
        {
            resultado.NivelAlcanzado = 5;
            resultado.Acciones.Add("Reinstalar túnel " + nombreTunel);
            await EjecutarAccionTunelAsync(nombreTunel, rutaConf, AccionTunelElevado.Instalar);
            await EjecutarAccionTunelAsync(nombreTunel, rutaConf, AccionTunelElevado.Arrancar);
        }

        // Level 7: if the rule cannot be ensured without elevation, FirewallIcmp is flagged, but
        // the run continues.
        if (!GestorFirewallVpn.ReglaIcmpHubPresente())
        {
            resultado.NivelAlcanzado = 7;
            resultado.Acciones.Add("Regla firewall ICMP hub");
            GestorFirewallVpn.ResultadoReglaFirewall regla = GestorFirewallVpn.AsegurarReglaIcmpHubEntrante(permitirElevacionUac: false);
            if (regla != GestorFirewallVpn.ResultadoReglaFirewall.Ok && regla != GestorFirewallVpn.ResultadoReglaFirewall.YaExistia)
            {
                resultado.RequiereUacUsuario = true;
                resultado.MotivoUac = "FirewallIcmp";
            }
        }

        // Success is measured on the tunnel itself, whatever the earlier steps returned; a failure
        // adds one to the shared counter.
        resultado.Exito = GestorTunelWireGuard.TunelSaludable(nombreTunel, ipEsperada);
        if (resultado.Exito)
        {
            hubRed.Conectada = true;
            gestor.GuardarEstadoEnDisco();
            ReiniciarFallosReconexion();
            RegistroLogZalraRa.Info("Autoreparacion", $"OK nivel={resultado.NivelAlcanzado} modo={modo} tunel={nombreTunel}");
        }
        else
        {
            RegistrarFalloReconexion();
            RegistroLogZalraRa.Aviso("Autoreparacion", $"Fallo nivel={resultado.NivelAlcanzado} SCM={GestorTunelWireGuard.ObtenerEstadoTunelTexto(nombreTunel)}");
        }

        return await FinalizarConUacSiAplicaAsync(gestor, resultado, permitirUacUsuario);
    }

    private static async Task<string> SincronizarConfHubAsync(string nombreTunel, ConfiguracionCliente cfg, ResultadoAutoreparacionTunel resultado)
    {
        resultado.NivelAlcanzado = 2;
        string carpeta = AlmacenConfiguracion.CarpetaTuneles();
        string rutaConf = Path.Combine(carpeta, nombreTunel + ".conf");

        string textoConf;
        if (File.Exists(rutaConf))
        {
            textoConf = await File.ReadAllTextAsync(rutaConf);
        }
        else if (cfg.Hub.EstaCompleto())
        {
            textoConf = GestorHubWireGuard.GenerarTextoConf(cfg.Hub);
            await File.WriteAllTextAsync(rutaConf, textoConf);
        }
        else
        {
            return "";
        }

        string rutaParaServicio = GestorTunelWireGuard.PrepararRutaConfParaServicioTunnel(nombreTunel, textoConf);
        resultado.Acciones.Add("Conf sincronizada → " + rutaParaServicio);
        return rutaParaServicio;
    }

    private static async Task<bool> EjecutarAccionTunelAsync(string nombreTunel, string rutaConf, AccionTunelElevado accion)
    {
        // As the Windows service the action runs in-process. Otherwise it is requested and
        // awaited, with 130 s for an install and 35 s for other actions.
        if (GestorTunelElevado.EjecutandoComoServicioWindows())
        {
            return GestorTunelElevado.EjecutarAccionLocal(nombreTunel, rutaConf, accion, out _);
        }

        TimeSpan timeout = accion == AccionTunelElevado.Instalar
            ? TimeSpan.FromSeconds(130)
            : TimeSpan.FromSeconds(35);

        return await GestorTunelElevado.SolicitarYEsperarAsync(nombreTunel, rutaConf, accion, timeout);
    }

    private static async Task<ResultadoAutoreparacionTunel> FinalizarConUacSiAplicaAsync(
        GestorRedes gestor,
        ResultadoAutoreparacionTunel resultado,
        bool permitirUacUsuario)
    {
        // Elevation is tried only when the repair failed, a step flagged it, and the caller
        // allowed it.
        if (resultado.Exito || !resultado.RequiereUacUsuario || !permitirUacUsuario)
        {
            return resultado;
        }

        // Throttling is checked per reason. When it refuses, the result is returned with only a
        // note added.
        if (!GestorElevacionUac.PuedeSolicitarUac(resultado.MotivoUac, false))
        {
            resultado.Acciones.Add("UAC en cooldown; reintento posterior");
            return resultado;
        }

        // Queues a request in the shared repair files, starts the elevated task and waits up to
        // 120 s.
        bool uacOk = await GestorAutoreparacionElevada.SolicitarReparacionUsuarioAsync(resultado.MotivoUac);
        resultado.Acciones.Add(uacOk ? "Reparación UAC (" + resultado.MotivoUac + ") OK" : "Reparación UAC (" + resultado.MotivoUac + ") fallida o timeout");

        if (uacOk)
        {
            // A successful user repair counts only if the tunnel is healthy afterwards; a failed
            // check here does not add to the failure counter.
            resultado.Exito = GestorTunelWireGuard.TunelSaludable(GestorHubWireGuard.NombreInterfaz, gestor.Configuracion.Hub.IpCliente);
            if (resultado.Exito)
            {
                ReiniciarFallosReconexion();
            }
        }

        return resultado;
    }
}
