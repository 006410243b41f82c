/*
 * Creates, lists and removes inbound Windows firewall rules whose names start with the ZalraRa.
 * prefix, and keeps a local history of them through AlmacenReglasFirewallLocal. TCP rule creation
 * tries its paths in order: a rule already enabled under the internal name, delegation to the
 * running Windows service's queue, direct COM when the process holds an elevated token, and
 * finally a PowerShell script started through UAC. Listing first imports into the history any
 * prefixed rule found in Windows, then builds one UI row per record by querying Windows for that
 * rule's current state. Removal accepts only prefixed names and marks the history record as
 * deleted once the rule is gone from Windows.
 */
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Reglas firewall en Windows creadas por ZalraRa, con auditoría y eliminación supervisada.</summary>
public static class GestorReglasFirewallLocal
{
    /// <summary>
    /// Serves both as the filter when importing rules from Windows and as the guard in
    /// EliminarRegla, so rules under any other prefix are neither listed by reconciliation nor
    /// removable here.
    /// </summary>
    public const string PrefijoNombreRegla = "ZalraRa.";

    /// <summary>Nombre interno estable para MySQL entrante (no cambiar entre versiones).</summary>
    public const string NombreReglaMySql3306 = "ZalraRa.TCP.3306.Inbound.VPN";

    /// <summary>
    /// Used as the display name only for port 3306 when usarNombreMySql is set;
    /// NombresVisiblesAnterioresTcp also passes it as a known display name for 3306.
    /// </summary>
    public const string DisplayNameReglaMySql3306 = "MySQL ZalraRa VPN";

    public const int PuertoMySqlPorDefecto = 3306;

    /// <summary>
    /// Reconciliation runs before loading so that rules created by the service or by a script also
    /// get a row; each row then costs one COM lookup in ConstruirFila.
    /// </summary>
    public static List<FilaReglaFirewallLocal> ListarParaUi()
    {
        ReconciliarHistorialConWindows();

        var registros = AlmacenReglasFirewallLocal.Cargar();
        var filas = new List<FilaReglaFirewallLocal>();

        // Newest event first: a deleted record sorts by its deletion time, any other record by its
        // creation time. A record created at 10:00 and deleted at 12:00 sorts ahead of one created
        // at 11:00. A deleted record with a null EliminadaUtc compares lowest and lands last.
        foreach (var registro in registros.OrderByDescending(r =>
                     r.Eliminada ? r.EliminadaUtc : r.CreadaUtc))
        {
            filas.Add(ConstruirFila(registro));
        }

        return filas;
    }

    /// <summary>
    /// Creation itself is done by GestorFirewallVpn; the history is written only for Ok, YaExistia
    /// and AntivirusPosible, the three results in which the rule exists in Windows.
    /// </summary>
    public static GestorFirewallVpn.ResultadoReglaFirewall AsegurarReglaIcmp(bool permitirElevacionUac = true)
    {
        var resultado = GestorFirewallVpn.AsegurarReglaIcmpHubEntrante(permitirElevacionUac);
        if (resultado is GestorFirewallVpn.ResultadoReglaFirewall.Ok
            or GestorFirewallVpn.ResultadoReglaFirewall.YaExistia
            or GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible)
        {
            RegistrarReglaIcmpEnHistorial();
        }

        return resultado;
    }

    /// <summary>Regla para Coordinador → MySQL por VPN (10.50.1.0/24 → puerto 3306 del socio).</summary>
    public static GestorFirewallVpn.ResultadoReglaFirewall AsegurarReglaMySql3306(bool permitirElevacionUac = true)
        => AsegurarReglaTcpPuerto(PuertoMySqlPorDefecto, permitirElevacionUac, true, true);

