/*
 * Handles startup sequencing and the System tab of the tray window: opening logs,
 * start-with-Windows and persistent-service preferences, security permissions, and WireGuard
 * readiness. AlCargarFormularioAsync runs the launch in a fixed order: logging and startup
 * confirmation, post-update state, preferences loaded and applied, update checks, WireGuard
 * preparation, coordinator session or bootstrap, hub wizard, reconnection, monitoring, then window
 * visibility. The checkbox and combo handlers share the _cargandoPreferencias flag.
 * CargarPreferenciasInicioEnUi raises that flag while it writes the controls, so those writes are
 * not saved back as user edits. Admin-only actions pass VerificarAdmin first, and system changes
 * also need ConfirmarPermisosWindows before anything is touched.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public partial class FormPrincipal
{
    /// <summary>
    /// Opens a log in the system Notepad, started by full path with shell execution off. A path
    /// that fails the catalog check or no longer exists only gets a non-error status message. A
    /// launch failure is logged as a warning and shown as an error status.
    /// </summary>
    private void MostrarVisorLog(string ruta)
    {
        if (!CatalogoLogsZalraRa.EsRutaPermitida(ruta) || !File.Exists(ruta))
        {
            MostrarMensajeEstado("El log ya no existe.", TipoMensajeEstado.Aviso, false);
            return;
        }

        try
        {
            // ArgumentList quotes the path, so a path containing spaces still reaches Notepad as
            // one argument.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe"))
            {
                ArgumentList = { ruta },
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Bandeja", "No se pudo abrir log: " + ex.Message);
            MostrarMensajeEstado("No se pudo abrir el log.", TipoMensajeEstado.Error);
        }
    }

    /// <summary>
    /// Opens the log folder in Explorer, started by full path from the Windows directory. A failure
    /// is logged and shown as an error status instead of propagating.
    /// </summary>
    private void AbrirCarpetaLogs()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                ArgumentList = { CatalogoLogsZalraRa.Carpeta() },
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Bandeja", "No se pudo abrir carpeta de logs: " + ex.Message);
            MostrarMensajeEstado("No se pudo abrir la carpeta de logs.", TipoMensajeEstado.Error);
        }
    }

    /// <summary>
    /// Both start-up checkboxes route to the same save-and-apply path, which reads the two boxes
    /// together.
    /// </summary>
    private async void chkIniciarConWindows_CheckedChanged(object? sender, EventArgs e) =>
        await AlCambiarPreferenciasInicioAsync();

    private async void chkServicioPersistente_CheckedChanged(object? sender, EventArgs e) =>
        await AlCambiarPreferenciasInicioAsync();

    /// <summary>
    /// Changes made while preferences are being loaded into the controls are ignored. A non-admin
    /// toggle is reverted by reloading the controls from configuration, so the saved value is
    /// untouched. Unlike the start-up checkboxes, this one saves without the Windows-permission
    /// confirmation and applies nothing to the system here.
    /// </summary>
    private void chkActualizarWireGuard_CheckedChanged(object? sender, EventArgs e)
    {
        if (_cargandoPreferencias)
            return;
        if (!VerificarAdmin())
        {
            CargarPreferenciasInicioEnUi();
            return;
        }

        _gestor.GuardarActualizacionWireGuardAutomatica(chkActualizarWireGuard.Checked);
        MostrarMensajeEstado(
            chkActualizarWireGuard.Checked
                ? "Actualización automática de WireGuard activada."
                : "Actualización automática de WireGuard desactivada.",
            TipoMensajeEstado.Info,
            false);
    }

    private async void btnAplicarPermisos_Click(object? sender, EventArgs e) =>
        await AplicarPermisosSeguridadAsync();

    private async void btnRepararInicioWindows_Click(object? sender, EventArgs e) =>
        await RepararInicioWindowsDesdeUiAsync();

    private async void btnReinstalarWireGuard_Click(object? sender, EventArgs e) =>
        await ReinstalarWireGuardDesdeUiAsync();

    private void btnComprobarEstadoRequisitos_Click(object? sender, EventArgs e) =>
        ActualizarEstadoWireGuardEnUi();

    /// <summary>
    /// Entering the tab refreshes both the VPN requirements view and the start-with-Windows status,
    /// so the tab reflects the machine now rather than at launch.
    /// </summary>
    private void tabSistema_Enter(object? sender, EventArgs e)
    {
        ActualizarEstadoWireGuardEnUi();
        ActualizarEstadoInicioWindowsEnUi();
    }

    private void cboModoPermisos_SelectedIndexChanged(object? sender, EventArgs e) =>
        AlCambiarModoPermisosEnUi();

    /// <summary>
    /// The order of this launch sequence matters because later steps read state set by earlier
    /// ones. The post-update flags decide at the end whether the admin session is restored and the
    /// window shown. On a minimized launch, a silent update check that returns true ends the launch
    /// early. WireGuard preparation, session handling and window setup are then all skipped.
    /// </summary>
    private async Task AlCargarFormularioAsync()
    {
        RegistroLogZalraRa.Arranque("Bandeja UI");
        RegistroLogZalraRa.Marca("Sistema", "Log en " + RegistroLogZalraRa.RutaArchivoLog());
        GestorInicioWindows.ConfirmarBandejaArrancada();
        // The post-update state is consumed here; with none, both restore flags fall back to
        // false.
        EstadoPostActualizacion? estadoPostActualizacion =
            GestorInstalacionElevada.IntentarConsumirEstadoPostActualizacion();
        _restaurarAdminTrasActualizacion = estadoPostActualizacion?.RestaurarAdminLocal ?? false;
        _restaurarVentanaTrasActualizacion = estadoPostActualizacion?.MostrarVentana ?? false;
        // The default start-with-Windows setting and the system's actual state are written into
        // configuration before the controls are loaded, so the checkboxes show the synchronized
        // values.
        GestorPersistenciaCliente.AsegurarInicioWindowsPorDefecto(_gestor);
        GestorPersistenciaCliente.SincronizarPreferenciasDesdeSistema(_gestor);
        CargarPreferenciasInicioEnUi();
        await AplicarPersistenciaSistemaAsync(silencioso: true);
        IntentarAutorepararInicioWindowsSilencioso();
        timerActualizaciones.Start();
        if (!_omitirActualizacionesSilenciosas)
        {
            // Minimized launches check silently and stop here when that check returns true.
            // Visible launches only notify about an available update and carry on.
            if (_iniciarMinimizado)
            {
                if (await VerificarActualizacionesSilenciosoAsync())
                    return;
            }
            else
            {
                await NotificarActualizacionDisponibleAsync();
            }
        }

        GestorTunelElevado.LimpiarSenalesObsoletas();
        GestorInstalacionWireGuard.ConfirmarReinicioWireGuardSiAplica();
        // WireGuard handling is silent on a minimized launch, so a background start raises no
        // dialogs or UAC prompts.
        await AsegurarWireGuardAlArrancarAsync(silencioso: _iniciarMinimizado);
        GestorServicioWindows.ArrancarSiInstalado();

        // With no token, a session renewal is tried first. Only if it fails is the bootstrap file
        // run, and only when that file exists. A bootstrap reloads configuration from disk and
        // marks the wizard as completed this session, which later lets
        // ForzarReinicioTrasWizardsSiAplica request a restart.
        if (string.IsNullOrEmpty(_gestor.Configuracion.Token))
        {
            // Sin sesión activa: o renovación del token existente, o bootstrap.
            if (await _gestor.IntentarRenovarSesionAsync())
            {
                txtUrlVps.Text = ObtenerUrlCoordinadorEnUi(_gestor.Configuracion.UrlCoordinador);
                txtUsuario.Text = string.IsNullOrWhiteSpace(_gestor.Configuracion.UsuarioCoordinador)
                    ? "usuario@correo.example" : _gestor.Configuracion.UsuarioCoordinador;
            }
            else
            {
                var rutaBootstrap = GestorConfiguracionInicial.RutaArchivoBootstrap();
                if (File.Exists(rutaBootstrap))
                {
                    await GestorConfiguracionInicial.EjecutarDesdeArchivoAsync(rutaBootstrap);
                    _gestor.RecargarDesdeDisco();
                    _wizardCompletadoEstaSesion = true;
                    await AplicarPersistenciaInicioTrasPrimerArranqueAsync();
                }
                else
                {
                    RegistroLogZalraRa.Info("Bandeja", "Sin sesión coordinador; login OTP solo bajo demanda");
                }
            }
        }

        // Reapplies the coordinator with the URL currently in the text box and the existing token.
        // A configuration persistence failure is shown as a warning and the launch continues.
        try
        {
            _gestor.ConfigurarCoordinador(txtUrlVps.Text, _gestor.Configuracion.Token);
        }
        catch (ExcepcionPersistenciaConfig ex)
        {
            MessageBox.Show(ex.Message, "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        ActualizarListaLocal();
        await IntentarInstalarServicioPersistenteSiFaltaAsync();
        // The admin session is bound to the current configuration before the post-update restore
        // runs.
        _sesionAdmin.VincularConfig(_gestor.Configuracion);
        if (_restaurarAdminTrasActualizacion)
        {
            _sesionAdmin.RestaurarSesionPostActualizacion();
            RegistroLogZalraRa.Marca("Actualizacion", "Sesión admin local restaurada tras actualizar");
        }
        // An incomplete hub configuration opens the hub wizard. The URL box is refreshed from
        // configuration afterwards so it shows the configured URL after the wizard.
        if (!_gestor.Configuracion.Hub.EstaCompleto())
            await MostrarAsistenteHubAsync();

        txtUrlVps.Text = ObtenerUrlCoordinadorEnUi(_gestor.Configuracion.UrlCoordinador);
        // The tray reconnects networks itself only when all of these hold: the persistent service
        // is not both enabled and running, the hub is complete, some network is marked connected,
        // and no connection or elevated tunnel operation is in progress. Reconnection errors are
        // logged and do not stop the launch.
        if (_gestor.Configuracion.ReconexionAutomatica)
        {
            ActualizarVigilanciaSegunServicio();
            if (!(_gestor.Configuracion.ServicioPersistente && GestorServicioWindows.EstaEnEjecucion())
                && _gestor.Configuracion.Hub.EstaCompleto())
            {
                var redesActivas = _gestor.Configuracion.Redes.Any(r => r.Conectada);
                if (redesActivas && !_conexionEnCurso && !GestorTunelElevado.HayOperacionEnCurso())
                {
                    try { await _gestor.ReconectarElegiblesAsync(); }
                    catch (Exception ex) { RegistroLogZalraRa.Excepcion("Bandeja", ex, "ReconectarElegiblesAsync al arrancar"); }
                    ActualizarListaLocal();
                }
            }
        }

        // Monitoring starts only when a coordinator session exists; the service timer and tray
        // indicator start either way.
        if (TieneSesionCoordinador())
            await IniciarMonitorSiAplicaAsync();
        timerServicio.Start();
        ActualizarSemaforoServicioBandeja();

        // A restore after an update opens the window even on a minimized launch. Otherwise a
        // minimized launch minimizes and hides the form, leaving only the tray.
        if (_restaurarVentanaTrasActualizacion)
            AbrirVentanaComoAdmin();
        else if (_iniciarMinimizado)
        {
            WindowState = FormWindowState.Minimized;
            Hide();
        }
        else
            AbrirVentanaComoAdmin();

        // Interface locking, credentials and session views are refreshed once the window state is
        // decided. The possible forced restart is the last step.
        AplicarBloqueoInterfaz();
        ActualizarCredencialesCoordinadorEnUi();
        ActualizarUiSesionCoordinador();
        ActualizarEstadoWireGuardEnUi();
        ForzarReinicioTrasWizardsSiAplica();
    }

    /// <summary>
    /// Forces a Windows restart only when the bootstrap wizard ran during this session and the
    /// WireGuard installer reports that a restart is needed; otherwise it returns false and does
    /// nothing. Once the user acknowledges the message, the restart is scheduled with a delay of 0,
    /// the application exits and true is returned.
    /// </summary>
    private bool ForzarReinicioTrasWizardsSiAplica()
    {
        if (!_wizardCompletadoEstaSesion)
            return false;
        if (!GestorInstalacionWireGuard.InstaladorWireGuardRequiereReinicio())
            return false;

        MessageBox.Show(
            "La configuración se guardó correctamente.\r\n\r\n"
                + "Windows se reiniciará para activar WireGuard y la red virtual.\r\n\r\n"
                + "Guarde su trabajo antes de pulsar «Aceptar».",
            "ZalraRa",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        GestorReinicioWindows.IniciarReinicioProgramado("ZalraRa: reinicio para activar WireGuard.", 0);
        Application.Exit();
        return true;
    }

    /// <summary>
    /// Rebuilds the System console from a fresh requirements check and sets the status label and
    /// repair button to match. The label switches between two fixed colours for ready and not
    /// ready. The button is enabled only for an active admin session while requirements are
    /// incomplete. Its text says repair when an item whose name starts with "WireGuard for" is in
    /// error, and install otherwise.
    /// </summary>
    private void ActualizarEstadoWireGuardEnUi()
    {
        var items = GestorEstadoRequisitosSistema.ComprobarRequisitosVpn();
        _bloqueRequisitosConsola = GestorEstadoRequisitosSistema.FormatearConsolaEstado(items);
        RefrescarConsolaSistema();

        var listo = GestorEstadoRequisitosSistema.ListoParaConectarVpn();
        lblEstadoWireGuard.Text = listo
            ? "Listo para conectar VPN"
            : "Requisitos VPN incompletos — revise la consola";
        lblEstadoWireGuard.ForeColor = listo
            ? Color.FromArgb(30, 140, 60)
            : Color.FromArgb(180, 50, 40);
        btnReinstalarWireGuard.Enabled = _sesionAdmin.EstaActiva && !listo;
        btnReinstalarWireGuard.Text = listo
            ? "WireGuard listo"
            : items.Any(i => i.Nombre.StartsWith("WireGuard for") && i.Estado == EstadoDiagnostico.Error)
                ? "Reparar WireGuard (web oficial)…"
                : "Instalar WireGuard (web oficial)…";
    }

    /// <summary>
    /// Requires admin and the Windows-permission confirmation, and only informs the user when
    /// WireGuard is already ready for tunnels. The button is disabled during the reinstall. The
    /// finally block refreshes the status, which sets the button's enabled state again from
    /// readiness and admin state.
    /// </summary>
    private async Task ReinstalarWireGuardDesdeUiAsync()
    {
        if (!VerificarAdmin())
            return;
        if (!ConfirmarPermisosWindows("Reinstalar WireGuard"))
            return;

        // Si ya está listo, no reabrir el sitio: solo avisar.
        if (GestorInstalacionWireGuard.ObtenerEstadoWireGuard().ListoParaTuneles)
        {
            MessageBox.Show(
                "WireGuard y Wintun ya están listos.\nPuede conectar redes desde la pestaña Inicio.",
                "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        btnReinstalarWireGuard.Enabled = false;
        try
        {
            var resultado = await GestorInstalacionWireGuard.ReinstalarWireGuardAsync(permitirUac: true);
            // The restart confirmation and status refresh run before the result message, so the
            // console is already current while the dialog is open.
            GestorInstalacionWireGuard.ConfirmarReinicioWireGuardSiAplica();
            ActualizarEstadoWireGuardEnUi();
            switch (resultado)
            {
                // Already installed and newly installed share one message, whose text depends on
                // whether Wintun is available.
                case ResultadoInstalacionWireGuard.YaInstalado:
                case ResultadoInstalacionWireGuard.Instalado:
                    MessageBox.Show(
                        GestorTunelWireGuard.WintunDisponible()
                            ? "WireGuard y Wintun listos.\nYa puede conectar la red Oficina."
                            : "WireGuard detectado. Reinicie Windows si la VPN aún no conecta (carga Wintun).",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case ResultadoInstalacionWireGuard.ReinicioRequerido:
                    MessageBox.Show(
                        "WireGuard instalado.\n\nReinicie Windows para activar Wintun y luego conecte la red.",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                // Any other result, such as CanceladoUac, shows the manual uninstall, restart and
                // reinstall steps.
                default:
                    MessageBox.Show(
                        "Se detuvieron los servicios WireGuard y se abrió wireguard.com/install.\n\n"
                            + "Pasos recomendados:\n"
                            + "1. Desinstale «WireGuard» en Configuración → Aplicaciones.\n"
                            + "2. Reinicie Windows.\n"
                            + "3. Instale WireGuard for Windows como administrador.\n"
                            + "4. Reinicie otra vez si Windows lo pide.\n"
                            + "5. Vuelva aquí y pulse «Comprobar estado».\n\n"
                            + "Si al abrir WireGuard ve «Manager already installed and running», "
                            + "repita el paso 1 tras cerrar ZalraRa.",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("Sistema", ex, "Reinstalar WireGuard desde UI");
            MessageBox.Show(ex.Message, "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            ActualizarEstadoWireGuardEnUi();
        }
    }

    /// <summary>
    /// Prepares WireGuard at launch in four tiers: operational for tunnels, CLI present without
    /// Wintun, installer already tried, or nothing yet. The first three return without installing.
    /// Silent mode shows no dialogs and only wakes the GUI in the tray with UAC disallowed, while
    /// interactive mode may request UAC. Only an interactive call with no earlier installer attempt
    /// runs the automatic install.
    /// </summary>
    private async Task AsegurarWireGuardAlArrancarAsync(bool silencioso = true)
    {
        GestorInstalacionWireGuard.ConfirmarReinicioWireGuardSiAplica();
        if (GestorTunelWireGuard.WireGuardOperativoParaTuneles())
        {
            GestorTunelWireGuard.AsegurarServicioWireGuard();
            GestorInstalacionWireGuard.ConfigurarGuiWireGuardSiInstalado();
            // Silent mode wakes the GUI in the tray without UAC. Interactive mode starts it as
            // admin, and only if it is not already running.
            if (silencioso)
                GestorInstalacionWireGuard.DespertarGuiEnBandeja(permitirUac: false);
            else if (!GestorInstalacionWireGuard.WireGuardGuiEnEjecucion())
                GestorInstalacionWireGuard.DespertarGuiWireGuardComoAdmin(
                    permitirUac: true);
            return;
        }

        if (GestorTunelWireGuard.WireGuardDisponible())
        {
            // CLI presente pero Wintun pendiente: despertar en bandeja.
            if (silencioso)
                GestorInstalacionWireGuard.DespertarGuiEnBandeja(permitirUac: false);
            else
                GestorInstalacionWireGuard.AsegurarWireGuardDespierto(
                    permitirUac: true);
            return;
        }

        // An earlier installer attempt suppresses another install. Interactive calls show one
        // message, checking in order: restart needed, manual install pending, installer success,
        // then a generic fallback.
        if (GestorInstalacionWireGuard.InstaladorYaIntentoWireGuard())
        {
            if (!silencioso)
            {
                if (GestorInstalacionWireGuard.InstaladorWireGuardRequiereReinicio())
                    MessageBox.Show(
                        "WireGuard requiere reiniciar Windows antes de conectar.\r\n\r\nReinicia el equipo y vuelve a abrir ZalraRa.",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else if (GestorInstalacionWireGuard.WireGuardPendienteInstalacionManual())
                    MessageBox.Show(
                        "WireGuard no está instalado.\r\n\r\n"
                            + "Instálalo desde wireguard.com/install como administrador.\r\n"
                            + "Pestaña Sistema → «Instalar WireGuard (web oficial)» para comprobar.",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (GestorInstalacionWireGuard.InstaladorWireGuardExitoso())
                    MessageBox.Show(
                        "WireGuard detectado. Reinicia Windows si la VPN aún no conecta.",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(
                        "WireGuard no está listo.\r\n\r\n"
                            + "Instálalo manualmente desde:\r\nhttps://www.wireguard.com/install/",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return;
        }

        if (silencioso)
            return;

        // The wait cursor is set both on the form and as the current cursor. The finally block
        // restores both even if the install throws.
        UseWaitCursor = true;
        Cursor = Cursors.WaitCursor;
        try
        {
            var resultado = await GestorInstalacionWireGuard.AsegurarInstaladoAsync(
                permitirUac: true);
            switch (resultado)
            {
                // After a successful or existing install the WireGuard service is ensured; every
                // other result only shows a message.
                case ResultadoInstalacionWireGuard.YaInstalado:
                case ResultadoInstalacionWireGuard.Instalado:
                    GestorTunelWireGuard.AsegurarServicioWireGuard();
                    break;
                case ResultadoInstalacionWireGuard.ReinicioRequerido:
                    MessageBox.Show(
                        "WireGuard se instaló correctamente. Reinicia Windows para que la red virtual funcione.",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case ResultadoInstalacionWireGuard.CanceladoUac:
                    MessageBox.Show(
                        "Se necesita WireGuard for Windows (Wintun). Acepta el permiso de administrador o descárgalo desde:\r\n"
                            + "https://actualizaciones.example/ZalraRa/",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                default:
                    MessageBox.Show(
                        "No se pudo instalar WireGuard automáticamente.\r\n\r\n"
                            + "1) Acepta el permiso de administrador (UAC) si aparece.\r\n"
                            + "2) O descarga WireGuard desde la página de ZalraRa:\r\n"
                            + "https://actualizaciones.example/ZalraRa/#wireguard",
                        "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
            }
        }
        finally
        {
            UseWaitCursor = false;
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Writes configuration into the controls with _cargandoPreferencias raised, so the change
    /// handlers return early. Start with Windows shows ticked when configuration asks for it or
    /// when the registry check returns true for this executable and the minimized setting; an empty
    /// executable path skips that check. The service box is ticked when the service is configured
    /// or already installed, so either box can show on while configuration says off.
    /// </summary>
    private void CargarPreferenciasInicioEnUi()
    {
        _cargandoPreferencias = true;
        var cfg = _gestor.Configuracion;
        var ejecutable = Application.ExecutablePath;
        var registroApuntaBandeja = !string.IsNullOrWhiteSpace(ejecutable)
            && GestorInicioWindows.RegistroApuntaARuta(ejecutable, cfg.IniciarMinimizado);

        chkIniciarConWindows.Checked = cfg.DebeIniciarConWindows() || registroApuntaBandeja;
        chkServicioPersistente.Checked = cfg.ServicioPersistente || GestorServicioWindows.EstaInstalado();
        chkActualizarWireGuard.Checked = cfg.ActualizarWireGuardAutomatico;
        cboModoPermisos.SelectedIndex = IndiceComboModoPermisos(cfg.ModoPermisos);
        _cargandoPreferencias = false;
    }

    /// <summary>
    /// Must stay the inverse of ModoPermisosDesdeCombo; any unknown mode or index maps to position
    /// 0, which is Predeterminado.
    /// </summary>
    private static int IndiceComboModoPermisos(ModoPermisosProgramData modo) => modo switch
    {
        ModoPermisosProgramData.Usuarios => 1,
        ModoPermisosProgramData.Everyone => 2,
        _ => 0,
    };

    /// <summary>
    /// Inverse of IndiceComboModoPermisos: index 1 is Usuarios and 2 is Everyone. Any other index,
    /// including -1 when nothing is selected, gives Predeterminado.
    /// </summary>
    private static ModoPermisosProgramData ModoPermisosDesdeCombo(int indice) => indice switch
    {
        1 => ModoPermisosProgramData.Usuarios,
        2 => ModoPermisosProgramData.Everyone,
        _ => ModoPermisosProgramData.Predeterminado,
    };

    /// <summary>
    /// Saves the chosen mode only for an active admin session and not during loading. For a
    /// non-admin change the combo keeps the new selection but nothing is saved.
    /// </summary>
    private void AlCambiarModoPermisosEnUi()
    {
        if (_cargandoPreferencias || !_sesionAdmin.EstaActiva)
            return;

        _gestor.GuardarModoPermisos(ModoPermisosDesdeCombo(cboModoPermisos.SelectedIndex));
    }

    /// <summary>
    /// Saves the selected mode before applying it, then runs the permission work and the service
    /// install on the thread pool so the UI thread stays responsive. An installed service is
    /// reinstalled even with the box unticked. In that case its result only changes the success
    /// text.
    /// </summary>
    private async Task AplicarPermisosSeguridadAsync()
    {
        if (!VerificarAdmin())
            return;
        if (!ConfirmarPermisosWindows("Aplicar permisos de seguridad"))
            return;

        var modo = ModoPermisosDesdeCombo(cboModoPermisos.SelectedIndex);
        _gestor.GuardarModoPermisos(modo);

        UseWaitCursor = true;
        try
        {
            // The executable path is read on the UI thread before the work moves to the thread
            // pool.
            var rutaBandeja = Application.ExecutablePath;
            var okPermisos = await Task.Run(() =>
            {
                // Predeterminado only checks write access to ProgramData and does not change any
                // ACLs; the other modes apply permissions on the tray executable's folder.
                if (modo == ModoPermisosProgramData.Predeterminado)
                    return GestorPermisosProgramData.VerificarEscrituraProgramData();
                var dirBandeja = Path.GetDirectoryName(rutaBandeja);
                return GestorAprovisionamientoServicio.AplicarPermisos(modo, dirBandeja);
            });

            var okServicio = false;
            if (chkServicioPersistente.Checked || GestorServicioWindows.EstaInstalado())
            {
                okServicio = await Task.Run(() =>
                    GestorAprovisionamientoServicio.InstalarYArrancar(rutaBandeja, modo, true));
            }

            ActualizarSemaforoServicioBandeja();
            // Success needs the permission step, and the service step only when the box is ticked.
            // For example, box unticked, service installed, permissions true and install false
            // gives success with the text "Permisos reparados."
            if (okPermisos && (!chkServicioPersistente.Checked || okServicio))
            {
                _gestor.MarcarSeguridadInstalacionCompleta();
                MostrarGloboBandeja(
                    "ZalraRa",
                    okServicio ? "Permisos y servicio reparados." : "Permisos reparados.");
            }
            else
            {
                MessageBox.Show(
                    "No se pudieron reparar permisos o servicio.\n"
                        + "Acepte el UAC o ejecute el instalador como administrador.",
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Changes made while loading are ignored. A non-admin user or a declined confirmation reverts
    /// both checkboxes by reloading them from configuration. Otherwise both boxes are saved with
    /// the current minimized and reconnection settings and applied interactively, which may request
    /// UAC and show errors.
    /// </summary>
    private async Task AlCambiarPreferenciasInicioAsync()
    {
        if (_cargandoPreferencias)
            return;
        if (!VerificarAdmin())
        {
            CargarPreferenciasInicioEnUi();
            return;
        }
        if (!ConfirmarPermisosWindows("Cambiar inicio con Windows / servicio persistente"))
        {
            CargarPreferenciasInicioEnUi();
            return;
        }

        _gestor.GuardarPreferenciasInicio(
            chkIniciarConWindows.Checked,
            _gestor.Configuracion.IniciarMinimizado,
            chkServicioPersistente.Checked,
            _gestor.Configuracion.ReconexionAutomatica);
        // Unticking the box records that the user turned launch with Windows off, so the
        // automatic default does not switch it back on.
        _gestor.GuardarInicioWindows(chkIniciarConWindows.Checked, desactivadoPorUsuario: !chkIniciarConWindows.Checked);
        await AplicarPersistenciaSistemaAsync(silencioso: false);
    }

    /// <summary>
    /// After a first-run bootstrap, the default start-with-Windows setting is applied again, the
    /// controls are reloaded and the settings applied interactively, so UAC prompts and failure
    /// messages can appear.
    /// </summary>
    private async Task AplicarPersistenciaInicioTrasPrimerArranqueAsync()
    {
        GestorPersistenciaCliente.AsegurarInicioWindowsPorDefecto(_gestor);
        CargarPreferenciasInicioEnUi();
        await AplicarPersistenciaSistemaAsync(silencioso: false);
    }

    /// <summary>
    /// Applies configuration to Windows in order: the start-with-Windows entry, then the persistent
    /// service, then network watching. Silent mode only ensures what is enabled and never removes
    /// the start entry, while an interactive call writes the entry either way. The executable path
    /// comes from ResolverRutaBandejaEjecutable, or from the running executable when that returns
    /// null.
    /// </summary>
    private async Task AplicarPersistenciaSistemaAsync(bool silencioso)
    {
        var cfg = _gestor.Configuracion;
        var ejecutable =
            GestorInicioWindows.ResolverRutaBandejaEjecutable(Application.ExecutablePath)
            ?? Application.ExecutablePath;

        if (cfg.DebeIniciarConWindows())
        {
            if (silencioso)
            {
                GestorInicioWindows.AsegurarSiHabilitado(
                    true,
                    ejecutable,
                    cfg.IniciarMinimizado);
            }
            else
            {
                GestorInicioWindows.Configurar(
                    true, ejecutable, cfg.IniciarMinimizado, null);
            }
        }
        else if (!silencioso)
        {
            GestorInicioWindows.Configurar(false, ejecutable, true, null);
        }

        if (cfg.ServicioPersistente)
        {
            // UAC is allowed, and failure is reported, only on an interactive call before
            // installation security has been completed.
            if (!GestorServicioWindows.AsegurarSiHabilitado(
                    true, ejecutable, permitirUac: !silencioso && !cfg.SeguridadInstalacionCompleta,
                    cfg.ModoPermisos)
                && !silencioso && !cfg.SeguridadInstalacionCompleta)
            {
                MessageBox.Show(
                    "No se pudo instalar el servicio persistente.\n\n"
                    + "Reinstale ZalraRa como administrador o use «Reparar permisos» en Seguridad.",
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        else if (GestorServicioWindows.EstaInstalado())
        {
            // This runs in both silent and interactive modes whenever configuration has the
            // service off while it is installed.
            GestorServicioWindows.Desinstalar();
        }

        // Silent runs with an installed service also call AsegurarOperativo for it; interactive
        // runs skip this step.
        if (silencioso && GestorServicioWindows.EstaInstalado())
            GestorAprovisionamientoServicio.AsegurarOperativo(ejecutable, cfg.ModoPermisos, false);

        // With automatic reconnection on, watching is updated to match the service. An interactive
        // call also runs one watch pass at once when the service is not running. With it off, the
        // watch timer is stopped.
        if (cfg.ReconexionAutomatica)
        {
            ActualizarVigilanciaSegunServicio();
            if (!silencioso && !GestorServicioWindows.EstaEnEjecucion())
                await EjecutarVigilanciaRedAsync();
        }
        else
        {
            timerVigilancia.Stop();
        }
    }

    /// <summary>
    /// Runs one watch pass, skipped when automatic reconnection is off, a connection is underway or
    /// an elevated tunnel operation is in progress. Exceptions are logged under a timer context
    /// label and not rethrown.
    /// </summary>
    private async Task EjecutarVigilanciaRedAsync()
    {
        if (!_gestor.Configuracion.ReconexionAutomatica || _conexionEnCurso)
            return;
        if (GestorTunelElevado.HayOperacionEnCurso())
            return;
        try
        {
            await _vigilanciaRed.MantenerRedesVivasAsync();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("Bandeja", ex, "Vigilancia timer");
        }
    }

}
