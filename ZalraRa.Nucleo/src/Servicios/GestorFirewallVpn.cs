/*
 * Keeps inbound ping (ICMP echo) allowed on the hub tunnel and keeps the tunnel's network profile
 * set to Private, and reports both states for diagnostics. Rule creation first checks for the
 * enabled rule over COM. An elevated process then creates the rule directly over COM; otherwise a
 * PowerShell script runs behind a UAC prompt, and its exit code is mapped to a
 * ResultadoReglaFirewall. After a successful creation, the profile repair runs: it polls the
 * profile category through short PowerShell queries and sends the Private change again. The only
 * shared state is the time of the last "still not Private" warning, which throttles that log
 * entry.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// ICMP entrante del hub (ping) con regla de nombre fijo, y perfil de red Private del túnel RH_Hub.
/// </summary>
public static class GestorFirewallVpn
{
    /// <summary>
    /// The COM presence check looks the rule up by this name, and the PowerShell fallback uses it
    /// as both Name and DisplayName, so a rule created under any other name is never found.
    /// </summary>
    public const string NombreReglaIcmpHub = "ZalraRa.ICMP.Inbound.VPN";
    /// <summary>
    /// Only the COM path uses this display name; the script path sets DisplayName to
    /// NombreReglaIcmpHub, and it also renames an existing rule to that name.
    /// </summary>
    public const string DisplayNameReglaIcmpHub = "ZalraRa ICMP entrante VPN";

    /// <summary>
    /// Shown as the Accion of both diagnostics whenever DetectarFirewallTercerosPosible returns
    /// true.
    /// </summary>
    public const string AccionFirewallAntivirus =
        "Si usa antivirus con firewall propio (Kaspersky, ESET, Avast…), añada excepción ICMP para wireguard.exe, " +
        "interfaz RH_Hub o subred 10.50.1.0/24; o desactive control de firewall del AV.";

    /// <summary>
    /// AntivirusPosible means the Windows rule is in place but a detected non-Microsoft firewall
    /// may still drop the ping.
    /// </summary>
    public enum ResultadoReglaFirewall
    {
        Ok = 0,
        YaExistia = 1,
        RequiereAdmin = 2,
        Error = 3,
        AntivirusPosible = 4
    }

    /// <summary>
    /// After a failed profile repair the warning is logged at most once per this interval; a
    /// successful repair clears _ultimoAvisoPerfilPublicUtc, so the next failure logs at once.
    /// </summary>
    private static readonly TimeSpan ThrottleAvisoPerfilPublic = TimeSpan.FromMinutes(5);
    private static DateTime? _ultimoAvisoPerfilPublicUtc;

    /// <summary>Existe regla habilitada con nombre fijo ICMP hub VPN (COM).</summary>
    public static bool ReglaIcmpHubPresente()
    {
        // A rule with this name that exists but is disabled reports false, which sends callers
        // down the create path; the script path re-enables such a rule.
        return AyudaFirewallCom.ReglaHabilitadaPorNombre(NombreReglaIcmpHub);
    }

    /// <summary>Antivirus / firewall no Microsoft instalado (aviso si el LAN no responde).</summary>
    public static bool DetectarFirewallTercerosPosible()
    {
        // Any registry exception, such as denied access, is swallowed and reported as no
        // third-party firewall.
        try
        {
            // When the key is missing the result is false; each subkey is read as one product
            // record with ProductType and CompanyName values.
            using var monitoreo = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Security Center\Monitoring");
            if (monitoreo == null)
                return false;

            // Returns true for the first subkey whose ProductType contains "Firewall" and whose
            // CompanyName is non-blank and does not contain "Microsoft"; a firewall record with no
            // company name is skipped.
            foreach (var sub in monitoreo.GetSubKeyNames())
            {
                using var clave = monitoreo.OpenSubKey(sub);
                var producto = clave?.GetValue("ProductType")?.ToString() ?? "";
                if (!producto.Contains("Firewall", StringComparison.OrdinalIgnoreCase))
                    continue;
                var empresa = clave?.GetValue("CompanyName")?.ToString() ?? "";
                if (empresa.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrWhiteSpace(empresa))
                    return true;
            }
        }
        catch
        {
            /* sin dato */
        }

        return false;
    }

    /// <summary>Regla inbound ICMP echo al hub (sin parámetros externos en el comando).</summary>
    public static ResultadoReglaFirewall AsegurarReglaIcmpHubEntrante(bool permitirElevacionUac = false)
    {
        // An already enabled rule returns before the Private profile repair, which only runs after
        // a fresh creation.
        if (ReglaIcmpHubPresente())
        {
            RegistroLogZalraRa.Marca("Firewall", "Regla ICMP hub ya presente y habilitada");
            return ResultadoReglaFirewall.YaExistia;
        }

        // Proceso elevado (servicio SYSTEM): crea la regla por COM sin pedir UAC.
        if (GestorTunelElevado.ProcesoTieneTokenElevado())
            return CrearReglaIcmpHubCom();

        // GUI sin elevación: pedir UAC una sola vez y terminar.
        if (!permitirElevacionUac ||
            !GestorElevacionUac.PuedeSolicitarUac("regla firewall ICMP VPN", true))
        {
            // Reached when the caller did not allow UAC or GestorElevacionUac refuses to prompt;
            // nothing is changed.
            RegistroLogZalraRa.Aviso("Firewall", "Regla ICMP hub requiere admin o servicio SYSTEM");
            return ResultadoReglaFirewall.RequiereAdmin;
        }

        // The script goes in -EncodedCommand, so its quotes never pass through command-line
        // escaping and no temp file is left for another process to rewrite.
        var script = ConstruirScriptReglaIcmpHubRespaldo();
        // The runner returns -1 for a cancelled prompt or a timeout, and that maps to
        // RequiereAdmin; exit code 0 counts only if the COM check then sees the enabled rule.
        return InterpretarCodigoRegla(
            EjecutarScriptFirewallElevado(script, "regla firewall ICMP VPN"));
    }

    /// <summary>Marca RH_Hub como Private (firewall Microsoft NLA permite ping/SMB solo en Private/Domain).</summary>
    public static void IntentarMarcarInterfazHubComoPrivada(bool permitirElevacionUac = false)
    {
        // Returns nothing, so callers judge success by reading the category again, as
        // AsegurarPerfilHubPrivadoAsync does.
        var script = ConstruirScriptMarcarHubPrivada();
        EjecutarScriptPerfilRed(script, permitirElevacionUac);
    }

    /// <summary>
    /// Tras levantar el túnel hub: reintenta hasta que Windows cree el perfil y quede en Private.
    /// Proceso elevado repara sin UAC; GUI pide UAC si se permite.
    /// </summary>
    public static bool AsegurarPerfilHubPrivado(bool permitirElevacionUac = false)
    {
        // Blocks the calling thread for the async version's full polling, up to about 12
        // one-second waits plus the PowerShell calls; CrearReglaIcmpHubCom and
        // InterpretarCodigoRegla use this form.
        return AsegurarPerfilHubPrivadoAsync(permitirElevacionUac).GetAwaiter().GetResult();
    }

    public static async Task<bool> AsegurarPerfilHubPrivadoAsync(bool permitirElevacionUac = false)
    {
        // A stopped tunnel counts as success because there is no profile to fix.
        if (!GestorTunelWireGuard.TunelEnEjecucion(GestorHubWireGuard.NombreInterfaz))
            return true;

        // The value is the profile's NetworkCategory as text, the sentinel "SIN_PERFIL" when no
        // profile matched, or an empty string when PowerShell printed nothing.
        var categoria = ObtenerCategoriaPerfilHub();
        if (categoria.Equals("Private", StringComparison.OrdinalIgnoreCase))
            return true;

        // The category only picks the log text here: a known wrong category versus a profile that
        // Windows has not created yet.
        if (!string.IsNullOrWhiteSpace(categoria) &&
            !categoria.Equals("SIN_PERFIL", StringComparison.OrdinalIgnoreCase))
            RegistroLogZalraRa.Marca("PerfilRed", $"RH_Hub en {categoria}; corrigiendo a Private");
        else
            RegistroLogZalraRa.Marca("PerfilRed", "Esperando perfil NLA de RH_Hub para marcar Private");

        IntentarMarcarInterfazHubComoPrivada(permitirElevacionUac);

        // Example: the first attempt is sent, then the category is read after each one-second
        // wait; at intento 5, about 6 seconds in, a second attempt is sent with
        // permitirElevacionUac false, whatever the caller passed, but only if some profile already
        // exists.
        const int esperaMaxSegundos = 12;
        for (var intento = 0; intento < esperaMaxSegundos; intento++)
        {
            await Task.Delay(1000);
            categoria = ObtenerCategoriaPerfilHub();
            if (categoria.Equals("Private", StringComparison.OrdinalIgnoreCase))
            {
                RegistroLogZalraRa.Marca("PerfilRed", "RH_Hub reparado — perfil Private");
                // Cleared so that a later failure warns immediately instead of waiting for the
                // throttle.
                _ultimoAvisoPerfilPublicUtc = null;
                return true;
            }

            // A los ~6s, si hay perfil y no es Private, reintentar una vez más.
            if (intento == 5 && !categoria.Equals("SIN_PERFIL", StringComparison.OrdinalIgnoreCase))
                IntentarMarcarInterfazHubComoPrivada(false);
        }

        // Read only for the warning text; the method returns false whatever this value is.
        var final = ObtenerCategoriaPerfilHub();
        // Example: after a warning at minute 0, a failure at minute 3 logs nothing and a failure
        // at minute 5 logs again.
        if (_ultimoAvisoPerfilPublicUtc == null ||
            DateTime.UtcNow - _ultimoAvisoPerfilPublicUtc >= ThrottleAvisoPerfilPublic)
        {
            RegistroLogZalraRa.Aviso("PerfilRed",
                $"No se pudo dejar RH_Hub en Private (sigue {final}). " +
                "Requiere admin o ZalraRaServicio.");
            _ultimoAvisoPerfilPublicUtc = DateTime.UtcNow;
        }

        return false;
    }

    /// <summary>
    /// Looks the profile up by name and then by interface alias, and formats it as a list 200
    /// columns wide; blank output, for example after a timed-out query, falls back to the same
    /// no-profile text the script prints.
    /// </summary>
    public static string ObtenerTextoPerfilConexionHub()
    {
        const string alias = GestorHubWireGuard.NombreInterfaz;
        var script =
            $"$p = Get-NetConnectionProfile -Name '{alias}' -ErrorAction SilentlyContinue; " +
            $"if (-not $p) {{ $p = Get-NetConnectionProfile -InterfaceAlias '{alias}' -ErrorAction SilentlyContinue }}; " +
            "if (-not $p) { '(sin perfil RH_Hub — conecte la VPN primero)' } else { $p | Format-List Name, InterfaceAlias, NetworkCategory, IPv4Connectivity | Out-String -Width 200 }";
        var txt = EjecutarPowerShellLectura(script).Trim();
        return string.IsNullOrWhiteSpace(txt) ? "(sin perfil RH_Hub — conecte la VPN primero)" : txt;
    }

    /// <summary>
    /// Blank output or SIN_PERFIL is reported as the tunnel being off; any category other than
    /// Private, including a domain one, is only a warning.
    /// </summary>
    public static (EstadoDiagnostico Estado, string Detalle, string Accion) EvaluarEstadoPerfilConexionHub()
    {
        var categoria = ObtenerCategoriaPerfilHub();
        if (string.IsNullOrWhiteSpace(categoria) ||
            categoria.Equals("SIN_PERFIL", StringComparison.OrdinalIgnoreCase))
            return (EstadoDiagnostico.Aviso, "Sin perfil activo (túnel RH_Hub apagado)",
                "Conecte la VPN para verificar categoría Private");

        if (categoria.Equals("Private", StringComparison.OrdinalIgnoreCase))
            return (EstadoDiagnostico.Ok, "Red Private (perfil local)", "");

        return (EstadoDiagnostico.Aviso, $"Categoría actual: {categoria}",
            "Conecte VPN como admin; la app marca Private al conectar");
    }

    /// <summary>
    /// Present with no third-party firewall gives Ok, and present with one gives a warning with the
    /// antivirus advice; when the rule is absent, the action text is that advice if such a firewall
    /// is detected, otherwise the repair hint.
    /// </summary>
    public static (EstadoDiagnostico Estado, string Detalle, string Accion) EvaluarEstadoReglaIcmpHub()
    {
        if (ReglaIcmpHubPresente())
        {
            if (DetectarFirewallTercerosPosible())
                return (EstadoDiagnostico.Aviso, "Regla Windows presente; firewall de terceros detectado",
                    AccionFirewallAntivirus);

            return (EstadoDiagnostico.Ok, "Regla ICMP entrante VPN activa", "");
        }

        var detalle = DetectarFirewallTercerosPosible() ? AccionFirewallAntivirus
            : "Diagnóstico → Reparar (admin) o reinicie ZalraRaServicio";
        return (EstadoDiagnostico.Aviso, "Regla ICMP entrante VPN ausente o deshabilitada", detalle);
    }

    /// <summary>
    /// Used by elevated processes. Success needs both a true result from the helper and a new
    /// presence check; then the profile repair runs synchronously before the third-party check
    /// picks Ok or AntivirusPosible.
    /// </summary>
    private static ResultadoReglaFirewall CrearReglaIcmpHubCom()
    {
        var ok = AyudaFirewallCom.AsegurarReglaIcmpEntrante(
            NombreReglaIcmpHub,
            DisplayNameReglaIcmpHub,
            MarcaApp.SubredHubPorDefecto,
            null);

        if (ok && ReglaIcmpHubPresente())
        {
            AsegurarPerfilHubPrivado();

            if (DetectarFirewallTercerosPosible())
            {
                RegistroLogZalraRa.Marca("Firewall",
                    "Regla ICMP hub creada; posible firewall AV de terceros");
                return ResultadoReglaFirewall.AntivirusPosible;
            }

            RegistroLogZalraRa.Marca("Firewall", "Regla ICMP hub creada o habilitada (COM)");
            return ResultadoReglaFirewall.Ok;
        }

        RegistroLogZalraRa.Aviso("Firewall", "No se pudo crear regla ICMP hub vía COM");
        return ResultadoReglaFirewall.Error;
    }

    /// <summary>
    /// Exit code 0 alone is not accepted: the rule must also be visible through COM. -1 is the
    /// runner's marker for a cancelled prompt or a timeout, and any other code, including 0 with no
    /// rule found, is Error.
    /// </summary>
    private static ResultadoReglaFirewall InterpretarCodigoRegla(int codigo)
    {
        if (codigo == 0 && ReglaIcmpHubPresente())
        {
            AsegurarPerfilHubPrivado();
            RegistroLogZalraRa.Marca("Firewall", "Regla ICMP hub creada vía UAC");
            if (!DetectarFirewallTercerosPosible())
                return ResultadoReglaFirewall.Ok;

            return ResultadoReglaFirewall.AntivirusPosible;
        }

        if (codigo == -1)
            return ResultadoReglaFirewall.RequiereAdmin;

        RegistroLogZalraRa.Aviso("Firewall", $"Script regla ICMP hub terminó con código {codigo}");
        return ResultadoReglaFirewall.Error;
    }

    /// <summary>
    /// If a rule with the fixed name exists, it is enabled, renamed and the script exits 0;
    /// otherwise the script creates an inbound allow rule for ICMPv4 type 8 (echo request) from the
    /// hub subnet on all profiles. The interface alias is added only when the adapter exists at
    /// that moment, so a rule created before the tunnel is up is not tied to an interface. With
    /// ErrorActionPreference Stop, a failing cmdlet ends the script with a non-zero code, which is
    /// reported as Error.
    /// </summary>
    private static string ConstruirScriptReglaIcmpHubRespaldo()
    {
        const string alias = GestorHubWireGuard.NombreInterfaz;
        const string remoteAddr = MarcaApp.SubredHubPorDefecto;

        return "$ErrorActionPreference = 'Stop'\r\n" +
               "$name = '" + NombreReglaIcmpHub + "'\r\n" +
               "$existing = Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue\r\n" +
               "if ($existing) {\r\n" +
               "  Set-NetFirewallRule -Name $name -NewDisplayName $name -Enabled True\r\n" +
               "  Write-Output 'OK'\r\n" +
               "  exit 0\r\n" +
               "}\r\n" +
               "$params = @{\r\n" +
               "  Name = '" + NombreReglaIcmpHub + "'\r\n" +
               "  DisplayName = '" + NombreReglaIcmpHub + "'\r\n" +
               "  Description = 'ZalraRa ICMP entrante VPN'\r\n" +
               "  Group = 'ZalraRa'\r\n" +
               "  Direction = 'Inbound'\r\n" +
               "  Action = 'Allow'\r\n" +
               "  Protocol = 'ICMPv4'\r\n" +
               "  IcmpType = 8\r\n" +
               "  RemoteAddress = '" + remoteAddr + "'\r\n" +
               "  Profile = 'Any'\r\n" +
               "  Enabled = 'True'\r\n" +
               "}\r\n" +
               "if (Get-NetAdapter -Name '" + alias + "' -ErrorAction SilentlyContinue) {\r\n" +
               "  $params['InterfaceAlias'] = '" + alias + "'\r\n" +
               "}\r\n" +
               "New-NetFirewallRule @params | Out-Null\r\n" +
               "Write-Output 'OK'\r\n" +
               "exit 0\r\n";
    }

    /// <summary>
    /// Up to 25 one-second rounds: wait for the adapter, then look up its profile by alias, then by
    /// interface index, then by name. Once a profile is found, it is set to Private through all
    /// three selectors and the script exits 0; an already Private profile exits with no change.
    /// With SilentlyContinue, failing Set calls do not stop the script, and if no profile ever
    /// appears the loop simply ends.
    /// </summary>
    private static string ConstruirScriptMarcarHubPrivada()
    {
        const string alias = GestorHubWireGuard.NombreInterfaz;
        // Reintentar ~25s (Windows crea el perfil tras levantar el adaptador).
        return "$ErrorActionPreference = 'SilentlyContinue'; " +
               "$alias = '" + alias + "'; " +
               "foreach ($n in 1..25) { " +
               "  $na = Get-NetAdapter -Name $alias; " +
               "  if (-not $na) { Start-Sleep -Seconds 1; continue }; " +
               "  $p = Get-NetConnectionProfile -InterfaceAlias $alias; " +
               "  if (-not $p) { $p = Get-NetConnectionProfile -InterfaceIndex $na.InterfaceIndex }; " +
               "  if (-not $p) { $p = Get-NetConnectionProfile -Name '" + alias + "' }; " +
               "  if ($p) { " +
               "    if ($p.NetworkCategory -ne 'Private') { " +
               "      Set-NetConnectionProfile -InterfaceIndex $p.InterfaceIndex -NetworkCategory Private; " +
               "      Set-NetConnectionProfile -InterfaceAlias '" + alias + "' -NetworkCategory Private; " +
               "      Set-NetConnectionProfile -Name '" + alias + "' -NetworkCategory Private " +
               "    }; exit 0 " +
               "  }; " +
               "  Start-Sleep -Seconds 1 }";
    }

    /// <summary>
    /// Double quotes are escaped with PowerShell backticks so the script survives inside the quoted
    /// -Command. An elevated process runs it hidden with a 35-second limit, above the script's
    /// roughly 25-second loop; otherwise it goes to the UAC batch runner, and when prompting is
    /// refused nothing runs.
    /// </summary>
    private static void EjecutarScriptPerfilRed(string script, bool permitirElevacionUac)
    {
        var args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" +
                   script.Replace("\"", "`\"") + "\"";
        if (GestorTunelElevado.ProcesoTieneTokenElevado())
        {
            AyudaProcesoSilencioso.Ejecutar(
                "powershell.exe",
                args,
                TimeSpan.FromSeconds(35));
            return;
        }

        if (GestorElevacionUac.PuedeSolicitarUac("perfil red RH_Hub", permitirElevacionUac))
        {
            GestorElevacionUac.EjecutarLoteElevado(
                "perfil red RH_Hub",
                permitirElevacionUac,
                new[] { $"powershell.exe {args}" });
        }
    }

    /// <summary>
    /// Waits up to two minutes. On timeout it kills the whole process tree and returns -1, the same
    /// value as a cancelled prompt, so both end as RequiereAdmin; a failure during Kill is ignored.
    /// </summary>
    private static int EjecutarScriptFirewallElevado(string script, string motivo)
    {
        var ps = GestorElevacionUac.IniciarProcesoElevado(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = GestorElevacionUac.ArgumentosScriptCodificado(script)
        }, motivo, accionExplicitaUsuario: true);
        if (ps == null)
            return -1; // UAC cancelado o no disponible
        using (ps)
        {
            if (!ps.WaitForExit(120_000))
            {
                try
                {
                    ps.Kill(true);
                }
                catch
                {
                    /* ignorar */
                }

                return -1; // timeout
            }

            return ps.ExitCode;
        }
    }

    /// <summary>
    /// Runs without elevation with a 10-second limit; null stdout becomes an empty string, which
    /// callers read as no profile.
    /// </summary>
    private static string EjecutarPowerShellLectura(string script)
    {
        var args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" +
                   script.Replace("\"", "`\"") + "\"";
        var resultado = AyudaProcesoSilencioso.Ejecutar(
            "powershell.exe",
            args,
            TimeSpan.FromSeconds(10));
        return resultado.StdOut ?? string.Empty;
    }

    /// <summary>
    /// Looks the profile up by name first and then by interface alias, and prints SIN_PERFIL when
    /// neither finds one; Trim removes the trailing newline so callers can compare with Equals.
    /// </summary>
    private static string ObtenerCategoriaPerfilHub()
    {
        const string alias = GestorHubWireGuard.NombreInterfaz;
        var script =
            $"$p = Get-NetConnectionProfile -Name '{alias}' -ErrorAction SilentlyContinue; " +
            $"if (-not $p) {{ $p = Get-NetConnectionProfile -InterfaceAlias '{alias}' -ErrorAction SilentlyContinue }}; " +
            "if (-not $p) { 'SIN_PERFIL' } else { $p.NetworkCategory.ToString() }";
        var salida = EjecutarPowerShellLectura(script);
        return salida.Trim();
    }
}
