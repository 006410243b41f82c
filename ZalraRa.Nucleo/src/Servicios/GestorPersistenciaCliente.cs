/*
 * Keeps the client's start-with-Windows and persistent-service preferences in line with what is
 * actually installed, through GestorRedes' configuration and save methods. The two sync methods
 * only ever raise preferences to true. DesactivarTodo records the user's opt-out, saves everything
 * off except reconnection, removes the startup entry and uninstalls the service.
 */
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

public static class GestorPersistenciaCliente
{
    /// <summary>Primera instalación en Windows: inicio con Windows activado por defecto salvo que el usuario lo haya desactivado.</summary>
    public static void AsegurarInicioWindowsPorDefecto(GestorRedes gestor)
    {
        ConfiguracionCliente cfg = gestor.Configuracion;
        // A user opt-out stops this method before anything is configured or saved.
        if (cfg.InicioWindowsDesactivadoPorUsuario)
            return;

        gestor.AsegurarInicioWindowsPorDefecto();

        if (!GestorInicioWindows.EstaConfigurado())
            return;

        // The preference is saved as true only when the startup entry exists but the stored flag
        // is still false.
        if (!cfg.IniciarConWindows && GestorInicioWindows.EstaConfigurado())
            gestor.GuardarInicioWindows(true, desactivadoPorUsuario: false);
    }

    /// <summary>Alinea <see cref="ConfiguracionCliente"/> con tareas/servicio reales (evita switches contradictorios tras una limpieza).</summary>
    public static void SincronizarPreferenciasDesdeSistema(GestorRedes gestor)
    {
        ConfiguracionCliente cfg = gestor.Configuracion;
        bool inicio = cfg.IniciarConWindows;
        bool servicio = cfg.ServicioPersistente;

        // The user opt-out blocks raising the startup flag, but the service flag is raised
        // whenever the service is installed.
        if (!cfg.InicioWindowsDesactivadoPorUsuario && !inicio && GestorInicioWindows.EstaConfigurado())
            inicio = true;
        if (!servicio && GestorServicioWindows.EstaInstalado())
            servicio = true;

        // Nothing is saved when neither flag changed.
        if (inicio == cfg.IniciarConWindows && servicio == cfg.ServicioPersistente)
            return;

        gestor.GuardarPreferenciasInicio(
            inicio,
            cfg.IniciarMinimizado,
            servicio,
            cfg.ReconexionAutomatica);
    }

    public static void DesactivarTodo(GestorRedes gestor, string rutaBandeja)
    {
        gestor.GuardarInicioWindows(false, desactivadoPorUsuario: true);
        // Positional arguments: start with Windows off, start minimized on, persistent service
        // off, and reconnection kept as configured.
        gestor.GuardarPreferenciasInicio(
            false,
            true,
            false,
            gestor.Configuracion.ReconexionAutomatica);
        GestorInicioWindows.Configurar(false, rutaBandeja, true, null);
        if (GestorServicioWindows.EstaInstalado())
            GestorServicioWindows.Desinstalar();
    }
}
