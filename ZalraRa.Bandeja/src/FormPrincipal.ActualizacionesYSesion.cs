/*
 * Handles the tray window's update check, its tooltip text, the local admin unlock, the
 * coordinator sign-in and the peer table. EjecutarFlujoActualizacionAsync checks the manifest,
 * then either only reports, asks before installing, or installs straight away. During an install
 * it calls back SalirParaActualizar and PrepararDatosAntesDeActualizacion. Most UI entry points
 * marshal to the UI thread with Invoke or BeginInvoke before touching controls. The admin session
 * and the presence of a coordinator token together decide which tabs, buttons and peer rows are
 * shown. AplicarBloqueoInterfaz and AplicarSeccionEquiposEnUi re-derive that state whenever either
 * one changes.
 */
using System.ComponentModel;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public partial class FormPrincipal : Form
{
    /// <summary>
    /// Abre el diálogo de catálogo de servicios para el equipo seleccionado
    /// (cualquier peer, sea propio o remoto). Resuelve IP y ID desde
    /// el peer real, no desde los campos de configuracion del cliente.
    /// </summary>
    private async Task AbrirConfigServiciosEstacionAsync()
    {
        // With no row selected there is no peer to resolve, so the user gets a warning and nothing
        // opens.
        if (dgvRedes.SelectedRows.Count == 0)
        {
            MostrarMensajeEstado("Selecciona un equipo de la lista.", TipoMensajeEstado.Aviso);
            return;
        }

        // The row Tag holds the peer Id set by OnPeersActualizados. The Id is looked up again in
        // the monitor's current list because the peer may have dropped out since the grid was last
        // painted.
        string? peerId = dgvRedes.SelectedRows[0].Tag as string;
        var peer = _monitor.Peers.FirstOrDefault(p => p.Id == peerId);
        if (peer is null)
        {
            MostrarMensajeEstado("Selecciona un equipo de la lista.", TipoMensajeEstado.Aviso);
            return;
        }

        using var dialogo = new DialogoServiciosEstacion(_gestor, peer.Id, peer.Nombre, peer.IpAsignada);
        // The peer list is refreshed only when the dialog is accepted. A cancelled dialog leaves
        // the grid as it was.
        if (dialogo.ShowDialog(this) == DialogResult.OK)
        {
            await RefrescarPeersAsync();
            MostrarMensajeEstado("Servicios guardados.", TipoMensajeEstado.Ok);
        }
    }

    private void AbrirConfigSshVps()
    {
        using var dialogo = new DialogoConfiguracionSshVps(_gestor);
        dialogo.ShowDialog(this);
    }

    private Task NotificarActualizacionDisponibleAsync() =>
        EjecutarFlujoActualizacionAsync(ModoFlujoActualizacion.Notificar);

    private Task<bool> VerificarActualizacionesSilenciosoAsync() =>
        EjecutarFlujoActualizacionAsync(ModoFlujoActualizacion.Silencioso);

    private Task BuscarActualizacionesManualAsync() =>
        EjecutarFlujoActualizacionAsync(ModoFlujoActualizacion.Manual);

    /// <summary>
    /// Shared by the three wrappers above. Notificar only reports a newer version. Manual asks
    /// before downloading. Silencioso downloads and installs without asking. It returns true only
    /// when the installer reported ActualizacionAplicada and the tray is about to close. Every
    /// other outcome, including exceptions, returns false.
    /// </summary>
    private async Task<bool> EjecutarFlujoActualizacionAsync(ModoFlujoActualizacion modo)
    {
        // A second call while a check is still running returns false at once, so two checks never
        // overlap. The finally block clears this flag on every exit path, early returns included.
        if (_actualizacionEnCurso)
        {
            return false;
        }

        _actualizacionEnCurso = true;
        EstablecerBotonActualizarHabilitado(false);

        try
        {
            var versionLocal = GestorActualizaciones.ObtenerVersionLocal();
            ActualizarEtiquetaActualizaciones("comprobando…");
            // Silent mode never writes the tooltip during checking or failure. It only logs, so a
            // startup check leaves the tray text alone unless an install actually starts.
            if (modo != ModoFlujoActualizacion.Silencioso)
            {
                ActualizarTooltipActualizacion($"Comprobando actualizaciones (v{versionLocal})…");
            }

            if (modo == ModoFlujoActualizacion.Silencioso)
            {
                RegistroLogZalraRa.Marca("Actualizacion", "Comprobación automática al arrancar");
            }

            var manifiesto = await _actualizaciones.ObtenerManifiestoAsync();
            // A null manifest or a blank version counts as an unreachable server, not as being up
            // to date.
            if (manifiesto is null || string.IsNullOrWhiteSpace(manifiesto.Version))
            {
                ActualizarEtiquetaActualizaciones("no se pudo comprobar en línea");
                if (modo != ModoFlujoActualizacion.Silencioso)
                {
                    ActualizarTooltipActualizacion("No se pudo comprobar actualizaciones");
                }
                return false;
            }

            // A remote version that is equal or older counts as up to date. Manual mode shows the
            // local version in the tooltip, silent mode only logs, and notify mode restores the
            // default tooltip.
            if (!GestorActualizaciones.EsVersionRemotaMasReciente(versionLocal, manifiesto.Version))
            {
                ActualizarEtiquetaActualizaciones("al día");
                if (modo == ModoFlujoActualizacion.Silencioso)
                {
                    RegistroLogZalraRa.Marca("Actualizacion", $"Versión al día — v{versionLocal}");
                }
                else if (modo == ModoFlujoActualizacion.Manual)
                {
                    ActualizarTooltipActualizacion($"Al día — v{versionLocal}");
                }
                else
                {
                    LimpiarTooltipActualizacion();
                }
                return false;
            }

            // Notify mode ends here. It never downloads and leaves the label and tooltip
            // announcing the newer version.
            if (modo == ModoFlujoActualizacion.Notificar)
            {
                ActualizarEtiquetaActualizaciones($"disponible v{manifiesto.Version}");
                ActualizarTooltipActualizacion($"Actualización v{manifiesto.Version} disponible (actual v{versionLocal})");
                return false;
            }

            if (modo == ModoFlujoActualizacion.Manual)
            {
                // The tray context menu is closed first so it does not stay open behind the
                // message box.
                CerrarMenuBandejaAntesDeDialogo();
                var confirmarDescarga = MessageBox.Show(
                    $"Hay versión {manifiesto.Version} disponible (actual: {versionLocal}).\n\n¿Instalar ahora?",
                    "ZalraRa",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                // Declining keeps the "disponible" label, so the user can still see that a newer
                // version exists.
                if (confirmarDescarga != DialogResult.Yes)
                {
                    ActualizarEtiquetaActualizaciones($"disponible v{manifiesto.Version}");
                    LimpiarTooltipActualizacion();
                    return false;
                }
            }

            ActualizarTooltipActualizacion($"Descargando v{manifiesto.Version}…");
            // Progress<T> posts each report to the context captured here. The label and tooltip
            // are rewritten on every chunk from the byte count and the optional total.
            var progreso = new Progress<(long bytes, long? total)>(p =>
            {
                var textoBandeja = GestorActualizaciones.FormatearTextoProgresoDescarga(p.bytes, p.total);
                ActualizarEtiquetaActualizaciones(textoBandeja);
                ActualizarTooltipActualizacion(
                    GestorActualizaciones.FormatearTooltipProgresoDescarga(manifiesto.Version, p.bytes, p.total));
            });
            EstadoActualizacion estado;
            string? mensaje;
            // The manual path receives a ready-made message from the service. For silent runs the
            // message is built below. For Error it prefers the last error text that
            // GestorActualizaciones recorded.
            if (modo == ModoFlujoActualizacion.Manual)
            {
                (estado, mensaje) = await _actualizaciones.VerificarManualAsync(
                    SalirParaActualizar,
                    PrepararDatosAntesDeActualizacion,
                    progreso);
            }
            else
            {
                estado = await _actualizaciones.VerificarSilenciosoAsync(
                    SalirParaActualizar,
                    PrepararDatosAntesDeActualizacion,
                    progreso);
                mensaje = estado switch
                {
                    EstadoActualizacion.ActualizacionAplicada => "Instalando actualización. La aplicación se reiniciará…",
                    EstadoActualizacion.InstalacionPendiente => "Instalación en curso. El servicio aplicará la actualización.",
                    EstadoActualizacion.BackoffPospuesto => "Reintento automático pospuesto tras varios fallos. Use «Actualizar…».",
                    EstadoActualizacion.Error => GestorActualizaciones.ObtenerUltimoErrorActualizacion()
                                                         ?? "No se pudo descargar o iniciar el instalador.",
                    _ => ""
                };
            }

            // Only this outcome returns true. The tooltip shows the installing version while the
            // exit callback closes the application.
            if (estado == EstadoActualizacion.ActualizacionAplicada)
            {
                ActualizarEtiquetaActualizaciones("instalando…");
                ActualizarTooltipActualizacion($"Instalando v{manifiesto.Version}…");
                RegistroLogZalraRa.Marca("Instalacion", "Cierre de bandeja para aplicar actualización");
                return true;
            }

            // Any outcome not listed falls back to showing the version as still available.
            var textoEstado = estado switch
            {
                EstadoActualizacion.InstalacionPendiente => "instalación en curso…",
                EstadoActualizacion.BackoffPospuesto => "reintento automático pospuesto",
                EstadoActualizacion.Error => "error al instalar",
                _ => $"disponible v{manifiesto.Version}"
            };

            ActualizarEtiquetaActualizaciones(textoEstado);

            if (estado == EstadoActualizacion.InstalacionPendiente)
            {
                ActualizarTooltipActualizacion($"Instalación v{manifiesto.Version} en curso…");
                RegistroLogZalraRa.Marca("Actualizacion", "Instalación pendiente — bandeja continúa sin cerrar");
            }
            else if (estado == EstadoActualizacion.Error && !string.IsNullOrWhiteSpace(mensaje))
            {
                ActualizarTooltipActualizacion(mensaje);
            }
            else if (estado == EstadoActualizacion.BackoffPospuesto)
            {
                ActualizarTooltipActualizacion("Reintento automático pospuesto");
            }
            else
            {
                LimpiarTooltipActualizacion();
            }

            return false;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Actualizacion", $"Flujo actualización: {ex.Message}");
            ActualizarEtiquetaActualizaciones("error al comprobar");
            if (modo != ModoFlujoActualizacion.Silencioso)
            {
                ActualizarTooltipActualizacion("Error al comprobar actualizaciones");
            }
            return false;
        }
        finally
        {
            _actualizacionEnCurso = false;
            EstablecerBotonActualizarHabilitado(true);
        }
    }

    /// <summary>
    /// A non-blank update override wins. Otherwise the tooltip is built from the last tray state,
    /// the current peers and a fresh query of the Windows service status. It does nothing if the
    /// icon is missing or the form is disposed.
    /// </summary>
    private void AplicarTextoTooltipBandeja()
    {
        if (iconoBandeja is null || IsDisposed)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(_textoTooltipActualizacionOverride))
        {
            iconoBandeja.Text = _textoTooltipActualizacionOverride;
            return;
        }

        var servicio = GestorServicioWindows.ConsultarEstado();
        iconoBandeja.Text = AyudaIconoBandeja.TextoTooltip(
            _ultimoEstadoBandeja,
            _monitor.Peers,
            servicio);
    }

    private void ActualizarTooltipActualizacion(string texto)
    {
        // The override field is written before marshaling, so a later AplicarTextoTooltipBandeja
        // on the UI thread reads the new text.
        _textoTooltipActualizacionOverride = TruncarTooltipBandeja(texto);
        if (InvokeRequired)
        {
            BeginInvoke(new System.Action(AplicarTextoTooltipBandeja));
            return;
        }

        AplicarTextoTooltipBandeja();
    }

    /// <summary>
    /// Clearing the override lets AplicarTextoTooltipBandeja rebuild the normal status tooltip.
    /// </summary>
    private void LimpiarTooltipActualizacion()
    {
        _textoTooltipActualizacionOverride = null;
        if (InvokeRequired)
        {
            BeginInvoke(new System.Action(AplicarTextoTooltipBandeja));
            return;
        }

        AplicarTextoTooltipBandeja();
    }

    private static string TruncarTooltipBandeja(string texto)
    {
        // Newlines become spaces, because the tray tooltip is one line. Text over
        // MaxCaracteresTooltipBandeja keeps its first 62 characters followed by an ellipsis, so a
        // 100-character message becomes 62 characters plus "…".
        var t = texto.Replace('\n', ' ').Trim();
        return t.Length <= MaxCaracteresTooltipBandeja
            ? t
            : t[..62] + "…";
    }

    private void EstablecerBotonActualizarHabilitado(bool habilitado)
    {
        if (_btnActualizar is null)
        {
            return;
        }

        // Called from the update flow, which can resume off the UI thread after awaits. It
        // re-enters itself through BeginInvoke so that Enabled is set on the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(() => EstablecerBotonActualizarHabilitado(habilitado));
            return;
        }

        _btnActualizar.Enabled = habilitado;
    }

    private void SalirParaReinicioElevado()
    {
        if (InvokeRequired)
        {
            BeginInvoke(SalirParaReinicioElevado);
            return;
        }

        // The exit is marked as admin-authorized and the tray icon is hidden before
        // Application.Exit starts closing forms.
        _cierreAutorizadoPorAdmin = true;
        iconoBandeja.Visible = false;
        Application.Exit();
    }

    private bool ConfirmarPermisosWindows(string accion) =>
        AyudaAdministradorWindows.ConfirmarPermisos(Visible ? this : null, accion);

    private void SalirParaActualizar()
    {
        if (InvokeRequired)
        {
            BeginInvoke(SalirParaActualizar);
            return;
        }

        // Same authorization flag as the other exits, but the tray icon is left as it is.
        _cierreAutorizadoPorAdmin = true;
        Application.Exit();
    }

    private void PrepararDatosAntesDeActualizacion()
    {
        if (InvokeRequired)
        {
            // Invoke is synchronous, unlike the BeginInvoke used elsewhere. The update service
            // does not continue until the configuration has been saved and backed up.
            Invoke(PrepararDatosAntesDeActualizacion);
            return;
        }

        // The coordinator URL is taken from the text box with the current token, and then
        // persisted. That way the state on disk and the pre-update backup include any URL edited
        // but not yet applied.
        _gestor.ConfigurarCoordinador(txtUrlVps.Text.Trim(), _gestor.Configuracion.Token);
        _gestor.GuardarEstadoEnDisco();
        GestorRespaldoConfiguracion.CrearRespaldoPreActualizacion();

        // The management window is marked for reopening as admin only if it was visible and not
        // minimized. This is stored together with whether the admin session was active.
        var abrirGestionComoAdmin = Visible && WindowState != FormWindowState.Minimized;
        GestorInstalacionElevada.GuardarEstadoPostActualizacion(
            _sesionAdmin.EstaActiva,
            abrirGestionComoAdmin);
    }

    private void MostrarGloboBandeja(string titulo, string texto)
    {
        iconoBandeja.BalloonTipTitle = titulo;
        iconoBandeja.BalloonTipText = texto;
        // The balloon is requested with a 4000 ms timeout.
        iconoBandeja.ShowBalloonTip(4000);
    }

    private void CerrarMenuBandejaAntesDeDialogo()
    {
        var menu = iconoBandeja.ContextMenuStrip;
        // Only an open menu is closed. Calling this with no menu or a hidden one does nothing.
        if (menu is not null && menu.Visible)
        {
            menu.Close();
        }
    }

    /// <summary>
    /// An active admin session passes without a prompt. Otherwise the result depends on the key
    /// dialog.
    /// </summary>
    private bool VerificarAdmin()
    {
        if (_sesionAdmin.EstaActiva)
        {
            return true;
        }

        return PedirClaveAdmin("Se requiere desbloquear la configuración local para este cambio.");
    }

    /// <summary>
    /// Equipment actions need both the local unlock and a coordinator token. With no token, the
    /// session UI and the Equipos section are refreshed before the user is told to sign in.
    /// </summary>
    private bool VerificarAdminParaEquipos()
    {
        if (!VerificarAdmin())
        {
            return false;
        }

        if (!TieneSesionCoordinador())
        {
            ActualizarUiSesionCoordinador();
            AplicarSeccionEquiposEnUi();
            MostrarMensajeEstado("Inicia sesión en la pestaña Equipos para usar esta acción.", TipoMensajeEstado.Aviso, false, true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Cancel returns false silently, and a wrong key shows a warning. Only a key accepted by
    /// IniciarSesion starts the session and re-applies the lock state to every control.
    /// </summary>
    private bool PedirClaveAdmin(string mensaje)
    {
        CerrarMenuBandejaAntesDeDialogo();
        using var dialogo = new DialogoClaveAdmin("Clave de configuración local", mensaje);
        // The dialog is owned by the form only when the form is visible, because this can run from
        // the tray while the window is hidden.
        var resultado = Visible ? dialogo.ShowDialog(this) : dialogo.ShowDialog();
        if (resultado != DialogResult.OK)
        {
            return false;
        }

        if (!_sesionAdmin.IniciarSesion(dialogo.ClaveIngresada))
        {
            MostrarMensajeEstado("Clave local incorrecta.", TipoMensajeEstado.Aviso);
            return false;
        }

        AplicarBloqueoInterfaz();
        MostrarMensajeEstado("Configuración desbloqueada.", TipoMensajeEstado.Ok);
        return true;
    }

    private void IniciarSesionAdmin()
    {
        if (_sesionAdmin.EstaActiva)
        {
            MostrarMensajeEstado("La configuración ya está desbloqueada.", TipoMensajeEstado.Info);
            return;
        }

        PedirClaveAdmin("Ingresa la clave local para habilitar cambios.");
    }

    private void CerrarSesionAdmin()
    {
        // After locking, the key box is emptied and the controls are re-locked. The window is then
        // hidden and minimized, so it goes back to the tray.
        _sesionAdmin.CerrarSesion();
        txtClave.Text = "";
        AplicarBloqueoInterfaz();
        MostrarMensajeEstado("Configuración bloqueada.", TipoMensajeEstado.Info);
        Hide();
        WindowState = FormWindowState.Minimized;
    }

    private void ActualizarCredencialesCoordinadorEnUi()
    {
        var tieneToken = !string.IsNullOrEmpty(_gestor.Configuracion.Token);
        // The email comes from the stored credentials first, then from the configured coordinator
        // user, and falls back to a fixed example address when both are empty.
        var email = AlmacenCredencialesCoordinador.IntentarCargarEmail()
                    ?? (string.IsNullOrWhiteSpace(_gestor.Configuracion.UsuarioCoordinador)
                        ? "admin@correo.example"
                        : _gestor.Configuracion.UsuarioCoordinador);
        txtUsuario.Text = email;

        // The key box is always emptied, because a one-time code is never redisplayed. Only the
        // placeholder changes, to show whether a token already exists.
        if (!_sesionAdmin.EstaActiva)
        {
            txtClave.Text = "";
            txtClave.PlaceholderText = tieneToken ? "Sesión guardada" : "Código del correo";
            return;
        }

        txtClave.Text = "";
        txtClave.PlaceholderText = tieneToken
            ? "Sesión activa (OTP no se guarda)"
            : "Código del correo";
    }

    /// <summary>
    /// There are three states. Locked leaves everything read-only. Unlocked with a token shows
    /// "Cerrar sesión" and fields frozen. Unlocked without a token leaves the fields editable. The
    /// OTP button is enabled only when unlocked and without a token.
    /// </summary>
    private void ActualizarUiSesionCoordinador()
    {
        var adminUnlocked = _sesionAdmin.EstaActiva;
        var tieneToken = !string.IsNullOrEmpty(_gestor.Configuracion.Token);
        btnIniciarSesion.Enabled = adminUnlocked;
        btnEnviarOtp.Enabled = adminUnlocked && !tieneToken;

        if (!adminUnlocked)
        {
            txtUrlVps.ReadOnly = true;
            txtUsuario.ReadOnly = true;
            txtClave.ReadOnly = true;
            btnIniciarSesion.Text = "Iniciar sesión";
            btnProbarConexion.Enabled = false;
            // The locked branch returns before ActualizarIndicadoresEstado and the session-active
            // message, which run only while unlocked.
            return;
        }

        if (tieneToken)
        {
            txtUrlVps.ReadOnly = true;
            txtUsuario.ReadOnly = true;
            txtClave.ReadOnly = true;
            btnIniciarSesion.Text = "Cerrar sesión";
            btnProbarConexion.Enabled = false;
        }
        else
        {
            txtUrlVps.ReadOnly = false;
            txtUsuario.ReadOnly = false;
            txtClave.ReadOnly = false;
            btnIniciarSesion.Text = "Iniciar sesión";
            btnProbarConexion.Enabled = true;
        }

        ActualizarIndicadoresEstado();
        // The success message is shown only while the status bar is still asking for a coordinator
        // sign-in, so it is not repeated on every refresh.
        if (tieneToken && _barraPideSesionCoordinador)
        {
            MostrarMensajeEstado("Sesión del coordinador activa.", TipoMensajeEstado.Ok);
        }
    }

    private void OnSesionCoordinadorCambiadaExternamente()
    {
        // Checked before InvokeRequired because BeginInvoke needs a window handle. The event can
        // arrive before the handle exists or after disposal, and is then ignored.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(OnSesionCoordinadorCambiadaExternamente);
            return;
        }

        ActualizarCredencialesCoordinadorEnUi();
        ActualizarUiSesionCoordinador();
        AplicarSeccionEquiposEnUi();
    }

    /// <summary>
    /// Diagnostics, quick tests, the local firewall and the requirements check stay enabled even
    /// while locked. Every other configuration control follows the admin session.
    /// </summary>
    private void AplicarBloqueoInterfaz()
    {
        var desbloqueado = _sesionAdmin.EstaActiva;

        lstMisRedes.Enabled = desbloqueado;
        btnConectarRed.Enabled = desbloqueado;
        btnDesconectarRed.Enabled = desbloqueado;
        btnReinstalarVpn.Enabled = desbloqueado;
        btnConfigSshVps.Enabled = desbloqueado;
        btnDiagnostico.Enabled = true;
        btnPruebasRapidas.Enabled = true;
        btnFirewallLocal.Enabled = true;
        chkIniciarConWindows.Enabled = desbloqueado;
        chkServicioPersistente.Enabled = desbloqueado;
        chkActualizarWireGuard.Enabled = desbloqueado;
        grpSeguridad.Enabled = desbloqueado;
        grpWireGuard.Enabled = desbloqueado;
        cboModoPermisos.Enabled = desbloqueado;
        btnAplicarPermisos.Enabled = desbloqueado;
        btnRepararInicioWindows.Enabled = desbloqueado;
        btnReinstalarWireGuard.Enabled = desbloqueado;
        btnComprobarEstadoRequisitos.Enabled = true;
        lblModoAdmin.Text = _sesionAdmin.TextoEstado();
        tabCoordinador.Enabled = desbloqueado;
        AplicarSeccionEquiposEnUi();
        AplicarBloqueoPestanasPorSesionAdmin();

        // Locking empties the peer grid at once, so addresses already shown do not stay visible.
        if (!desbloqueado)
        {
            dgvRedes.Rows.Clear();
        }

        // These refreshes run after the enabled states are set, so indicators, menus and
        // coordinator fields reflect the new lock state.
        ActualizarIndicadoresEstado();
        ActualizarEstadoWireGuardEnUi();
        ActualizarMenuSesionEInicioWindows();
        ActualizarCredencialesCoordinadorEnUi();
        ActualizarUiSesionCoordinador();
    }

    private bool TieneSesionCoordinador() =>
        !string.IsNullOrEmpty(_gestor.Configuracion.Token);

    /// <summary>
    /// A 401 is recognized either from StatusCode or, when the status is not set, from "401"
    /// appearing in the exception message.
    /// </summary>
    private static bool EsErrorNoAutorizado(Exception ex) =>
        ex is HttpRequestException http
        && (http.StatusCode == System.Net.HttpStatusCode.Unauthorized
            || http.Message.Contains("401", StringComparison.OrdinalIgnoreCase));

    private void NotificarSesionCoordinadorExpirada()
    {
        // Only the coordinator token is dropped; stored credentials are kept. The admin unlock
        // remains, so the user can sign in again from Equipos.
        _gestor.LimpiarSesion();
        // Only the token is cleared here. The UI is refreshed so the coordinator tab asks for a
        // new sign-in.
        ActualizarCredencialesCoordinadorEnUi();
        ActualizarUiSesionCoordinador();
        AplicarBloqueoPestanasPorSesionAdmin();
        MostrarMensajeEstado(
            "Sesión expirada. Vuelve a iniciar sesión en la pestaña Equipos.",
            TipoMensajeEstado.Aviso,
            false,
            true);
    }

    private async Task RefrescarListaEquiposTrasCambioAsync()
    {
        // When the monitor reports that no refresh ran, the change is still saved, and the list
        // catches up after the refresh already in progress.
        if (await _monitor.RefrescarAhoraAsync())
        {
            return;
        }

        MostrarMensajeEstado(
            "Cambio guardado. La lista se actualizará al terminar el refresco en curso.",
            TipoMensajeEstado.Info);
    }

    private void AplicarBloqueoPestanasPorSesionAdmin()
    {
        var adminActivo = _sesionAdmin.EstaActiva;
        // Only Inicio and Sistema are toggled here. The coordinator tab follows
        // tabCoordinador.Enabled in AplicarBloqueoInterfaz and the rule in tabPrincipal_Selecting.
        tabInicio.Enabled = adminActivo;
        tabSistema.Enabled = adminActivo;
        AplicarSeccionEquiposEnUi();
    }

    private void AplicarSeccionEquiposEnUi()
    {
        var adminUnlocked = _sesionAdmin.EstaActiva;
        // Seeing peers needs both the admin unlock and a coordinator token. The SSH button is the
        // exception below, because it needs only the unlock.
        var puedeVerEquipos = adminUnlocked && TieneSesionCoordinador();

        // Botones del recuadro Redes conectadas: habilitados solo con sesión.
        foreach (Control c in flpToolbarEquipos.Controls)
        {
            if (c is Button btn && btn != btnConfigSshVps)
            {
                btn.Enabled = puedeVerEquipos;
            }
        }

        btnConfigSshVps.Enabled = adminUnlocked;
        btnRefrescarEquipos.Enabled = puedeVerEquipos;

        dgvRedes.Enabled = puedeVerEquipos;
        // When access is granted, the grid is repainted from the cached peers if there are any.
        // Otherwise the monitor is started without awaiting it.
        if (puedeVerEquipos)
        {
            if (_monitor.Peers.Count > 0)
            {
                OnPeersActualizados(_monitor.Peers);
            }
            else
            {
                _ = IniciarMonitorSiAplicaAsync();
            }
        }
    }

    private void SeleccionarPestaña(TabPage pestaña)
    {
        // The flag lets a tab change made by code skip the admin check in tabPrincipal_Selecting.
        // The finally block resets it even if the selection throws.
        _cambiandoPestañaInternamente = true;
        try
        {
            tabPrincipal.SelectedTab = pestaña;
        }
        finally
        {
            _cambiandoPestañaInternamente = false;
        }
    }

    private void tabPrincipal_Selecting(object? sender, TabControlCancelEventArgs e)
    {
        if (_cambiandoPestañaInternamente)
        {
            return;
        }

        // The coordinator tab is always reachable. Every other tab needs the admin session, and
        // otherwise the selection is cancelled with a warning.
        if (e.TabPage == tabCoordinador || _sesionAdmin.EstaActiva)
        {
            return;
        }

        e.Cancel = true;
        MostrarMensajeEstado(
            "Ingresa la clave local de configuración para acceder a las demás pestañas.",
            TipoMensajeEstado.Aviso);
    }

    private async Task SalirAplicacionAsync()
    {
        CerrarMenuBandejaAntesDeDialogo();
        // Closing needs an active admin session and also a fresh entry of the key. Each refusal
        // returns with the application still running.
        if (!_sesionAdmin.EstaActiva)
        {
            MessageBox.Show(
                "Solo el administrador puede cerrar ZalraRa.\n" +
                "Inicia sesión de administrador en la ventana principal.",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (!ConfirmarClaveAdminParaCierre())
        {
            return;
        }

        var confirmar = MessageBox.Show(
            "Se cerrará ZalraRa y se desactivará por completo:\n\n" +
            "• Inicio con Windows\n" +
            "• Tarea de vigilancia (reinicio automático)\n" +
            "• Servicio persistente de túneles\n\n" +
            "Un usuario sin clave de administrador no podrá detener la red.\n\n" +
            "¿Continuar?",
            "Terminar programa",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirmar != DialogResult.Yes)
        {
            return;
        }

        // The watchdog timer is stopped before persistence is turned off. The start-up preferences
        // in the UI are then reloaded to match what was disabled.
        timerVigilancia.Stop();
        GestorPersistenciaCliente.DesactivarTodo(_gestor, Application.ExecutablePath);
        CargarPreferenciasInicioEnUi();

        _cierreAutorizadoPorAdmin = true;
        iconoBandeja.Visible = false;
        Application.Exit();
        // Everything above runs synchronously. This await completes at once.
        await Task.CompletedTask;
    }

    private bool ConfirmarClaveAdminParaCierre()
    {
        using var dialogo = new DialogoClaveAdmin(
            "Confirmar administrador",
            "Ingresa la clave de administrador para cerrar y detener la persistencia.");
        if (dialogo.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }

        // ValidarClave only checks the key and does not start or change the admin session.
        if (!_sesionAdmin.ValidarClave(dialogo.ClaveIngresada))
        {
            MessageBox.Show(
                "Clave de administrador incorrecta.",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    private void OnPeersActualizados(IReadOnlyList<PeerMonitoreo> peers)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => OnPeersActualizados(peers));
            return;
        }

        // La tabla de peers es sensible: sin sesión de administrador o sin
        // sesión del coordinador no se re-pobla aunque llegue un refresco
        // tardío del cliente, para no filtrar IPs/peers al usuario común.
        if (!_sesionAdmin.EstaActiva || !TieneSesionCoordinador())
        {
            return;
        }

        dgvRedes.Rows.Clear();
        foreach (var peer in peers)
        {
            // The local peer is marked with "(tú)" next to its name.
            var nombre = peer.EsPropio ? $"{peer.Nombre} (tú)" : peer.Nombre;
            var estado = peer.TextoCoordinador;
            var pingTexto = EstiloVisual.TextoCeldaPing(peer);
            var serviciosTexto = EstiloVisual.TextoCeldaServicios(peer);

            var filaIndice = dgvRedes.Rows.Add(
                peer.NombreRed,
                nombre,
                peer.IpAsignada,
                peer.MascaraAsignada,
                peer.GatewayAsignado,
                estado,
                pingTexto,
                serviciosTexto);

            var fila = dgvRedes.Rows[filaIndice];
            fila.Tag = peer.Id;
            fila.DefaultCellStyle.ForeColor = EstiloVisual.ColorParaPeer(peer);
            // Colour and service tooltip come from the peer itself, so they are rebuilt with every
            // row.
            fila.Cells[colServicios.Index].ToolTipText = EstiloVisual.TooltipServicios(peer);
        }
    }

    private void OnEstadoBandejaCambiado(EstadoBandeja estado)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => OnEstadoBandejaCambiado(estado));
            return;
        }

        // The Windows service status is queried again on every tray-state change, and the icon is
        // drawn from both values.
        AplicarIconoBandeja(estado, GestorServicioWindows.ConsultarEstado());
    }

    private async Task AlternarSesionCoordinadorAsync()
    {
        // Having a token decides the action. With one, the button signs out. Without one, it
        // starts the sign-in flow.
        var tieneSesion = !string.IsNullOrEmpty(_gestor.Configuracion.Token);

        if (tieneSesion)
        {
            CerrarSesionCoordinador();
            return;
        }

        await IniciarSesionAsync();
    }

    private void CerrarSesionCoordinador()
    {
        // Signing out also stops the monitor and empties the grid, so peers do not reappear from a
        // later refresh.
        _gestor.LimpiarSesion();
        _monitor.Detener();
        dgvRedes.Rows.Clear();
        txtClave.Text = "";
        ActualizarCredencialesCoordinadorEnUi();
        ActualizarUiSesionCoordinador();
        AplicarBloqueoPestanasPorSesionAdmin();
        AplicarSeccionEquiposEnUi();
        ActualizarIndicadoresEstado();
        MostrarMensajeEstado("Sesión del coordinador cerrada.", TipoMensajeEstado.Info);
    }

    private async Task SolicitarOtpCoordinadorAsync()
    {
        var correo = txtUsuario.Text.Trim();
        // The only check is that the address is non-blank and contains '@'. Anything else is left
        // to the server.
        if (string.IsNullOrWhiteSpace(correo) || !correo.Contains('@'))
        {
            MostrarMensajeEstado("Escribe el email del administrador.", TipoMensajeEstado.Aviso);
            return;
        }

        try
        {
            var urlVps = txtUrlVps.Text.Trim();
            // The URL from the text box is applied with a null token before the request, so the
            // OTP goes to the coordinator currently typed in.
            _gestor.ConfigurarCoordinador(urlVps, null);
            btnEnviarOtp.Enabled = false;
            await _gestor.SolicitarOtpAsync(correo);
            MostrarMensajeEstado(
                "Si el correo está autorizado, recibirás un código OTP en breve.",
                TipoMensajeEstado.Ok);
            txtClave.Focus();
        }
        catch (Exception ex)
        {
            MostrarMensajeEstado($"No se pudo solicitar OTP: {ex.Message}", TipoMensajeEstado.Error);
        }
        finally
        {
            // ActualizarUiSesionCoordinador runs on success and failure alike. It re-enables the
            // OTP button when the admin is unlocked and there is no token, which undoes the
            // disable above.
            ActualizarUiSesionCoordinador();
        }
    }
}
