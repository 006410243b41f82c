/*
 * Completes an installation once the files are in place: it validates the app folder, locates the
 * tray executable, registers and starts the service, and only then applies permissions, WireGuard,
 * firewall, Windows startup and updater settings. It persists the resulting configuration flags
 * and finally waits for the service to become operational, reporting the outcome as an exit code.
 */
using System;
using System.IO;
using System.ServiceProcess;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Rutina única de permisos/seguridad tras copiar archivos (setup o instalador).
/// Comando: ZalraRa.Bandeja.exe --finalizar-instalacion [ruta]
/// </summary>
public static class GestorInstalacionSeguridad
{
    public const string ArgumentoFinalizarInstalacion = "--finalizar-instalacion";

    /// <summary>
    /// Returns 0 on success, 1 for a missing or blank folder, 2 when no tray executable is found, 3
    /// when the service cannot be registered, and 4 when the service is not operational within 15
    /// seconds.
    /// </summary>
    public static int FinalizarDesdeSetup(string rutaApp, ModoPermisosProgramData modo = ModoPermisosProgramData.Usuarios, string? usuarioLogon = null)
    {
        if (string.IsNullOrWhiteSpace(rutaApp) || !Directory.Exists(rutaApp))
        {
            RegistroLogZalraRa.Aviso("Instalacion", "Ruta de instalación inválida");
            return 1;
        }

        RegistroLogZalraRa.Info("Instalacion", $"Finalizar setup en {rutaApp}");

        string? rutaBandeja = ResolverRutaBandeja(rutaApp);
        if (string.IsNullOrEmpty(rutaBandeja))
        {
            RegistroLogZalraRa.Aviso("Instalacion", "No se encuentra ZalraRa.Bandeja.exe");
            return 2;
        }

        // Everything after this depends on the service; if registration fails, no permissions or
        // configuration are touched.
        if (!GestorAprovisionamientoServicio.InstalarYArrancarSinElevacion(rutaBandeja, modo, false))
        {
            RegistroLogZalraRa.Aviso("Instalacion", "No se pudo registrar ZalraRaServicio");
            return 3;
        }

        GestorPermisosProgramData.AplicarPermisosDirectos(modo, rutaApp);
        GestorPermisosProgramData.AplicarPermisosBurbuja();

        GestorInstalacionWireGuard.FinalizarTrasSetup();
        GestorInicioWindows.EliminarTareaVigilanciaTunelHubLegacy();
        GestorFirewallVpn.AsegurarReglaIcmpHubEntrante();

        MarcarConfigPostInstalacion(modo, rutaBandeja);
        GestorInicioWindows.Configurar(true, rutaBandeja, ejecutarAhora: true, usuarioLogon: usuarioLogon);
        GestorInstalacionElevada.AsegurarTareaActualizador(Path.Combine(rutaApp, "actualizar-silencioso.cmd"));
        GestorInstalacionElevada.LimpiarColaTrasSetupExitoso();
        RegistroLogZalraRa.Info("Instalacion", $"Inicio Windows configurado para {usuarioLogon ?? "sesión activa"}");

        // Code 4 is returned after all earlier steps have already been applied, so only the
        // service state is in doubt.
        if (GestorAprovisionamientoServicio.EsperarOperativo(TimeSpan.FromSeconds(15)))
            return 0;

        GestorAprovisionamientoServicio.RegistrarEstadoVerificacion("Setup finalizado sin servicio operativo");
        return 4;
    }

    /// <summary>
    /// Prefers the canonical name, otherwise takes the first ZalraRa*.exe not containing "Servicio"
    /// in any case, e.g. ZalraRa.Servicio.exe is skipped; with several candidates the choice
    /// follows enumeration order.
    /// </summary>
    private static string? ResolverRutaBandeja(string rutaApp)
    {
        string canonica = Path.Combine(rutaApp, "ZalraRa.Bandeja.exe");
        if (File.Exists(canonica))
            return canonica;

        foreach (string exe in Directory.GetFiles(rutaApp, "ZalraRa*.exe"))
        {
            if (!Path.GetFileName(exe).Contains("Servicio", StringComparison.OrdinalIgnoreCase))
                return exe;
        }

        return null;
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so a failed save never changes the exit code;
    /// rutaBandeja appears only in the log.
    /// </summary>
    private static void MarcarConfigPostInstalacion(ModoPermisosProgramData modo, string rutaBandeja)
    {
        try
        {
            AlmacenConfiguracion.PrepararAlmacenamiento();
            var almacen = new AlmacenConfiguracion();
            var cfg = almacen.Cargar();
            cfg.ModoPermisos = modo;
            cfg.IniciarConWindows = true;
            cfg.IniciarMinimizado = true;
            // Clears a previous user opt-out so startup is forced back on.
            cfg.InicioWindowsDesactivadoPorUsuario = false;
            cfg.ServicioPersistente = true;
            cfg.ReconexionAutomatica = true;
            cfg.SeguridadInstalacionCompleta = true;
            almacen.Guardar(cfg);
            RegistroLogZalraRa.Info("Instalacion", $"config.json actualizado (inicio Windows, servicio) — {rutaBandeja}");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Instalacion", $"No se pudo guardar config: {ex.Message}");
        }
    }
}