    /// <summary>Regla TCP entrante local: el Coordinador entra por VPN y el equipo remoto solo debe responder.</summary>
    public static GestorFirewallVpn.ResultadoReglaFirewall AsegurarReglaTcpPuerto(
        int puerto,
        bool permitirElevacionUac = true,
        bool usarNombreMySql = false,
        bool delegarServicio = true)
    {
        // An out-of-range port returns Error before any name is built or anything is logged.
        if (puerto is < 1 or > 65535)
            return GestorFirewallVpn.ResultadoReglaFirewall.Error;

        // The fixed MySQL names apply only when usarNombreMySql is set and the port is 3306. For
        // example, 8080 always gets "ZalraRa.TCP.8080.Inbound.VPN".
        var nombreInterno = usarNombreMySql && puerto == PuertoMySqlPorDefecto
            ? NombreReglaMySql3306
            : ConstruirNombreInternoTcp(puerto);
        var nombreVisible = usarNombreMySql && puerto == PuertoMySqlPorDefecto
            ? DisplayNameReglaMySql3306
            : ConstruirNombreVisibleTcp(puerto);

        LogFw($"TCP {puerto}: inicio nombre={nombreInterno} delegarServicio={delegarServicio} uac={permitirElevacionUac}");
        LogFw($"TCP {puerto}: servicio={GestorServicioWindows.EstaEnEjecucion()} elevado={GestorTunelElevado.ProcesoTieneTokenElevado()} procesoServicio={GestorTunelElevado.EjecutandoComoServicioWindows()}");

        // A rule that is already enabled still gets a history entry, so a rule made outside this
        // process shows up as created.
        if (AyudaFirewallCom.ReglaHabilitadaPorNombre(nombreInterno))
        {
            LogFw($"TCP {puerto}: regla ya habilitada en Windows");
            RegistrarTcpEnHistorial(nombreInterno, nombreVisible, puerto);
            return GestorFirewallVpn.ResultadoReglaFirewall.YaExistia;
        }

        // Delegation is skipped when this process is itself the service, so the service never
        // queues a request to itself. It is also skipped when the service is not running.
        if (delegarServicio && !GestorTunelElevado.EjecutandoComoServicioWindows()
            && GestorServicioWindows.EstaEnEjecucion())
        {
            LogFw($"TCP {puerto}: delegando a ZalraRaServicio (cola firewall-tcp)");
            // The asynchronous request is awaited synchronously, so the calling thread blocks
            // until the service answers.
            var porServicio = GestorColaFirewallServicio.SolicitarReglaTcpAsync(puerto)
                .GetAwaiter().GetResult();
            LogFw($"TCP {puerto}: resultado servicio={porServicio}");
            // No history is written on this path; the rule enters the history later, when
            // ListarParaUi reconciles with Windows.
            if (porServicio is GestorFirewallVpn.ResultadoReglaFirewall.Ok
                or GestorFirewallVpn.ResultadoReglaFirewall.YaExistia
                or GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible)
            {
                return porServicio;
            }

            // Any other service result falls through to the local COM and UAC attempts below.
            LogFw($"TCP {puerto}: servicio no completó; reintento local COM/UAC");
        }

        // COM is tried only with an elevated token. If COM fails, control still reaches the UAC
        // attempt.
        if (GestorTunelElevado.ProcesoTieneTokenElevado())
        {
            LogFw($"TCP {puerto}: intento COM (token elevado)");
            var comRes = CrearReglaTcpCom(nombreInterno, nombreVisible, puerto);
            LogFw($"TCP {puerto}: resultado COM={comRes}");
            if (comRes is GestorFirewallVpn.ResultadoReglaFirewall.Ok
                or GestorFirewallVpn.ResultadoReglaFirewall.YaExistia
                or GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible)
            {
                return comRes;
            }
        }

        // The script goes in -EncodedCommand, with no temp file for another process to rewrite.
        if (permitirElevacionUac && GestorElevacionUac.PuedeSolicitarUac($"regla firewall TCP {puerto}"))
        {
            LogFw($"TCP {puerto}: solicitando UAC (script PowerShell)");
            var script = ConstruirScriptReglaTcpRespaldo(nombreInterno, nombreVisible, puerto);
            var codigo = EjecutarScriptFirewallElevado(script, $"regla firewall TCP {puerto}");
            LogFw($"TCP {puerto}: script UAC exitCode={codigo} existeWindows={AyudaFirewallCom.ReglaHabilitadaPorNombre(nombreInterno)}");
            // The exit code alone does not decide success; InterpretarCodigoTcp also checks that
            // the rule is enabled in Windows.
            return InterpretarCodigoTcp(codigo, nombreInterno, nombreVisible, puerto);
        }

        // Also reached after a failed COM attempt when UAC is not allowed, so that case reports
        // RequiereAdmin rather than Error.
        LogFw($"TCP {puerto}: sin vía disponible (admin/servicio/UAC bloqueado)");
        RegistroLogZalraRa.Aviso("Firewall", $"Regla TCP {puerto} requiere admin o servicio SYSTEM");
        return GestorFirewallVpn.ResultadoReglaFirewall.RequiereAdmin;
    }

