/*
 * Decides whether a non-elevated tray process must warn before an admin-only action, shows a task
 * dialog offering restart, continue or cancel, and can relaunch the executable through UAC.
 * ConfirmarPermisos is the entry point: it asks GestorTunelElevado for the token state and skips
 * the dialog when the process is elevated or the user has already chosen not to be asked.
 * Otherwise it maps the dialog choice to a yes/no answer. The "don't ask again" flag is static, so
 * it lasts for the life of the process. A successful relaunch sets ReinicioEnCurso and raises
 * ReinicioElevadoIniciado, but this class never exits the current process itself.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

/// <summary>Aviso y reinicio elevado (UAC) — ZalraRa Bandeja.</summary>
public static class AyudaAdministradorWindows
{
    /// <summary>
    /// Command-line argument given to the relaunched instance, so that instance can tell it was
    /// started by ReiniciarComoAdministrador.
    /// </summary>
    public const string ArgumentoRelanzadoAdmin = "--relanzado-admin";
    /// <summary>
    /// Native error code that Process.Start reports when the user declines the UAC prompt; it is
    /// caught on its own so a refusal shows a gentler message than a real failure.
    /// </summary>
    private const int ErrorUacCancelado = 1223;

    /// <summary>
    /// Set only when the user ticks the checkbox and then picks Continuar; nothing resets it, so it
    /// holds until the process exits.
    /// </summary>
    private static bool _noPreguntarEnSesion;

    /// <summary>
    /// Pure rule with no UI. An elevated process or development mode never warns; otherwise it
    /// warns unless the user suppressed it. For example, (false, false, true) returns false.
    /// </summary>
    public static bool RequiereAviso(bool procesoElevado, bool modoDesarrollo, bool noPreguntarEnSesion)
    {
        if (procesoElevado || modoDesarrollo)
            return false;
        return !noPreguntarEnSesion;
    }

    /// <summary>
    /// Raised after the elevated instance has started, so the host can shut down this one.
    /// </summary>
    public static event Action? ReinicioElevadoIniciado;

    /// <summary>True una vez lanzado el reinicio elevado.</summary>
    public static bool ReinicioEnCurso { get; private set; }

    /// <summary>True si se puede continuar para esta acción.</summary>
    public static bool ConfirmarPermisos(IWin32Window? propietario, string accion)
    {
        // Development mode is always passed as false here, so only the elevation state and the
        // session flag decide.
        if (!RequiereAviso(GestorTunelElevado.ProcesoTieneTokenElevado(), false, _noPreguntarEnSesion))
            return true;

        var eleccion = MostrarAviso(propietario, accion, out var noPreguntarDeNuevo);
        RegistroLogZalraRa.Info("Admin", $"Aviso permisos «{accion}»: {eleccion}");

        if (eleccion == EleccionAviso.Continuar)
        {
            // The checkbox only counts with Continuar; if it is ticked and the user then restarts
            // or cancels, the flag is left as it was.
            _noPreguntarEnSesion = noPreguntarDeNuevo;
            return true;
        }

        // The restart result is ignored. Even a successful relaunch makes this method return
        // false, so the caller never runs the action in this instance.
        if (eleccion == EleccionAviso.ReiniciarComoAdministrador)
            ReiniciarComoAdministrador(propietario);

        return false;
    }

    private static EleccionAviso MostrarAviso(
        IWin32Window? propietario,
        string accion,
        out bool noVolverAPreguntar)
    {
        var cmdReiniciar = new TaskDialogCommandLinkButton(
            "Reiniciar como administrador",
            "Cierra y vuelve a abrir ZalraRa con permisos elevados (recomendado).",
            enabled: true,
            allowCloseDialog: true)
        {
            ShowShieldIcon = true,
        };
        var cmdContinuar = new TaskDialogCommandLinkButton(
            "Continuar sin reiniciar",
            "Intentará con ZalraRaServicio o pedirá UAC solo para esta acción.",
            enabled: true,
            allowCloseDialog: true);

        var verificacion = new TaskDialogVerificationCheckBox(
            "No volver a preguntar hasta cerrar ZalraRa",
            false);

        var pagina = new TaskDialogPage
        {
            Caption = "ZalraRa",
            Heading = "Esta acción requiere permisos de administrador",
            Text =
                $"«{accion}» modifica la configuración de Windows y ZalraRa " +
                "no se está ejecutando como administrador.",
            Icon = TaskDialogIcon.ShieldWarningYellowBar,
            Buttons = { cmdReiniciar, cmdContinuar, TaskDialogButton.Cancel },
            DefaultButton = cmdReiniciar,
            Verification = verificacion,
            AllowCancel = true,
        };

        // Both branches block until the dialog closes; the owner form is used only when one was
        // given.
        var resultado = propietario != null
            ? TaskDialog.ShowDialog(propietario, pagina, TaskDialogStartupLocation.CenterOwner)
            : TaskDialog.ShowDialog(pagina, TaskDialogStartupLocation.CenterOwner);

        // The checkbox state is read after the dialog closes and is returned whatever button was
        // pressed.
        noVolverAPreguntar = verificacion.Checked;

        if (resultado == cmdReiniciar)
            return EleccionAviso.ReiniciarComoAdministrador;
        if (resultado == cmdContinuar)
            return EleccionAviso.Continuar;

        // The Cancel button, Esc and the title-bar close (allowed by AllowCancel) all end up here.
        return EleccionAviso.Cancelar;
    }

    /// <summary>Lanza la misma aplicación con verb runas (UAC).</summary>
    public static bool ReiniciarComoAdministrador(IWin32Window? propietario)
    {
        // UseShellExecute must be true for the "runas" verb to bring up the UAC prompt.
        var psi = new ProcessStartInfo
        {
            FileName = Application.ExecutablePath,
            Arguments = ArgumentoRelanzadoAdmin,
            UseShellExecute = true,
            Verb = "runas",
        };

        try
        {
            // The handle is disposed at once: all that matters is that the process started, and a
            // null result counts as failure.
            using var proc = Process.Start(psi);
            if (proc == null)
                return false;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorUacCancelado)
        {
            RegistroLogZalraRa.Aviso("Admin", "Reinicio como administrador: UAC cancelado");
            MessageBox.Show(
                propietario,
                "No se aceptó el permiso de administrador (UAC). La acción no se realizó.",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Admin", "Reinicio como administrador falló: " + ex.Message);
            MessageBox.Show(
                propietario,
                "No se pudo reiniciar ZalraRa como administrador.\n\n" +
                "Cierre el programa y ábralo con clic derecho → «Ejecutar como administrador».",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // ReinicioEnCurso is set before the event is raised, so handlers already see it as true.
        RegistroLogZalraRa.Marca("Admin", "Instancia elevada iniciada; cerrando la actual");
        ReinicioEnCurso = true;
        ReinicioElevadoIniciado?.Invoke();
        return true;
    }

    public enum EleccionAviso
    {
        Continuar,
        ReiniciarComoAdministrador,
        Cancelar,
    }
}
