/*
 * Manages the WireGuard for Windows prerequisite and its Wintun driver: it reports status, records
 * setup progress in a marker file, starts or hides the WireGuard GUI, and can obtain,
 * signature-check and run an installer. State is shared through files under
 * CommonApplicationData\ZalraRa and through a few static fields that last only for the process.
 * The files are the setup marker holding "ok", "reboot" or "manual", a GUI-configured marker, and
 * two lock files created with CreateNew. Several entry points first call
 * ConfirmarReinicioWireGuardSiAplica, so the marker reflects the current system before they
 * decide. Installation resolves a source in a fixed order (local MSI, downloaded MSI, local EXE,
 * downloaded EXE), runs it, then places wintun.dll beside wireguard.exe if no Wintun is present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Instalación y verificación de WireGuard for Windows y Wintun.
/// </summary>
public static class GestorInstalacionWireGuard
{
    /// <summary>
    /// The installer file names serve both for local copies under a prerequisitos folder and as the
    /// last path segment of the download URLs.
    /// </summary>
    private const string NombreInstalador = "wireguard-installer.exe";
    private const string NombreMsiWireGuard = "wireguard-amd64-1.1.msi";
    /// <summary>
    /// Read by DebeOmitirReintento: after RegistrarFallo stamps a failure at 10:00 UTC, retries are
    /// reported as skippable until 10:30 UTC.
    /// </summary>
    private static readonly TimeSpan CooldownTrasFallo = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Lock file for EjecutarInstalacionForzadaAsync. Because it is opened with FileMode.CreateNew,
    /// its mere existence makes a second installation attempt return Fallido immediately.
    /// </summary>
    private const string NombreBloqueo = "wireguard-install.lock";
    /// <summary>
    /// Setup marker file. Its trimmed text is compared with "ok", "reboot" or "manual", and a
    /// missing or unreadable file reads as an empty string.
    /// </summary>
    private const string NombreMarcaSetup = "wireguard-setup.txt";
    /// <summary>Evita dos abridores de WireGuard GUI a la vez.</summary>
    private const string NombreBloqueoGuiLaunch = "wireguard-gui.launch.lock";
    /// <summary>ProductCode del WireGuard MSI 1.1 oficial (para desinstalar limpio si MSI 1603).</summary>
    private const string ProductCodeWireGuard = "{99A54A94-4BE0-4374-B3A6-F504E826DDF8}";
    /// <summary>
    /// Name the DLL gets beside wireguard.exe. RutaRelativaWintunDll gives the amd64 subfolder
    /// layout, used both on disk and, with slashes, in download URLs.
    /// </summary>
    private const string NombreWintunDll = "wintun.dll";
    private const string RutaRelativaWintunDll = @"wintun\amd64\wintun.dll";
    /// <summary>
    /// Base for the first two download candidates of each kind. TrimEnd plus a single '/' keeps the
    /// joined URL correct whether or not the constant ends in a slash.
    /// </summary>
    private const string UrlBaseSolleno = "https://actualizaciones.example/ZalraRa/";
    private const string UrlOficialWireGuard = "https://download.wireguard.com/windows-client/wireguard-installer.exe";
    private const string UrlMsiWireGuard = "https://download.wireguard.com/windows-client/wireguard-amd64-1.1.msi";
    private const string UrlZipWintunOficial = "https://www.wintun.net/builds/wintun-0.14.1.zip";
    /// <summary>
    /// Written by MarcarGuiConfiguradaEnDisco. Only its existence is checked, and it stops
    /// ConfigurarGuiWireGuardSiInstalado from running the script again across process restarts.
    /// </summary>
    private const string NombreMarcaGuiConfigurada = "wireguard-gui.configured";
    /// <summary>
    /// Minimum byte sizes are checked before any header or signature work, so truncated or tiny
    /// files are rejected early. For example, a 1,999,999-byte MSI fails EsMsiValido without being
    /// opened.
    /// </summary>
    private const int TamanoMinimoExe = 50_000;
    private const int TamanoMinimoMsi = 2_000_000;
    private const int TamanoMinimoDll = 100_000;

    /// <summary>
    /// These fields live in memory only and reset when the process restarts. The marker files under
    /// CommonApplicationData\ZalraRa persist.
    /// </summary>
    private static DateTime? _ultimoFalloUtc;
    /// <summary>
    /// Set just before the GUI configuration script runs, whether or not the script succeeds. It
    /// enforces the six-hour gap of IntervaloMinimoConfigGui between script runs.
    /// </summary>
    private static DateTime? _ultimaConfigGuiUtc;
    /// <summary>
    /// Once true, ConfigurarGuiWireGuardSiInstalado returns early for the rest of the process.
    /// </summary>
    private static bool _guiConfiguradaEnSesion;
    private static readonly TimeSpan IntervaloMinimoConfigGui = TimeSpan.FromHours(6);
    /// <summary>
    /// Upper bound for EsperarGuiTrasLockAjeno. At its 250 ms poll interval this allows about 60
    /// checks.
    /// </summary>
    private static readonly TimeSpan TiempoMaxEsperaLaunchLock = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One shared HttpClient serves every download in this class, and the five-minute timeout is
    /// its client-wide limit per request.
    /// </summary>
    private static readonly HttpClient ClienteHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Sitio oficial de WireGuard para la instalación manual.
    /// </summary>
    public const string UrlWireGuardInstalacionManual = "https://www.wireguard.com/install/";

    /// <summary>Página de descargas.</summary>
    public const string UrlPaginaDescargas = "https://actualizaciones.example/ZalraRa/";

    public static bool InstaladorYaIntentoWireGuard()
    {
        // True when the marker file exists at all, even if it is empty or holds an unknown value.
        return File.Exists(RutaMarcaSetupWireGuard());
    }

    public static bool WireGuardPendienteInstalacionManual()
    {
        // Compares the trimmed marker text case-insensitively, so "Manual" also matches.
        return LeerMarcaSetupWireGuard().Equals("manual", StringComparison.OrdinalIgnoreCase);
    }

    public static void AbrirPaginaInstalacionWireGuardManual()
    {
        try
        {
            // The marker is written only if the shell launch did not throw, so a failed browser
            // launch leaves the previous marker state.
            AyudaProcesoSilencioso.AbrirEnShell(UrlWireGuardInstalacionManual);
            MarcarInstalacionWireGuardManual();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("WireGuard", "No se pudo abrir navegador: " + ex.Message);
        }
    }

    public static void MarcarInstalacionWireGuardManual()
    {
        try
        {
            // Overwrites any earlier "ok" or "reboot". Write errors are swallowed, leaving the old
            // marker in place.
            File.WriteAllText(RutaMarcaSetupWireGuard(), "manual");
        }
        catch
        {
            /* Ignorar */
        }
    }

    public static bool InstaladorWireGuardExitoso()
    {
        var marca = LeerMarcaSetupWireGuard();
        // A "reboot" marker counts as a successful installer run just like "ok"; an empty or
        // "manual" marker does not.
        return marca.Equals("ok", StringComparison.OrdinalIgnoreCase)
               || marca.Equals("reboot", StringComparison.OrdinalIgnoreCase);
    }

    public static bool InstaladorWireGuardRequiereReinicio()
    {
        // Reconciles the marker with the system first, so the answer can change as a side effect:
        // a "reboot" marker becomes "ok" once WireGuard is operational.
        ConfirmarReinicioWireGuardSiAplica();
        return LeerMarcaSetupWireGuard().Equals("reboot", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Verifica marca tras reinicio: si el sistema ya tiene Wintun, sustituye marca reboot/manual por ok.
    /// </summary>
    public static void ConfirmarReinicioWireGuardSiAplica()
    {
        // Step one demotes "ok" to "reboot" when neither a kernel Wintun nor a wintun.dll beside
        // wireguard.exe is present, so an "ok" marker does not stand while both forms of Wintun
        // are missing.
        if (LeerMarcaSetupWireGuard().Equals("ok", StringComparison.OrdinalIgnoreCase)
            && !GestorTunelWireGuard.WintunKernelInstalado()
            && !GestorTunelWireGuard.WintunDllJuntoAWireGuard())
        {
            try
            {
                File.WriteAllText(RutaMarcaSetupWireGuard(), "reboot");
            }
            catch
            {
                /* Ignorar */
            }
        }

        // Step two only acts on "reboot" or "manual". Any other value, including the empty string
        // for a missing file, ends here.
        if (!LeerMarcaSetupWireGuard().Equals("reboot", StringComparison.OrdinalIgnoreCase)
            && !WireGuardPendienteInstalacionManual())
            return;

        // Example: with a "reboot" marker after a restart and WireGuard operational, the marker
        // becomes "ok". If WireGuard is not yet operational, the marker stays "reboot".
        if (WireGuardListoParaTuneles())
        {
            MarcarSetupWireGuardComoOk();
            RegistroLogZalraRa.Info("WireGuard", "Marca reboot/manual limpiada: sistema listo para túneles");
        }
    }

    private static void MarcarSetupWireGuardComoOk()
    {
        try
        {
            // Write failures are ignored, so callers still return their result even if the marker
            // keeps its old value.
            File.WriteAllText(RutaMarcaSetupWireGuard(), "ok");
        }
        catch
        {
            /* Ignorar */
        }
    }

    private static bool ReinicioOcurrioDespuesDeMarcaSetup()
    {
        var rutaMarca = RutaMarcaSetupWireGuard();
        if (!File.Exists(rutaMarca))
            return false;

        try
        {
            // Compares the marker's last write time with a boot time estimated from uptime.
            var escritoUtc = File.GetLastWriteTimeUtc(rutaMarca);
            // net48 has no TickCount64; TickCount read as uint covers 49.7 days of uptime.
            var arranqueUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds((uint)Environment.TickCount);
            // The boot time is now minus uptime, and a boot up to 60 seconds before the write
            // still counts as after it. Example: marker written at 10:00:00 and boot at 09:59:30
            // gives 09:59:30 >= 09:59:00, so true; a boot at 09:58:00 gives false.
            return arranqueUtc >= escritoUtc.AddSeconds(-60);
        }
        catch
        {
            // Any I/O or time error is reported as no reboot.
            return false;
        }
    }

    private static bool WireGuardListoParaTuneles()
        => GestorTunelWireGuard.WireGuardOperativoParaTuneles();

    /// <summary>Diagnóstico WireGuard para la pantalla Sistema.</summary>
    public static EstadoWireGuardSistema ObtenerEstadoWireGuard()
    {
        // Reconciles the marker first so the reboot flag read below reflects the current system.
        ConfirmarReinicioWireGuardSiAplica();
        var instalado = GestorTunelWireGuard.WireGuardDisponible();
        var wintunKernel = GestorTunelWireGuard.WintunKernelInstalado();
        var wintunEmbebido = GestorTunelWireGuard.WintunDllJuntoAWireGuard();
        // Three Wintun states are derived: kernel present, DLL beside WireGuard, and DLL without
        // kernel. Either form counts as deployed.
        var wintunEmbebidoSinKernel = wintunEmbebido && !wintunKernel;
        var wintunDesplegada = wintunKernel || wintunEmbebido;
        var managerCorriendo = false;
        // Service state is queried only when WireGuard is installed. Otherwise it stays not
        // running, with the text "no instalado".
        string estadoManager = "no instalado";

        if (instalado)
        {
            var sc = GestorTunelWireGuard.ConsultarWireGuardManager();
            managerCorriendo = sc.Corriendo;
            estadoManager = sc.EstadoTexto;
        }

        // Here readiness needs installation, some form of Wintun and a running manager.
        // ListoParaTuneles in the returned state also requires no pending reboot.
        var listo = instalado && wintunDesplegada && managerCorriendo;
        var reinicio = InstaladorWireGuardRequiereReinicio();
        var version = ObtenerVersionWireGuardRegistro();

        string texto;
        string detalle;
        // Branches are checked in order and the first match wins. For example, an installed
        // WireGuard with an embedded DLL, no kernel Wintun, no manual marker and a stopped manager
        // shows the manager text even if a reboot is pending.
        if (listo)
        {
            texto = wintunEmbebidoSinKernel
                ? "WireGuard con Wintun embebido — listo para túneles"
                : "WireGuard y Wintun listos para VPN";
            detalle = wintunEmbebidoSinKernel
                ? "El adaptador de red aparecerá al conectar una red; es normal que no esté en Conexiones de red antes."
                : "El controlador de red virtual está activo. Puede conectar redes ZalraRa.";
        }
        else if (!instalado || WireGuardPendienteInstalacionManual())
        {
            texto = "WireGuard no instalado";
            detalle =
                "Descargue e instale WireGuard for Windows desde wireguard.com/install como administrador. " +
                "Reinicie si Windows lo pide y pulse «Comprobar WireGuard» en Sistema.";
        }
        else if (wintunEmbebidoSinKernel && !managerCorriendo)
        {
            texto = "WireGuardManager: " + estadoManager;
            detalle = "Wintun embebido listo; arranque WireGuardManager o conecte una red.";
        }
        else if (!wintunDesplegada)
        {
            texto = "Falta controlador Wintun";
            detalle =
                "Reinstale WireGuard desde wireguard.com/install como administrador y reinicie si Windows lo pide.";
        }
        else if (reinicio)
        {
            texto = "Reinicio de Windows pendiente";
            detalle =
                "Tras instalar WireGuard, reinicie el equipo antes de conectar la red.";
        }
        else if (!managerCorriendo)
        {
            texto = "WireGuardManager: " + estadoManager;
            detalle =
                "Arranque el servicio WireGuardManager o reinstale WireGuard desde wireguard.com/install.";
        }
        else
        {
            texto = "WireGuard incompleto";
            detalle = "Compruebe WireGuard en Sistema o reinstálelo desde wireguard.com/install.";
        }

        // WintunPresente reports only the kernel form, and WintunEmbebido only the
        // DLL-without-kernel case. WintunDllDesplegada reports the DLL beside WireGuard regardless
        // of the kernel.
        return new EstadoWireGuardSistema
        {
            WireGuardInstalado = instalado,
            WintunPresente = wintunKernel,
            WintunEmbebido = wintunEmbebidoSinKernel,
            WintunDllDesplegada = wintunEmbebido,
            ManagerCorriendo = managerCorriendo,
            ListoParaTuneles = listo && !reinicio,
            ReinicioPendiente = reinicio,
            Version = version,
            TextoEstado = texto,
            TextoDetalle = detalle
        };
    }

    /// <summary>
    /// Prepara la reinstalación de WireGuard y abre la página oficial de instalación manual.
    /// </summary>
    public static Task<ResultadoInstalacionWireGuard> ReinstalarWireGuardAsync(
        bool permitirUac,
        CancellationToken ct = default)
    {
        // The method runs synchronously and wraps its result in a completed task. The logging
        // operation scope is disposed when it returns.
        using var operacion = RegistroLogZalraRa.IniciarOperacion("WireGuard", "InstalacionManual",
            $"permitirUac={permitirUac}");
        ConfirmarReinicioWireGuardSiAplica();

        // An operational system with no pending reboot short-circuits to YaInstalado and refreshes
        // the marker to "ok".
        if (GestorTunelWireGuard.WireGuardOperativoParaTuneles()
            && !InstaladorWireGuardRequiereReinicio())
        {
            MarcarSetupWireGuardComoOk();
            return Task.FromResult(ResultadoInstalacionWireGuard.YaInstalado);
        }

        if (permitirUac)
        {
            // The existing installation is prepared for reinstall only when elevation is allowed.
            // Without it, the method goes straight to opening the page.
            GestorTunelWireGuard.PrepararReinstalacionWireGuard(permitirUac: true);
        }

        // Opens the install page and marks the setup as manual. The readiness check that follows
        // runs immediately, without waiting for the user to install anything.
        AbrirPaginaInstalacionWireGuardManual();

        if (GestorTunelWireGuard.WireGuardOperativoParaTuneles())
        {
            MarcarSetupWireGuardComoOk();
            return Task.FromResult(ResultadoInstalacionWireGuard.Instalado);
        }

        return Task.FromResult(ResultadoInstalacionWireGuard.Fallido);
    }

    /// <summary>
    /// WireGuard for Windows es prerrequisito manual; si ya está instalado se arranca y verifica el servicio.
    /// </summary>
    public static Task<ResultadoInstalacionWireGuard> AsegurarInstaladoAsync(
        bool permitirUac,
        CancellationToken ct = default)
    {
        // This method is also synchronous: the retry loop below blocks the calling thread with
        // Thread.Sleep for up to about four seconds.
        using var operacion = RegistroLogZalraRa.IniciarOperacion("WireGuard", "AsegurarInstalado",
            $"permitirUac={permitirUac}");
        ConfirmarReinicioWireGuardSiAplica();

        if (GestorTunelWireGuard.WireGuardOperativoParaTuneles()
            && !InstaladorWireGuardRequiereReinicio())
        {
            MarcarSetupWireGuardComoOk();
            return Task.FromResult(ResultadoInstalacionWireGuard.YaInstalado);
        }

        // Reached only when WireGuard is not ready. A "reboot" marker at this point returns
        // ReinicioRequerido without touching the service.
        if (InstaladorWireGuardRequiereReinicio())
        {
            return Task.FromResult(ResultadoInstalacionWireGuard.ReinicioRequerido);
        }

        // Nothing is installed here: a missing WireGuard only logs advice and fails.
        if (!GestorTunelWireGuard.WireGuardDisponible())
        {
            RegistroLogZalraRa.Aviso("WireGuard", "Instale WireGuard manualmente desde wireguard.com/install");
            return Task.FromResult(ResultadoInstalacionWireGuard.Fallido);
        }

        // After asking for the service, it polls readiness 8 times at 500 ms intervals, roughly 4
        // seconds, and returns on the first success.
        GestorTunelWireGuard.AsegurarServicioWireGuard();
        for (var i = 0; i < 8; i++)
        {
            if (GestorTunelWireGuard.WireGuardOperativoParaTuneles())
            {
                MarcarSetupWireGuardComoOk();
                return Task.FromResult(ResultadoInstalacionWireGuard.YaInstalado);
            }

            Thread.Sleep(500);
        }

        // The failure log picks the most specific cause: a missing Wintun first, then a stopped
        // manager, then a generic message.
        if (!GestorTunelWireGuard.WintunDisponible())
        {
            RegistroLogZalraRa.Aviso("WireGuard",
                "WireGuard presente pero Wintun no listo; reinstale desde wireguard.com/install");
        }
        else if (!GestorTunelWireGuard.ConsultarWireGuardManager().Corriendo)
        {
            RegistroLogZalraRa.Aviso("WireGuard",
                "WireGuardManager no arrancó; abra WireGuard como administrador o reinicie Windows");
        }
        else
        {
            RegistroLogZalraRa.Aviso("WireGuard",
                "WireGuard no operativo para túneles; reinstale desde wireguard.com/install");
        }

        return Task.FromResult(ResultadoInstalacionWireGuard.Fallido);
    }

    /// <summary>Tras setup: evalúa instalación manual (gestor corriendo = listo).</summary>
    public static void FinalizarTrasSetup()
    {
        // With WireGuard present, it starts the service, applies the GUI settings and reconciles
        // the marker, in that order.
        if (GestorTunelWireGuard.WireGuardDisponible())
        {
            GestorTunelWireGuard.AsegurarServicioWireGuard();
            ConfigurarGuiWireGuardSiInstalado();
            ConfirmarReinicioWireGuardSiAplica();
            RegistroLogZalraRa.Info("WireGuard", "Manager verificado tras setup");
            return;
        }

        // Without WireGuard, a "manual" marker is expected and logged only as info. An earlier
        // attempt whose marker is neither "ok" nor "reboot" is logged as a warning.
        if (WireGuardPendienteInstalacionManual())
        {
            RegistroLogZalraRa.Info("WireGuard", "Setup completado; WireGuard pendiente de instalación manual");
            return;
        }

        if (InstaladorYaIntentoWireGuard() && !InstaladorWireGuardExitoso())
            RegistroLogZalraRa.Aviso("WireGuard", "WireGuard no detectado tras setup");
    }

    internal static string ObtenerVersionWireGuardRegistro()
    {
        // Clave de desinstalación oficial (wireguard.com/install/)
        string[] rutas =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WireGuard",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\WireGuard"
        };
        // Tries the plain Uninstall key first, then the WOW6432Node one, and returns the first
        // non-blank DisplayVersion, trimmed. An error on one key moves on to the next path.
        foreach (var ruta in rutas)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(ruta);
                var version = key?.GetValue("DisplayVersion") as string;
                if (!string.IsNullOrWhiteSpace(version))
                    return version.Trim();
            }
            catch
            {
                /* Ignorar */
            }
        }

        // Empty when neither key holds a usable version.
        return string.Empty;
    }

    private static string LeerMarcaSetupWireGuard()
    {
        var ruta = RutaMarcaSetupWireGuard();
        if (!File.Exists(ruta))
            return string.Empty;

        try
        {
            // Trimming lets "ok" followed by a newline or spaces still match the comparisons
            // elsewhere.
            return File.ReadAllText(ruta).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string RutaMarcaSetupWireGuard()
        => Path.Combine(CarpetaDatosZalraRa(), NombreMarcaSetup);

    /// <summary>
    /// Propiedades del acceso directo GUI: Ejecutar como administrador y **sin** Run en HKCU.
    /// Así nunca queda una ventana WireGuard visible en el arranque de Windows.
    /// </summary>
    public static bool WireGuardGuiYaConfigurada()
    {
        // Both checks below read HKCU only, so the answer applies to the current user.
        var wg = GestorTunelWireGuard.ObtenerRutaWireGuard();
        if (string.IsNullOrWhiteSpace(wg) || !File.Exists(wg))
            return false;

        // The compatibility layer value is keyed by the full executable path, so the path is
        // normalized before the lookup. A value lacking RUNASADMIN means not configured.
        var exe = Path.GetFullPath(wg);
        try
        {
            using var layers = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
            if (layers?.GetValue(exe) is not string layerVal
                || !layerVal.Contains("RUNASADMIN", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            // Any non-blank WireGuard entry under Run makes the GUI count as not configured.
            if (run?.GetValue("WireGuard") is string runVal
                && !string.IsNullOrWhiteSpace(runVal))
            {
                return false;
            }
        }
        catch
        {
            // A registry error in either check answers false, which leads
            // ConfigurarGuiWireGuardSiInstalado to consider running the script again.
            return false;
        }

        return true;
    }

    /// <summary>Cuenta procesos wireguard.exe (GUI + servicio suelen ser exactamente 2).</summary>
    public static int ContarProcesosWireGuard()
    {
        try
        {
            // Counts every process named wireguard in any session, GUI and service alike. An
            // enumeration error reads as zero.
            return Process.GetProcessesByName("wireguard").Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Deja solo GUI + servicio si hay procesos wireguard.exe de más.
    /// </summary>
    /// <param name="procesosRestantes">Procesos wireguard.exe tras consolidar (si se consolidó).</param>
    public static bool ConsolidarProcesosWireGuardDuplicados(bool permitirUac, out int procesosRestantes)
    {
        var n = ContarProcesosWireGuard();
        procesosRestantes = n;
        // Two or fewer processes are left alone. The method then reports no consolidation, and the
        // out value holds the unchanged count.
        if (n <= 2)
            return false;

        // Kills every wireguard process, not only the surplus, then waits 800 ms before recounting
        // what is left.
        MatarProcesosWireGuardConFallback(permitirUac);
        Thread.Sleep(800);
        procesosRestantes = ContarProcesosWireGuard();
        RegistroLogZalraRa.Info("WireGuard", $"Consolidación procesos: {n} → {procesosRestantes}");

        // The GUI may have been among the killed processes, so it is relaunched, without running
        // the configuration script, when WireGuard is still installed.
        if (!WireGuardGuiEnEjecucion() && GestorTunelWireGuard.WireGuardDisponible())
            IntentarDespertarGuiSinConfigurar(permitirUac, accionExplicitaUsuario: false);

        return true;
    }

    public static int ConsolidarProcesosWireGuardDuplicados(bool permitirUac)
    {
        // Convenience form that returns only the remaining count. With two or fewer processes this
        // is the unchanged original count.
        ConsolidarProcesosWireGuardDuplicados(permitirUac, out var procesosRestantes);
        return procesosRestantes;
    }

    internal static void MatarProcesosWireGuardConFallback(bool permitirUac)
    {
        // First tries an unelevated Kill with up to a 3-second wait per process. A process that
        // cannot be killed is skipped here.
        foreach (var p in Process.GetProcessesByName("wireguard"))
        {
            try
            {
                p.Kill();
                p.WaitForExit(3000);
            }
            catch
            {
                /* Ignorar */
            }
        }

        // Elevation is requested only when unelevated killing left some process and UAC is
        // allowed.
        if (ContarProcesosWireGuard() == 0)
            return;

        if (!permitirUac)
            return;

        GestorElevacionUac.EjecutarLoteElevado(
            "limpiar WireGuard",
            new[] { "taskkill /F /IM wireguard.exe" });
    }

    /// <summary>
    /// Aplica propiedades al acceso directo ya existente (instaladores viejos sin configurar).
    /// </summary>
    public static void ConfigurarGuiWireGuardSiInstalado()
    {
        // Guards run in this order: installation, existing configuration in the registry or on
        // disk, this session's flag, then the six-hour throttle.
        if (!GestorTunelWireGuard.WireGuardDisponible())
            return;

        if (WireGuardGuiYaConfigurada() || GuiConfiguradaEnDisco())
        {
            _guiConfiguradaEnSesion = true;
            return;
        }

        if (_guiConfiguradaEnSesion)
            return;

        // Example: a run at 08:00 UTC blocks further runs until 14:00 UTC, even if that run
        // failed.
        if (_ultimaConfigGuiUtc is { } ultimaConfigUtc
            && DateTime.UtcNow - ultimaConfigUtc < IntervaloMinimoConfigGui)
            return;

        // The script is looked for in the application's prerequisitos folder. Without it nothing
        // is attempted and the throttle timestamp is not set.
        var script = Path.Combine(AppContext.BaseDirectory, "prerequisitos", "configurar-wireguard-gui.ps1");
        if (!File.Exists(script))
            return;

        // Stamped before running, so a failing or slow script is not retried on the next call
        // within the interval.
        _ultimaConfigGuiUtc = DateTime.UtcNow;
        try
        {
            // Runs the script hidden and non-interactive, with a 20-second limit.
            var resultado = AyudaProcesoSilencioso.Ejecutar(
                "powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\" -Silencioso",
                TimeSpan.FromSeconds(20));
            // Success is accepted from the exit result or from re-reading the registry, and only
            // then is the disk marker written.
            if (resultado.Exito || WireGuardGuiYaConfigurada())
            {
                _guiConfiguradaEnSesion = true;
                MarcarGuiConfiguradaEnDisco();
            }

            RegistroLogZalraRa.Info("WireGuard", "Propiedades GUI (RUNASADMIN, sin Run) aplicadas o ya configuradas");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("WireGuard", "No se pudo configurar GUI: " + ex.Message);
        }
    }

    /// <summary>
    /// Indica si la GUI de WireGuard está en ejecución: un wireguard.exe fuera de la sesión 0, donde
    /// corre el servicio gestor (también wireguard.exe).
    /// </summary>
    public static bool WireGuardGuiEnEjecucion()
    {
        try
        {
            return Process.GetProcessesByName("wireguard").Any(p => p.SessionId != 0);
        }
        catch
        {
            // An enumeration failure answers false, which callers treat as the GUI not running.
            return false;
        }
    }

    /// <summary>
    /// This method and DespertarGuiWireGuardComoAdmin pass identical options: a visible launch with
    /// no configuration script run.
    /// </summary>
    public static bool IntentarDespertarGuiSinConfigurar(bool permitirUac, bool accionExplicitaUsuario = false)
        => DespertarGuiInterno(permitirUac, accionExplicitaUsuario, soloBandeja: false, configurarGui: false);

    public static bool DespertarGuiWireGuardComoAdmin(bool permitirUac, bool accionExplicitaUsuario = false)
        => DespertarGuiInterno(permitirUac, accionExplicitaUsuario, soloBandeja: false, configurarGui: false);

    /// <summary>
    /// Abre la GUI de WireGuard y oculta su ventana (queda en bandeja).
    /// </summary>
    public static bool DespertarGuiEnBandeja(bool permitirUac)
        => DespertarGuiInterno(permitirUac, accionExplicitaUsuario: false, soloBandeja: true, configurarGui: true);

    private static bool DespertarGuiInterno(
        bool permitirUac,
        bool accionExplicitaUsuario,
        bool soloBandeja,
        bool configurarGui)
    {
        // Steps in order: require installation, optionally configure, start the service, then
        // reuse a running GUI before launching anything.
        if (!GestorTunelWireGuard.WireGuardDisponible())
            return false;
        if (configurarGui)
            ConfigurarGuiWireGuardSiInstalado();

        GestorTunelWireGuard.AsegurarServicioWireGuard();
        // An already running GUI counts as success. In tray mode its window is hidden with a 500
        // ms budget.
        if (WireGuardGuiEnEjecucion())
        {
            if (soloBandeja)
                AyudaVentanaNativa.OcultarVentanaPorNombreProceso("wireguard", 500);
            return true;
        }

        // Solo un despertador a la vez.
        var bloqueo = AdquirirBloqueoGuiLaunch();
        // A null lock means another caller, in this or another process, holds the launch file.
        // This caller then only waits for that GUI to appear.
        if (bloqueo is null)
            return EsperarGuiTrasLockAjeno();

        try
        {
            // Otro hilo pudo abrirla mientras esperábamos el lock.
            if (WireGuardGuiEnEjecucion())
                return true;

            return AbrirProcesoGuiWireGuard(permitirUac, accionExplicitaUsuario, soloBandeja);
        }
        finally
        {
            // Releasing also deletes the lock file, so the next launcher can create it again.
            LiberarBloqueoGuiLaunch(bloqueo);
        }
    }

    /// <summary>Otro hilo tenía el lock; espera a que la GUI aparezca.</summary>
    private static bool EsperarGuiTrasLockAjeno()
    {
        // Polls every 250 ms for up to 15 seconds, then does one last check after the deadline.
        var limite = DateTime.UtcNow.Add(TiempoMaxEsperaLaunchLock);
        while (DateTime.UtcNow < limite)
        {
            if (WireGuardGuiEnEjecucion())
                return true;
            Thread.Sleep(250);
        }

        return WireGuardGuiEnEjecucion();
    }

    private static FileStream? AdquirirBloqueoGuiLaunch()
    {
        try
        {
            var ruta = RutaBloqueoGuiLaunch();
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // CreateNew fails if the file exists, so creating the file is itself the lock, and
            // FileShare.None keeps other opens out while it is held. Any failure, whether
            // contention or an I/O error, returns null.
            return new FileStream(ruta, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch
        {
            return null;
        }
    }

    private static void LiberarBloqueoGuiLaunch(FileStream? bloqueo)
    {
        // A null handle means the lock was never taken here, so the file belongs to another holder
        // and is not deleted.
        if (bloqueo is null)
            return;
        try
        {
            // The stream is closed before the delete, because its open handle with FileShare.None
            // would block it.
            bloqueo.Dispose();
            File.Delete(RutaBloqueoGuiLaunch());
        }
        catch
        {
            /* Ignorar */
        }
    }

    private static string RutaBloqueoGuiLaunch()
        => Path.Combine(CarpetaDatosZalraRa(), NombreBloqueoGuiLaunch);

    private static string RutaMarcaGuiConfigurada()
        => Path.Combine(CarpetaDatosZalraRa(), NombreMarcaGuiConfigurada);

    /// <summary>
    /// Only the file's existence counts; its content is never read.
    /// </summary>
    private static bool GuiConfiguradaEnDisco() => File.Exists(RutaMarcaGuiConfigurada());

    private static void MarcarGuiConfiguradaEnDisco()
    {
        try
        {
            // The round-trip "O" timestamp is only informational, since readers test just for
            // existence.
            File.WriteAllText(RutaMarcaGuiConfigurada(), DateTime.UtcNow.ToString("O"));
        }
        catch
        {
            /* Ignorar */
        }
    }

    public static string RutaBloqueoGuiLaunchPublica() => RutaBloqueoGuiLaunch();

    /// <summary>Abre wireguard.exe (elevado si se permite) y espera a que aparezca el proceso.</summary>
    private static bool AbrirProcesoGuiWireGuard(bool permitirUac, bool accionExplicitaUsuario, bool soloBandeja)
    {
        var wg = GestorTunelWireGuard.ObtenerRutaWireGuard();
        // Without a known wireguard.exe path, nothing can be launched.
        if (string.IsNullOrEmpty(wg))
            return false;

        var psi = new ProcessStartInfo
        {
            FileName = wg,
            WorkingDirectory = Path.GetDirectoryName(wg) ?? string.Empty
        };
        // This window style affects only the elevated start below; the unelevated branch passes
        // its own style.
        if (soloBandeja)
            psi.WindowStyle = ProcessWindowStyle.Minimized;

        Process? proc = null;
        var pidVentana = 0;
        // The elevated start is used only when UAC is allowed and the elevation helper agrees to
        // prompt. Otherwise the GUI starts unelevated, hidden unless tray mode asks for minimized.
        if (permitirUac
            && GestorElevacionUac.PuedeSolicitarUac("abrir WireGuard", accionExplicitaUsuario))
        {
            proc = GestorElevacionUac.IniciarProcesoElevado(psi, "abrir WireGuard", accionExplicitaUsuario);
            // The PID is kept so this exact window can be hidden later. A value of 0 means unknown
            // and falls back to hiding by process name.
            pidVentana = proc?.Id ?? 0;
        }
        else
        {
            var estilo = soloBandeja
                ? ProcessWindowStyle.Minimized
                : ProcessWindowStyle.Hidden;
            try
            {
                proc = AyudaProcesoSilencioso.IniciarSinRedireccion(
                    wg,
                    string.Empty,
                    Path.GetDirectoryName(wg) ?? string.Empty,
                    estilo);
                pidVentana = proc?.Id ?? 0;
            }
            catch (Exception ex)
            {
                RegistroLogZalraRa.Aviso("WireGuard", "No se pudo abrir GUI: " + ex.Message);
            }
        }

        // A null process is still accepted when some GUI is running anyway, for example one
        // started elsewhere in the meantime.
        if (proc is null && !WireGuardGuiEnEjecucion())
        {
            RegistroLogZalraRa.Aviso("WireGuard", "GUI no arrancó (¿UAC cancelado?)");
            return false;
        }

        // Waits up to 20 polls of 250 ms, about 5 seconds, for a GUI process. Once one is seen, it
        // waits another 400 ms before hiding or logging.
        for (var i = 0; i < 20; i++)
        {
            if (WireGuardGuiEnEjecucion())
            {
                Thread.Sleep(400);
                if (soloBandeja)
                {
                    if (pidVentana > 0)
                        AyudaVentanaNativa.OcultarVentanaProceso(pidVentana, 2500);
                    else
                        AyudaVentanaNativa.OcultarVentanaPorNombreProceso("wireguard", 2500);
                    RegistroLogZalraRa.Info("WireGuard", "GUI WireGuard en bandeja (sin ventana)");
                }
                else
                    RegistroLogZalraRa.Info("WireGuard", "GUI WireGuard despertada (admin)");
                return true;
            }

            Thread.Sleep(250);
        }

        // After the loop, a GUI that appeared at the last moment is still hidden in tray mode.
        if (soloBandeja && WireGuardGuiEnEjecucion())
        {
            AyudaVentanaNativa.OcultarVentanaPorNombreProceso("wireguard", 2500);
            return true;
        }

        // Outside tray mode, the result is simply whether a GUI is running now.
        return WireGuardGuiEnEjecucion();
    }

    /// <summary>
    /// Garantiza GUI + servicio wireguard.exe. Puede pedir UAC.
    /// </summary>
    public static bool AsegurarWireGuardDespierto(bool permitirUac, bool accionExplicitaUsuario = false)
    {
        if (!GestorTunelWireGuard.WireGuardDisponible())
            return false;

        ConfigurarGuiWireGuardSiInstalado();
        GestorTunelWireGuard.AsegurarServicioWireGuard();
        // The service is started first. The decision then rests on two facts, GUI running and
        // manager running, and both true returns at once.
        var servicioOk = GestorTunelWireGuard.ConsultarWireGuardManager().Corriendo;

        if (WireGuardGuiEnEjecucion() && servicioOk)
            return true;

        // A missing GUI is always launched. With a running GUI and a stopped service, the call
        // happens only on explicit user action; DespertarGuiInterno then finds the GUI running and
        // only restarts the service.
        if (!WireGuardGuiEnEjecucion())
            DespertarGuiWireGuardComoAdmin(permitirUac, accionExplicitaUsuario);
        else if (!servicioOk && accionExplicitaUsuario)
            DespertarGuiWireGuardComoAdmin(permitirUac, accionExplicitaUsuario: true);

        GestorTunelWireGuard.AsegurarServicioWireGuard();
        // The result is true when either the manager or the GUI is running, not necessarily both.
        return GestorTunelWireGuard.ConsultarWireGuardManager().Corriendo
               || WireGuardGuiEnEjecucion();
    }

    /// <summary>Marca que la instalación de ZalraRa ya intentó WireGuard (no bloquea reparaciones).</summary>
    public static bool InstalacionWireGuardDesdeSetup()
    {
        // Same test as InstaladorYaIntentoWireGuard: the marker file exists.
        return InstaladorYaIntentoWireGuard();
    }

    public static bool DebeOmitirReintento()
    {
        // Only memory state is consulted, so a process restart clears the cooldown. Null means no
        // failure has been recorded.
        return _ultimoFalloUtc.HasValue
               && DateTime.UtcNow - _ultimoFalloUtc.Value < CooldownTrasFallo;
    }

    private static async Task<ResultadoInstalacionWireGuard> EjecutarInstalacionForzadaAsync(
        bool permitirUac,
        bool accionExplicitaUsuario,
        CancellationToken ct)
    {
        // Only one forced installation runs at a time. If the lock file exists, this attempt fails
        // without recording a failure, so no cooldown starts.
        var bloqueo = AdquirirBloqueoInstalacion();
        if (bloqueo is null)
            return ResultadoInstalacionWireGuard.Fallido;

        try
        {
            // Shortcut when GestorTunelWireGuard.WintunEmbebidoSinKernelEnDisco reports true for
            // an installed WireGuard: deploying the DLL may be all that is needed to become ready.
            if (GestorTunelWireGuard.WireGuardDisponible()
                && GestorTunelWireGuard.WintunEmbebidoSinKernelEnDisco())
            {
                await AsegurarWintunDllAsync(permitirUac, accionExplicitaUsuario, ct);
                if (GestorTunelWireGuard.WireGuardOperativoParaTuneles()
                    && !InstaladorWireGuardRequiereReinicio())
                {
                    GestorTunelWireGuard.AsegurarServicioWireGuard();
                    _ultimoFalloUtc = null;
                    MarcarSetupWireGuardComoOk();
                    return ResultadoInstalacionWireGuard.Instalado;
                }
            }

            // Already operational with no reboot pending: nothing is installed, and the cooldown
            // and marker are left as they are.
            if (GestorTunelWireGuard.WireGuardOperativoParaTuneles()
                && !InstaladorWireGuardRequiereReinicio())
            {
                GestorTunelWireGuard.AsegurarServicioWireGuard();
                return ResultadoInstalacionWireGuard.YaInstalado;
            }

            // Sources are tried in ResolverInstaladorAsync's order. If none is usable, a failure
            // is recorded and the 30-minute cooldown starts.
            var instalador = await ResolverInstaladorAsync(ct);
            if (string.IsNullOrEmpty(instalador))
            {
                RegistrarFallo();
                return ResultadoInstalacionWireGuard.Fallido;
            }

            var resultado = EjecutarInstalador(
                instalador,
                permitirUac,
                accionExplicitaUsuario);
            // A cancelled elevation and an outright failure both start the cooldown. Instalado and
            // ReinicioRequerido continue.
            if (resultado is ResultadoInstalacionWireGuard.CanceladoUac
                or ResultadoInstalacionWireGuard.Fallido)
            {
                RegistrarFallo();
                return resultado;
            }

            // Writes "ok" or "reboot" from current Wintun availability before the DLL step.
            MarcarWireGuardTrasInstalacion(resultado);

            if (GestorTunelWireGuard.WintunEmbebidoSinKernelEnDisco())
            {
                RegistroLogZalraRa.Info(
                    "WireGuard",
                    "Wintun embebido (wintun.dll); kernel se carga al conectar el primer túnel");
            }

            // The DLL step runs even when a reboot is required. Its result is not checked here;
            // readiness is judged below.
            await AsegurarWintunDllAsync(permitirUac, accionExplicitaUsuario, ct);

            if (resultado == ResultadoInstalacionWireGuard.ReinicioRequerido)
                return resultado;

            // Waits up to about 60 seconds for WireGuard to be detected. Instalado then needs
            // Wintun available; otherwise the result is ReinicioRequerido, with the marker left as
            // written earlier.
            if (await EsperarWireGuardInstaladoAsync(ct))
            {
                GestorTunelWireGuard.AsegurarServicioWireGuard();
                _ultimoFalloUtc = null;
                if (GestorTunelWireGuard.WintunDisponible())
                {
                    MarcarSetupWireGuardComoOk();
                    return ResultadoInstalacionWireGuard.Instalado;
                }

                return ResultadoInstalacionWireGuard.ReinicioRequerido;
            }

            // Not being detected within the wait counts as a failure for the cooldown.
            RegistrarFallo();
            return ResultadoInstalacionWireGuard.Fallido;
        }
        finally
        {
            // The lock stream is closed before its file is deleted, on every exit path including
            // exceptions and cancellation.
            bloqueo.Dispose();
            try
            {
                File.Delete(Path.Combine(CarpetaDatosZalraRa(), NombreBloqueo));
            }
            catch
            {
                /* Ignorar */
            }
        }
    }

    private static void MarcarWireGuardTrasInstalacion(ResultadoInstalacionWireGuard resultado)
    {
        // Failed and cancelled results leave the marker untouched.
        if (resultado != ResultadoInstalacionWireGuard.Instalado
            && resultado != ResultadoInstalacionWireGuard.ReinicioRequerido)
        {
            return;
        }

        try
        {
            // Example: Instalado with no Wintun available yet still writes "reboot".
            var marca = GestorTunelWireGuard.WintunDisponible() ? "ok" : "reboot";
            File.WriteAllText(RutaMarcaSetupWireGuard(), marca);
        }
        catch
        {
            /* Ignorar */
        }
    }

    private static FileStream? AdquirirBloqueoInstalacion()
    {
        try
        {
            // Relies on CarpetaDatosZalraRa having created the folder. CreateNew makes the file
            // itself the lock, and any error returns null.
            var ruta = Path.Combine(CarpetaDatosZalraRa(), NombreBloqueo);
            return new FileStream(ruta, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch
        {
            return null;
        }
    }

    private static void RegistrarFallo()
    {
        // Stamps the failure time that DebeOmitirReintento reads.
        _ultimoFalloUtc = DateTime.UtcNow;
    }

    private static string RutaInstaladorLocal()
    {
        // The copy shipped with the application wins over the cached download. When neither
        // validates, the shipped path is returned anyway, so the caller's own validity check fails
        // on it.
        var basePrereq = Path.Combine(AppContext.BaseDirectory, "prerequisitos", NombreInstalador);
        if (EsEjecutableValido(basePrereq))
            return basePrereq;

        var cache = Path.Combine(CarpetaDatosZalraRa(), "prerequisitos", NombreInstalador);
        if (EsEjecutableValido(cache))
            return cache;

        return basePrereq;
    }

    private static string CarpetaDatosZalraRa()
    {
        // CommonApplicationData is the machine-wide data folder. The ZalraRa folder is created on
        // every call, so callers can write into it directly.
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZalraRa");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    internal static async Task<string> ResolverInstaladorAsync(CancellationToken ct)
    {
        // Order: a valid local MSI, then MSI downloads, then a valid local EXE, then EXE
        // downloads. The first file that passes the size and signature checks is returned, or an
        // empty string if none does.
        var msiLocal = RutaMsiLocal();
        if (EsMsiValido(msiLocal))
            return msiLocal;

        var carpetaMsi = Path.Combine(CarpetaDatosZalraRa(), "prerequisitos");
        Directory.CreateDirectory(carpetaMsi);
        var destinoMsi = Path.Combine(carpetaMsi, NombreMsiWireGuard);
        foreach (var url in ObtenerUrlsDescargaMsi())
        {
            // Cancellation is checked before each URL. A cancellation raised inside the download
            // is caught by the catch below, and the next iteration's check then throws it.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(destinoMsi))
                    File.Delete(destinoMsi);
                await DescargarArchivoAsync(url, destinoMsi, ct);
                if (EsMsiValido(destinoMsi))
                {
                    // The Zone.Identifier stream is removed only once the downloaded file has
                    // validated.
                    QuitarMarcaDeWeb(destinoMsi);
                    return destinoMsi;
                }
            }
            catch
            {
                /* Probar siguiente origen */
            }
        }

        // Falls back to the EXE installer only after every MSI source has failed.
        var local = RutaInstaladorLocal();
        if (EsEjecutableValido(local))
            return local;

        var destino = Path.Combine(CarpetaDatosZalraRa(), "prerequisitos", NombreInstalador);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        foreach (var url in ObtenerUrlsDescarga())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(destino))
                    File.Delete(destino);

                await DescargarArchivoAsync(url, destino, ct);
                if (EsEjecutableValido(destino))
                {
                    QuitarMarcaDeWeb(destino);
                    return destino;
                }
            }
            catch
            {
                /* Probar siguiente origen */
            }

            // A download that failed validation or threw is deleted before the next source is
            // tried.
            if (File.Exists(destino))
            {
                try
                {
                    File.Delete(destino);
                }
                catch
                {
                    /* Ignorar */
                }
            }
        }

        return string.Empty;
    }

    private static string RutaMsiLocal()
    {
        var basePrereq = Path.Combine(AppContext.BaseDirectory, "prerequisitos", NombreMsiWireGuard);
        if (EsMsiValido(basePrereq))
            return basePrereq;

        var cache = Path.Combine(CarpetaDatosZalraRa(), "prerequisitos", NombreMsiWireGuard);
        if (EsMsiValido(cache))
            return cache;

        return basePrereq;
    }

    private static bool EsMsiValido(string ruta)
    {
        // Validation checks size first (at least 2,000,000 bytes), then, on Windows, the WireGuard
        // signature. On other systems size alone decides.
        if (!File.Exists(ruta))
            return false;
        var info = new FileInfo(ruta);
        if (info.Length < TamanoMinimoMsi)
            return false;

        if (OperatingSystem.IsWindows() && !TieneFirmaWireGuardValida(ruta))
        {
            RegistroLogZalraRa.Error("WireGuard", "Instalador MSI descartado por firma no confiable: " + ruta);
            return false;
        }

        return true;
    }

    private static IEnumerable<string> ObtenerUrlsDescargaMsi()
    {
        // Candidates in order: the file at the base URL, the same file through prerequisite.php,
        // then the official WireGuard URL.
        var baseUrl = UrlBaseSolleno.TrimEnd('/') + "/";
        yield return baseUrl + NombreMsiWireGuard;
        yield return baseUrl + "prerequisite.php?f=" + NombreMsiWireGuard;
        yield return UrlMsiWireGuard;
    }

    private static IEnumerable<string> ObtenerUrlsDescarga()
    {
        // Same three-step order as the MSI list, for the EXE installer.
        var baseUrl = UrlBaseSolleno.TrimEnd('/') + "/";
        yield return baseUrl + NombreInstalador;
        yield return baseUrl + "prerequisite.php?f=" + NombreInstalador;
        yield return UrlOficialWireGuard;
    }

    private static async Task DescargarArchivoAsync(string url, string destino, CancellationToken ct)
    {
        // The response is streamed straight into the destination file. A failure midway leaves a
        // partial file that the caller's validation rejects or deletes.
        using var stream = await ClienteHttp.GetStreamAsync(url, ct);
        using var archivo = File.Create(destino);
        await stream.CopyToAsync(archivo, ct);
    }

    private static bool EsEjecutableValido(string ruta)
    {
        if (!File.Exists(ruta))
            return false;

        var info = new FileInfo(ruta);
        if (info.Length < TamanoMinimoExe)
            return false;

        using var fs = File.OpenRead(ruta);
        if (fs.Length < 2)
            return false;
        // The first two bytes must be 0x4D 0x5A, the "MZ" header that starts Windows executables.
        var b0 = fs.ReadByte();
        var b1 = fs.ReadByte();
        if (b0 != 0x4D || b1 != 0x5A)
            return false;

        if (OperatingSystem.IsWindows() && !TieneFirmaWireGuardValida(ruta))
        {
            RegistroLogZalraRa.Error("WireGuard", "Instalador descartado por firma no confiable: " + ruta);
            return false;
        }

        return true;
    }

    private static bool TieneFirmaWireGuardValida(string ruta)
    {
        try
        {
            // WinVerifyTrust checks that the signature covers the file's content; the certificate
            // checks below only read the signer.
            if (!FirmaAuthenticodeValida(ruta))
                return false;

            // The signer certificate is read from the file's embedded Authenticode signature.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(ruta));
            // Three more conditions must all hold: the signing certificate is not expired, its
            // subject contains "WireGuard", and its chain builds.
            if (cert.NotAfter.ToUniversalTime() < DateTime.UtcNow)
                return false;

            var subject = cert.Subject ?? string.Empty;
            if (!subject.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
                return false;

            using var chain = new X509Chain();
            // Revocation is not checked, so building the chain needs no revocation lookup. NoFlag
            // keeps the default chain rules.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            return chain.Build(cert);
        }
        catch
        {
            // Any exception, such as one for an unsigned file, answers false.
            return false;
        }
    }

    /// <summary>
    /// WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2, sin interfaz ni revocación): 0 si la
    /// firma Authenticode del archivo es íntegra y de confianza.
    /// </summary>
    private static bool FirmaAuthenticodeValida(string ruta)
    {
        // Builds WINTRUST_FILE_INFO in unmanaged memory: the path is copied as a UTF-16 string
        // into one HGlobal block, and the struct is marshalled into a second block. Both are freed
        // in finally.
        var archivo = new DatosArchivoWinTrust
        {
            cbStruct = Marshal.SizeOf<DatosArchivoWinTrust>(),
            pcwszFilePath = Marshal.StringToHGlobalUni(ruta)
        };
        var pArchivo = Marshal.AllocHGlobal(archivo.cbStruct);
        try
        {
            Marshal.StructureToPtr(archivo, pArchivo, false);
            var datos = new DatosWinTrust
            {
                cbStruct = Marshal.SizeOf<DatosWinTrust>(),
                dwUIChoice = 2, // WTD_UI_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = pArchivo
            };
            // WinVerifyTrust returns 0 on success; any other value means the file is not trusted.
            return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref datos) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(pArchivo);
            Marshal.FreeHGlobal(archivo.pcwszFilePath);
        }
    }

    /// <summary>
    /// The Guid is marshalled as a pointer to a GUID, matching the native function's action ID
    /// argument.
    /// </summary>
    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid accion, ref DatosWinTrust datos);

    /// <summary>WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DatosArchivoWinTrust
    {
        /// <summary>
        /// Field order and sizes must match WINTRUST_FILE_INFO exactly, because the struct is
        /// copied to native memory. hFile and pgKnownSubject stay zero, so the file is opened by
        /// path.
        /// </summary>
        public int cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>WINTRUST_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DatosWinTrust
    {
        /// <summary>
        /// Must match WINTRUST_DATA field for field. Unset fields stay zero, which leaves
        /// revocation checks, state action and provider flags at their zero values.
        /// </summary>
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }

    internal static ResultadoInstalacionWireGuard EjecutarInstalador(
        string rutaInstalador,
        bool permitirUac,
        bool accionExplicitaUsuario = false)
    {
        // Before running, the web mark is removed and services and wireguard processes are
        // stopped. MSI paths then go to msiexec; anything else runs directly.
        QuitarMarcaDeWeb(rutaInstalador);
        PrepararSistemaParaInstalacionWireGuard(permitirUac, accionExplicitaUsuario);

        if (rutaInstalador.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            return EjecutarMsiWireGuard(rutaInstalador, permitirUac, accionExplicitaUsuario);

        try
        {
            // Without UAC, the EXE runs hidden and unelevated with a 5-minute wait. If it has not
            // exited by then, reading ExitCode throws and the outer catch returns Fallido.
            if (!permitirUac)
            {
                using var proc = AyudaProcesoSilencioso.IniciarSinRedireccion(
                    rutaInstalador,
                    string.Empty,
                    null,
                    ProcessWindowStyle.Hidden);
                if (proc is null)
                    return ResultadoInstalacionWireGuard.Fallido;
                proc.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                return InterpretarCodigoInstalador(proc.ExitCode);
            }

            // When elevation is allowed but the helper declines to prompt, the result is Fallido
            // rather than CanceladoUac.
            if (!GestorElevacionUac.PuedeSolicitarUac("instalar WireGuard", accionExplicitaUsuario))
                return ResultadoInstalacionWireGuard.Fallido;

            var psiInstalador = new ProcessStartInfo { FileName = rutaInstalador };
            var proceso = GestorElevacionUac.IniciarProcesoElevado(
                psiInstalador,
                "instalar WireGuard",
                accionExplicitaUsuario);
            // A null process from the elevation helper is read as the user declining UAC.
            if (proceso is null)
                return ResultadoInstalacionWireGuard.CanceladoUac;

            proceso.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
            return InterpretarCodigoInstalador(proceso.ExitCode);
        }
        catch (Win32Exception)
        {
            // Any Win32Exception from starting the process is logged and reported as a UAC
            // cancellation.
            GestorElevacionUac.RegistrarCancelacionUac("instalar WireGuard");
            return ResultadoInstalacionWireGuard.CanceladoUac;
        }
        catch
        {
            return ResultadoInstalacionWireGuard.Fallido;
        }
    }

    /// <summary>WireGuardManager/wireguard retienen wintun.dll; MSI no reemplaza el DLL y falla 1603.</summary>
    private static void PrepararSistemaParaInstalacionWireGuard(bool permitirUac, bool accionExplicitaUsuario)
    {
        // Stops the manager service and each installed tunnel service unelevated first. These
        // calls run whether or not UAC is allowed.
        GestorTunelWireGuard.EjecutarScConLog("stop WireGuardManager");
        foreach (var t in GestorTunelWireGuard.ListarServiciosTunelesInstalados())
        {
            if (t.Instalado && !string.IsNullOrWhiteSpace(t.NombreServicio))
                GestorTunelWireGuard.EjecutarScConLog("stop " + t.NombreServicio);
        }

        if (!permitirUac)
            return;

        if (!GestorElevacionUac.PuedeSolicitarUac("preparar WireGuard MSI", accionExplicitaUsuario))
            return;

        // With elevation allowed, force-kills wireguard.exe and wg.exe together with their child
        // process trees.
        GestorElevacionUac.EjecutarLoteElevado(
            "preparar WireGuard MSI",
            accionExplicitaUsuario,
            new[] { "taskkill /F /IM wireguard.exe /T", "taskkill /F /IM wg.exe /T" });
    }

    /// <summary>
    /// REBOOT=ReallySuppress evita 1603 por reinicio pendiente si wireguard.dll/wintun ya están en uso.
    /// </summary>
    private static ResultadoInstalacionWireGuard EjecutarMsiWireGuard(
        string rutaMsi,
        bool permitirUac,
        bool accionExplicitaUsuario)
    {
        // /i installs silently with /qn. DO_NOT_LAUNCH=1 is passed as an MSI property, and
        // REBOOT=ReallySuppress stops msiexec from restarting the machine.
        var argumentos = $"/i \"{rutaMsi}\" /qn DO_NOT_LAUNCH=1 REBOOT=ReallySuppress";
        var exitCode = EjecutarMsiexec(argumentos, permitirUac, accionExplicitaUsuario);
        // Only exit code 1603 triggers recovery, and only once: uninstall by product code, stop
        // services and processes again, then install once more. The second exit code is final.
        if (exitCode == 1603)
        {
            RegistroLogZalraRa.Aviso("WireGuard", "MSI 1603; desinstalando producto previo y reintentando");
            EjecutarMsiexec($"/x {ProductCodeWireGuard} /qn", permitirUac, accionExplicitaUsuario);
            PrepararSistemaParaInstalacionWireGuard(permitirUac, accionExplicitaUsuario);
            exitCode = EjecutarMsiexec(argumentos, permitirUac, accionExplicitaUsuario);
        }

        return InterpretarCodigoInstalador(exitCode);
    }

    private static int EjecutarMsiexec(string argumentos, bool permitirUac, bool accionExplicitaUsuario)
    {
        try
        {
            // Unelevated runs go through the helper with a 5-minute limit.
            if (!permitirUac)
                return AyudaProcesoSilencioso.EjecutarEsperarCodigo("msiexec.exe", argumentos, TimeSpan.FromMinutes(5), true);

            if (!GestorElevacionUac.PuedeSolicitarUac("instalar WireGuard MSI", accionExplicitaUsuario))
                return -1;

            var proceso = GestorElevacionUac.IniciarProcesoElevado(
                new ProcessStartInfo { FileName = "msiexec.exe", Arguments = argumentos },
                "instalar WireGuard MSI",
                accionExplicitaUsuario);
            if (proceso is null)
                return -1;

            // After the 5-minute wait, reading ExitCode of a process still running throws, and the
            // catch returns -1.
            proceso.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
            return proceso.ExitCode;
        }
        catch
        {
            return -1;
        }
    }

    private static ResultadoInstalacionWireGuard InterpretarCodigoInstalador(int codigo)
    {
        // Codes 1641, 10 and 3010 mean a restart is needed. Codes 0, 1638 and 5100 map to
        // Instalado, and every other code maps to Fallido.
        if (CodigoRequiereReinicio(codigo))
            return ResultadoInstalacionWireGuard.ReinicioRequerido;

        // The -1 returned by EjecutarMsiexec matches neither list and falls to Fallido.
        var exito = codigo is 0 or 1638 or 3010 or 5100;
        return exito ? ResultadoInstalacionWireGuard.Instalado : ResultadoInstalacionWireGuard.Fallido;
    }

    private static bool CodigoRequiereReinicio(int codigo)
        => codigo is 1641 or 10 or 3010;

    private static async Task<bool> EsperarWireGuardInstaladoAsync(CancellationToken ct)
    {
        // Polls up to 30 times, 2 seconds apart, about 60 seconds in all. Cancellation throws from
        // either the check or the delay.
        for (var i = 0; i < 30; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (GestorTunelWireGuard.WireGuardDisponible())
                return true;

            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }

        return false;
    }

    private static void QuitarMarcaDeWeb(string rutaArchivo)
    {
        try
        {
            // The Zone.Identifier alternate data stream holds a file's web origin mark, and
            // deleting it removes that mark. Errors are ignored.
            var zoneId = rutaArchivo + ":Zone.Identifier";
            if (File.Exists(zoneId))
                File.Delete(zoneId);
        }
        catch
        {
            /* Ignorar */
        }
    }

    private static string RutaWintunDllLocal()
    {
        // Local candidates in order: the shipped wintun\amd64 copy, a shipped flat copy, then the
        // cached download. The first one that EsWintunDllValida accepts wins.
        var basePrereq = Path.Combine(AppContext.BaseDirectory, "prerequisitos");
        var subcarpeta = Path.Combine(basePrereq, "wintun", "amd64", NombreWintunDll);
        if (GestorTunelWireGuard.EsWintunDllValida(subcarpeta))
            return subcarpeta;

        var plano = Path.Combine(basePrereq, NombreWintunDll);
        if (GestorTunelWireGuard.EsWintunDllValida(plano))
            return plano;

        var cache = Path.Combine(CarpetaDatosZalraRa(), "prerequisitos", "wintun", "amd64", NombreWintunDll);
        if (GestorTunelWireGuard.EsWintunDllValida(cache))
            return cache;

        // If none is valid, the shipped subfolder path is returned anyway, so the caller's
        // validity check fails on it.
        return subcarpeta;
    }

    private static async Task<string> ResolverWintunDllAsync(CancellationToken ct)
    {
        var local = RutaWintunDllLocal();
        if (GestorTunelWireGuard.EsWintunDllValida(local))
            return local;

        // Downloads land in the cache path that RutaWintunDllLocal checks last, so later calls
        // find them locally.
        var carpeta = Path.Combine(CarpetaDatosZalraRa(), "prerequisitos", "wintun", "amd64");
        var destino = Path.Combine(carpeta, NombreWintunDll);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        foreach (var url in ObtenerUrlsDescargaWintunDll())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(destino))
                    File.Delete(destino);
                await DescargarArchivoAsync(url, destino, ct);
                if (GestorTunelWireGuard.EsWintunDllValida(destino))
                    return destino;
            }
            catch
            {
                /* Probar siguiente origen */
            }
        }

        // When both direct URLs fail, the official zip is the last resort. An empty string means
        // no DLL was obtained.
        return await ExtraerWintunDesdeZipOficialAsync(destino, ct);
    }

    private static IEnumerable<string> ObtenerUrlsDescargaWintunDll()
    {
        var baseUrl = UrlBaseSolleno.TrimEnd('/') + "/";
        // Backslashes become slashes so the relative path works in a URL, giving
        // wintun/amd64/wintun.dll.
        var rutaUrl = RutaRelativaWintunDll.Replace('\\', '/');
        yield return baseUrl + rutaUrl;
        yield return baseUrl + "prerequisite.php?f=" + rutaUrl;
    }

    private static async Task<string> ExtraerWintunDesdeZipOficialAsync(string destinoDll, CancellationToken ct)
    {
        // GUID-based names in the temp folder keep concurrent extractions apart, and both paths
        // are removed in finally.
        var zipPath = Path.Combine(Path.GetTempPath(), $"wintun-{Guid.NewGuid():N}.zip");
        var extractDir = Path.Combine(Path.GetTempPath(), $"wintun-ex-{Guid.NewGuid():N}");
        try
        {
            await DescargarArchivoAsync(UrlZipWintunOficial, zipPath, ct);
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(zipPath, extractDir);
            // The DLL is taken from wintun\bin\amd64 inside the archive and validated both before
            // and after copying.
            var origen = Path.Combine(extractDir, "wintun", "bin", "amd64", NombreWintunDll);
            if (!GestorTunelWireGuard.EsWintunDllValida(origen))
                return string.Empty;

            Directory.CreateDirectory(Path.GetDirectoryName(destinoDll)!);
            File.Copy(origen, destinoDll, overwrite: true);
            return GestorTunelWireGuard.EsWintunDllValida(destinoDll) ? destinoDll : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            try
            {
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
            }
            catch
            {
                /* Ignorar */
            }

            try
            {
                if (Directory.Exists(extractDir))
                    Directory.Delete(extractDir, recursive: true);
            }
            catch
            {
                /* Ignorar */
            }
        }
    }

    /// <summary>
    /// Copia wintun.dll junto a wireguard.exe.
    /// </summary>
    public static async Task<bool> AsegurarWintunDllAsync(
        bool permitirUac,
        bool accionExplicitaUsuario,
        CancellationToken ct = default)
    {
        // Nothing to do when Wintun exists as a kernel driver or as a DLL beside wireguard.exe.
        if (GestorTunelWireGuard.WintunKernelInstalado()
            || GestorTunelWireGuard.WintunDllJuntoAWireGuard())
        {
            return true;
        }

        if (!GestorTunelWireGuard.WireGuardDisponible())
            return false;

        // The target is the folder of wireguard.exe. Without a known path there is no target, and
        // the method answers false.
        var destino = ObtenerRutaDestinoWintunDll();
        if (string.IsNullOrWhiteSpace(destino))
            return false;

        if (GestorTunelWireGuard.EsWintunDllValida(destino))
            return true;

        // The source comes from local copies, direct downloads or the official zip, in that order.
        var origen = await ResolverWintunDllAsync(ct);
        if (string.IsNullOrWhiteSpace(origen))
        {
            RegistroLogZalraRa.Aviso("WireGuard",
                "No se encontró wintun.dll embebida ni descargable");
            return false;
        }

        // A plain copy comes first. The elevated path is tried only if it fails, UAC is allowed
        // and the helper agrees to prompt.
        if (IntentarCopiarWintun(origen, destino))
        {
            RegistroLogZalraRa.Info("WireGuard", "wintun.dll copiada a " + destino);
            return GestorTunelWireGuard.EsWintunDllValida(destino);
        }

        if (!permitirUac)
            return false;

        if (!GestorElevacionUac.PuedeSolicitarUac("copiar wintun.dll", accionExplicitaUsuario))
            return false;

        // Single quotes are doubled because the paths go inside PowerShell single-quoted literals;
        // for example C:\a'b becomes 'C:\a''b'.
        var origenEscapado = origen.Replace("'", "''");
        var destinoEscapado = destino.Replace("'", "''");
        var codigo = GestorElevacionUac.EjecutarLoteElevado(
            "copiar wintun.dll",
            accionExplicitaUsuario,
            new[] { $"Copy-Item -LiteralPath '{origenEscapado}' -Destination '{destinoEscapado}' -Force" });
        // Whatever the elevated exit code, the result is the final validity check of the
        // destination.
        if (codigo == 0 && GestorTunelWireGuard.EsWintunDllValida(destino))
        {
            RegistroLogZalraRa.Info("WireGuard", "wintun.dll copiada con elevación a " + destino);
            return GestorTunelWireGuard.EsWintunDllValida(destino);
        }

        return GestorTunelWireGuard.EsWintunDllValida(destino);
    }

    private static bool IntentarCopiarWintun(string origen, string destino)
    {
        try
        {
            // Overwrites any existing file. Any exception, including a denied write, returns
            // false, so the caller can move on to elevation.
            File.Copy(origen, destino, overwrite: true);
            return GestorTunelWireGuard.EsWintunDllValida(destino);
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static string? ObtenerRutaDestinoWintunDll()
    {
        // Null when the wireguard.exe path is unknown or blank.
        var wg = GestorTunelWireGuard.ObtenerRutaWireGuard();
        return string.IsNullOrWhiteSpace(wg)
            ? null
            : Path.Combine(Path.GetDirectoryName(wg)!, NombreWintunDll);
    }
}