    /// <summary>
    /// Writes to the firewall view's log window, while RegistroLogZalraRa calls elsewhere in this
    /// class go to the general log.
    /// </summary>
    private static void LogFw(string mensaje) =>
        RegistroLogVentana.Info(VentanaLogUi.FirewallLocal, mensaje);

    public static GestorFirewallVpn.ResultadoReglaFirewall EliminarRegla(string nombreInterno, bool permitirElevacionUac = true)
    {
        // Only names starting with the ZalraRa. prefix (case-insensitive) are accepted, so rules
        // from other software are never removed here.
        if (string.IsNullOrWhiteSpace(nombreInterno) ||
            !nombreInterno.StartsWith(PrefijoNombreRegla, StringComparison.OrdinalIgnoreCase))
        {
            return GestorFirewallVpn.ResultadoReglaFirewall.Error;
        }

        // A rule already absent from Windows needs no elevation: the record is marked deleted and
        // the result is Ok.
        var detalle = AyudaFirewallCom.ObtenerReglaPorNombre(nombreInterno);
        if (!detalle.Existe)
        {
            AlmacenReglasFirewallLocal.MarcarEliminada(nombreInterno);
            return GestorFirewallVpn.ResultadoReglaFirewall.Ok;
        }

        // With an elevated token, removal goes through COM; on failure the result is Error and the
        // history is left unchanged.
        if (GestorTunelElevado.ProcesoTieneTokenElevado())
        {
            if (!AyudaFirewallCom.EliminarReglaPorNombre(nombreInterno))
                return GestorFirewallVpn.ResultadoReglaFirewall.Error;

            AlmacenReglasFirewallLocal.MarcarEliminada(nombreInterno);
            RegistroLogZalraRa.Marca("Firewall", "Regla eliminada: " + nombreInterno);
            return GestorFirewallVpn.ResultadoReglaFirewall.Ok;
        }

        if (permitirElevacionUac && GestorElevacionUac.PuedeSolicitarUac("eliminar regla firewall"))
        {
            // SilentlyContinue lets the script exit 0 if the rule disappears before the elevated
            // run; a rule still present by name or display name (as COM names it) exits 1. The
            // name sits inside single quotes, hence EscaparComillasPs.
            var nombrePs = EscaparComillasPs(nombreInterno);
            var script = $@"$ErrorActionPreference = 'Stop'
Remove-NetFirewallRule -Name '{nombrePs}' -ErrorAction SilentlyContinue
Remove-NetFirewallRule -DisplayName '{nombrePs}' -ErrorAction SilentlyContinue
if (Get-NetFirewallRule -Name '{nombrePs}' -ErrorAction SilentlyContinue) {{ exit 1 }}
if (Get-NetFirewallRule -DisplayName '{nombrePs}' -ErrorAction SilentlyContinue) {{ exit 1 }}
exit 0
";
            var codigo = EjecutarScriptFirewallElevado(script, "eliminar regla firewall");
            if (codigo == 0)
            {
                AlmacenReglasFirewallLocal.MarcarEliminada(nombreInterno);
                RegistroLogZalraRa.Marca("Firewall", "Regla eliminada vía UAC: " + nombreInterno);
                return GestorFirewallVpn.ResultadoReglaFirewall.Ok;
            }

            // -1 comes from EjecutarScriptFirewallElevado when no elevated process started or
            // it timed out; any other code is a script that ran and failed.
            return codigo == -1
                ? GestorFirewallVpn.ResultadoReglaFirewall.RequiereAdmin
                : GestorFirewallVpn.ResultadoReglaFirewall.Error;
        }

        // Reached when the process is not elevated and UAC is disallowed or cannot be requested.
        return GestorFirewallVpn.ResultadoReglaFirewall.RequiereAdmin;
    }

    /// <summary>
    /// In a single-quoted PowerShell string a quote is written twice, so a'b becomes 'a''b'.
    /// </summary>
    private static string EscaparComillasPs(string valor) => valor.Replace("'", "''");

    public static string ConstruirNombreInternoTcp(int puerto) =>
        $"ZalraRa.TCP.{puerto}.Inbound.VPN";

    public static string ConstruirNombreVisibleTcp(int puerto) =>
        $"ZalraRa TCP {puerto} entrante VPN";

    /// <summary>
    /// Passed to AyudaFirewallCom.AsegurarReglaTcpEntrante together with the current names. For
    /// 3306 the list holds both the generic TCP display name and the MySQL one.
    /// </summary>
    public static List<string> NombresVisiblesAnterioresTcp(int puerto)
    {
        var visibles = new List<string> { ConstruirNombreVisibleTcp(puerto) };
        if (puerto == PuertoMySqlPorDefecto)
            visibles.Add(DisplayNameReglaMySql3306);
        return visibles;
    }

    /// <summary>
    /// Imports into the history any ZalraRa rule found in Windows but not yet recorded, so rules
    /// created by the service or by a script still appear in the list.
    /// </summary>
    private static void ReconciliarHistorialConWindows()
    {
        // The ICMP hub rule is imported here with its fixed names and protocol, because the loop
        // below skips it by name.
        if (GestorFirewallVpn.ReglaIcmpHubPresente())
        {
            AlmacenReglasFirewallLocal.ImportarSiFalta(new ReglaFirewallLocalRegistro
            {
                NombreInterno = GestorFirewallVpn.NombreReglaIcmpHub,
                NombreVisible = GestorFirewallVpn.DisplayNameReglaIcmpHub,
                Protocolo = ProtocoloReglaFirewallLocal.Icmp,
                SubredRemota = MarcaApp.SubredHubPorDefecto,
                CreadaUtc = DateTime.UtcNow
            });
        }

        foreach (var regla in AyudaFirewallCom.ListarReglasPorPrefijo(PrefijoNombreRegla))
        {
            if (string.Equals(regla.Nombre, GestorFirewallVpn.NombreReglaIcmpHub, StringComparison.OrdinalIgnoreCase))
                continue;

            // Any rule without a single parsable TCP port is recorded as Icmp with no port.
            int? puerto = IntentarExtraerPuertoTcp(regla);
            // CreadaUtc is set to the time of import, not to when the rule was created in Windows.
            AlmacenReglasFirewallLocal.ImportarSiFalta(new ReglaFirewallLocalRegistro
            {
                NombreInterno = regla.Nombre,
                NombreVisible = regla.NombreVisible,
                Protocolo = puerto.HasValue ? ProtocoloReglaFirewallLocal.Tcp : ProtocoloReglaFirewallLocal.Icmp,
                Puerto = puerto,
                SubredRemota = string.IsNullOrWhiteSpace(regla.SubredRemota) ? MarcaApp.SubredHubPorDefecto : regla.SubredRemota,
                CreadaUtc = DateTime.UtcNow
            });
        }
    }

    private static int? IntentarExtraerPuertoTcp(AyudaFirewallCom.DetalleReglaFirewall regla)
    {
        // 6 is the IANA protocol number for TCP.
        if (regla.Protocolo != 6)
            return null;

        // Only a single number parses: "3306" yields 3306, while "3306,3307" or "Any" yield null.
        return int.TryParse(regla.PuertosLocales, out var puerto) ? puerto : null;
    }

    private static FilaReglaFirewallLocal ConstruirFila(ReglaFirewallLocalRegistro registro)
    {
        // The record's internal name is looked up live, so the row reflects Windows at the moment
        // of listing.
        var detalle = AyudaFirewallCom.ObtenerReglaPorNombre(registro.NombreInterno);
        var estado = ResolverEstado(registro, detalle);
        return new FilaReglaFirewallLocal
        {
            NombreInterno = registro.NombreInterno,
            NombreVisible = registro.NombreVisible,
            ProtocoloTexto = registro.Protocolo == ProtocoloReglaFirewallLocal.Icmp ? "ICMP" : "TCP",
            PuertoTexto = registro.Puerto?.ToString() ?? "—",
            SubredRemota = registro.SubredRemota,
            Estado = estado,
            EstadoTexto = TextoEstado(estado),
            EnWindowsTexto = TextoEnWindows(registro, detalle),
            FechaTexto = FormatearFecha(registro),
            PuedeEliminar = !registro.Eliminada && estado != EstadoReglaFirewallUi.Eliminada
        };
    }

    /// <summary>
    /// The history wins over Windows: a record marked deleted shows as Eliminada even if the rule
    /// still exists.
    /// </summary>
    private static EstadoReglaFirewallUi ResolverEstado(
        ReglaFirewallLocalRegistro registro,
        AyudaFirewallCom.DetalleReglaFirewall detalle)
    {
        if (registro.Eliminada)
            return EstadoReglaFirewallUi.Eliminada;

        if (!detalle.Existe)
            return EstadoReglaFirewallUi.AusenteEnWindows;

        return detalle.Habilitada
            ? EstadoReglaFirewallUi.Activa
            : EstadoReglaFirewallUi.Deshabilitada;
    }

    private static string TextoEstado(EstadoReglaFirewallUi estado) => estado switch
    {
        EstadoReglaFirewallUi.Activa => "Activa",
        EstadoReglaFirewallUi.Deshabilitada => "Deshabilitada",
        EstadoReglaFirewallUi.Eliminada => "Eliminada",
        _ => "Ausente en Windows"
    };

    /// <summary>
    /// A record deleted in the history whose rule still exists in Windows shows "Sí (manual)".
    /// </summary>
    private static string TextoEnWindows(ReglaFirewallLocalRegistro registro, AyudaFirewallCom.DetalleReglaFirewall detalle)
    {
        if (registro.Eliminada)
            return detalle.Existe ? "Sí (manual)" : "No";

        if (!detalle.Existe)
            return "No";

        return detalle.Habilitada ? "Sí" : "Deshabilitada";
    }

    /// <summary>
    /// Times are stored in UTC and shown in local time; an unset CreadaUtc (default) shows a dash.
    /// </summary>
    private static string FormatearFecha(ReglaFirewallLocalRegistro registro)
    {
        if (registro.Eliminada)
        {
            return registro.EliminadaUtc is { } eliminada
                ? $"Eliminada {eliminada.ToLocalTime():yyyy-MM-dd HH:mm}"
                : "Eliminada —";
        }

        return registro.CreadaUtc == default
            ? "—"
            : $"Creada {registro.CreadaUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
    }

    private static void RegistrarReglaIcmpEnHistorial()
    {
        AlmacenReglasFirewallLocal.RegistrarCreada(new ReglaFirewallLocalRegistro
        {
            NombreInterno = GestorFirewallVpn.NombreReglaIcmpHub,
            NombreVisible = GestorFirewallVpn.DisplayNameReglaIcmpHub,
            Protocolo = ProtocoloReglaFirewallLocal.Icmp,
            SubredRemota = MarcaApp.SubredHubPorDefecto,
            CreadaUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Every TCP record is stored with the hub's default subnet, whatever the rule in Windows
    /// holds.
    /// </summary>
    private static void RegistrarTcpEnHistorial(string nombreInterno, string nombreVisible, int puerto)
    {
        AlmacenReglasFirewallLocal.RegistrarCreada(new ReglaFirewallLocalRegistro
        {
            NombreInterno = nombreInterno,
            NombreVisible = nombreVisible,
            Protocolo = ProtocoloReglaFirewallLocal.Tcp,
            Puerto = puerto,
            SubredRemota = MarcaApp.SubredHubPorDefecto,
            CreadaUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Success needs both a true return from the COM helper and the rule found enabled by name
    /// afterwards; anything else returns Error.
    /// </summary>
    private static GestorFirewallVpn.ResultadoReglaFirewall CrearReglaTcpCom(
        string nombreInterno,
        string nombreVisible,
        int puerto)
    {
        var ok = AyudaFirewallCom.AsegurarReglaTcpEntrante(
            nombreInterno,
            nombreVisible,
            puerto,
            MarcaApp.SubredHubPorDefecto,
            null,
            NombresVisiblesAnterioresTcp(puerto));

        if (ok && AyudaFirewallCom.ReglaHabilitadaPorNombre(nombreInterno))
        {
            RegistrarTcpEnHistorial(nombreInterno, nombreVisible, puerto);
            // The third-party check runs only after the rule is created and enabled, and turns
            // that success into AntivirusPosible.
            if (GestorFirewallVpn.DetectarFirewallTercerosPosible())
            {
                RegistroLogZalraRa.Marca("Firewall", $"Regla TCP {puerto} creada; posible firewall AV");
                return GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible;
            }

            RegistroLogZalraRa.Marca("Firewall", $"Regla TCP {puerto} creada (COM)");
            return GestorFirewallVpn.ResultadoReglaFirewall.Ok;
        }

        RegistroLogZalraRa.Aviso("Firewall", $"No se pudo crear regla TCP {puerto} vía COM");
        return GestorFirewallVpn.ResultadoReglaFirewall.Error;
    }

    /// <summary>
    /// -1 comes from EjecutarScriptFirewallElevado when no elevated process started or it timed
    /// out. Exit 0 without an enabled rule, like any other code, is Error.
    /// </summary>
    private static GestorFirewallVpn.ResultadoReglaFirewall InterpretarCodigoTcp(
        int codigo,
        string nombreInterno,
        string nombreVisible,
        int puerto)
    {
        if (codigo == 0 && AyudaFirewallCom.ReglaHabilitadaPorNombre(nombreInterno))
        {
            RegistrarTcpEnHistorial(nombreInterno, nombreVisible, puerto);
            RegistroLogZalraRa.Marca("Firewall", $"Regla TCP {puerto} creada vía UAC");
            return GestorFirewallVpn.DetectarFirewallTercerosPosible()
                ? GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible
                : GestorFirewallVpn.ResultadoReglaFirewall.Ok;
        }

        if (codigo == -1)
            return GestorFirewallVpn.ResultadoReglaFirewall.RequiereAdmin;

        RegistroLogZalraRa.Aviso("Firewall", $"Script regla TCP {puerto} terminó con código {codigo}");
        return GestorFirewallVpn.ResultadoReglaFirewall.Error;
    }

    /// <summary>
    /// If a rule with the internal name already exists, the script only sets its display name to
    /// the internal name and enables it; port and remote address are left as they are. A new rule
    /// uses the internal name as display name and the visible name as description. The interpolated
    /// names come from the port number or from constants.
    /// </summary>
    private static string ConstruirScriptReglaTcpRespaldo(string nombreInterno, string nombreVisible, int puerto)
    {
        const string subnet = MarcaApp.SubredHubPorDefecto;
        return $@"$ErrorActionPreference = 'Stop'
$name = '{nombreInterno}'
$existing = Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue
if ($existing) {{
  Set-NetFirewallRule -Name $name -NewDisplayName $name -Enabled True
  Write-Output 'OK'
  exit 0
}}
New-NetFirewallRule `
  -Name '{nombreInterno}' `
  -DisplayName '{nombreInterno}' `
  -Description '{nombreVisible}' `
  -Group 'ZalraRa' `
  -Direction Inbound `
  -Action Allow `
  -Protocol TCP `
  -LocalPort {puerto} `
  -RemoteAddress '{subnet}' `
  -Profile Any `
  -Enabled True | Out-Null
Write-Output 'OK'
exit 0
";
    }

    /// <summary>
    /// Returns -1 when IniciarProcesoElevado gives no process or when the script runs past 120,000
    /// ms (two minutes). On timeout Kill(true) ends the whole process tree, and a failure to kill
    /// is ignored.
    /// </summary>
    private static int EjecutarScriptFirewallElevado(string script, string motivo)
    {
        var processInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = GestorElevacionUac.ArgumentosScriptCodificado(script)
        };

        var proceso = GestorElevacionUac.IniciarProcesoElevado(processInfo, motivo);
        if (proceso == null)
            return -1;

        using (proceso)
        {
            if (!proceso.WaitForExit(120_000))
            {
                try { proceso.Kill(true); } catch { /* ignorar */ }
                return -1;
            }

            return proceso.ExitCode;
        }
    }
}
