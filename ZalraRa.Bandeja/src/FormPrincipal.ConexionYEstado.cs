/*
 * Handles coordinator sign-in, connecting, disconnecting and resetting the VPN hub, refreshing and
 * testing peers, and the form's status display. Each handler checks form input, calls _gestor for
 * configuration and hub operations or _monitor for peers and tests, then refreshes the UI through
 * ActualizarListaLocal, ActualizarIndicadoresEstado and MostrarMensajeEstado. Connect and reset
 * share the _conexionEnCurso flag, set through EstablecerConexionEnCurso, so they refuse to
 * overlap, and the three VPN buttons stay disabled while one of them runs. MostrarMensajeEstado
 * re-posts itself to the UI thread, so code on other threads may call it.
 */
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public partial class FormPrincipal : Form
{
    /// <summary>
    /// The email check only requires a non-blank value that contains '@'. On success the
    /// session-dependent UI is refreshed in a fixed order, and the monitor start comes last. A
    /// false result and any exception only produce a status message.
    /// </summary>
    private async Task IniciarSesionAsync()
    {
        if (string.IsNullOrWhiteSpace(txtUsuario.Text) || !txtUsuario.Text.Contains('@'))
        {
            MostrarMensajeEstado("Escribe el email del administrador.", TipoMensajeEstado.Aviso);
            return;
        }

        if (string.IsNullOrWhiteSpace(txtClave.Text))
        {
            MostrarMensajeEstado("Escribe el código OTP del correo (o pulsa Enviar código).", TipoMensajeEstado.Aviso);
            return;
        }

        try
        {
            // The coordinator URL is applied before the OTP call, so the sign-in targets the URL
            // that is in the text box at that moment.
            _gestor.ConfigurarCoordinador(txtUrlVps.Text.Trim());
            var ok = await _gestor.IniciarSesionConOtpAsync(txtUsuario.Text.Trim(), txtClave.Text.Trim());
            if (ok)
            {
                // The one-time code is cleared once it has been accepted.
                txtClave.Text = "";
                MostrarMensajeEstado("Sesión del coordinador iniciada.", TipoMensajeEstado.Ok, globo: true);
                ActualizarCredencialesCoordinadorEnUi();
                ActualizarUiSesionCoordinador();
                AplicarBloqueoPestanasPorSesionAdmin();
                AplicarSeccionEquiposEnUi();
                ActualizarIndicadoresEstado();
                await IniciarMonitorSiAplicaAsync();
            }
            else
                MostrarMensajeEstado("Código OTP incorrecto o expirado.", TipoMensajeEstado.Aviso);
        }
        catch (Exception ex)
        {
            MostrarMensajeEstado("Error login OTP: " + ex.Message, TipoMensajeEstado.Error);
        }
    }

    /// <summary>
    /// Checks only reachability. It builds a temporary ClienteCoordinador with an empty second
    /// argument and runs its health probe. The method stores nothing and does not touch the
    /// session.
    /// </summary>
    private async Task ProbarConexionCoordinadorAsync()
    {
        var url = txtUrlVps.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            MostrarMensajeEstado("Escribe la URL del coordinador.", TipoMensajeEstado.Aviso);
            return;
        }

        // URLs longer than 500 characters are rejected before any client is built.
        if (url.Length > 500)
        {
            MostrarMensajeEstado("URL del coordinador excesivamente larga.", TipoMensajeEstado.Aviso);
            return;
        }

        // The finally block runs on every exit, including the early return when the probe fails,
        // so ActualizarUiSesionCoordinador runs after each attempt.
        btnProbarConexion.Enabled = false;
        try
        {
            var cliente = new ClienteCoordinador(url, "");
            var ok = await cliente.ProbarSaludAsync();
            if (!ok)
            {
                MostrarMensajeEstado("El coordinador no respondió /salud correctamente.", TipoMensajeEstado.Aviso);
                return;
            }

            MostrarMensajeEstado("URL del coordinador alcanzable (/salud OK).", TipoMensajeEstado.Ok, globo: true);
        }
        catch (UriFormatException)
        {
            MostrarMensajeEstado("URL inválida. Ejemplo: http://203.0.113.10:8080", TipoMensajeEstado.Aviso);
        }
        catch (Exception ex)
        {
            MostrarMensajeEstado("Error al probar conexión: " + ex.Message, TipoMensajeEstado.Error);
        }
        finally
        {
            ActualizarUiSesionCoordinador();
        }
    }

    /// <summary>
    /// The flag is set on the calling thread. The buttons are then changed on the UI thread. Invoke
    /// is synchronous, so the buttons have been updated before this method returns. InvokeRequired
    /// is checked on btnConectarRed alone and applied to all three buttons.
    /// </summary>
    private void EstablecerConexionEnCurso(bool ocupada)
    {
        _conexionEnCurso = ocupada;
        if (btnConectarRed.InvokeRequired)
        {
            btnConectarRed.Invoke(new Action(() =>
            {
                btnConectarRed.Enabled = !ocupada;
                btnDesconectarRed.Enabled = !ocupada;
                btnReinstalarVpn.Enabled = !ocupada;
            }));
            return;
        }

        btnConectarRed.Enabled = !ocupada;
        btnDesconectarRed.Enabled = !ocupada;
        btnReinstalarVpn.Enabled = !ocupada;
    }

    private async Task ConectarRedAsync()
    {
        if (_conexionEnCurso)
        {
            MostrarMensajeEstado("Ya hay una conexión en curso. Espera unos segundos.", TipoMensajeEstado.Aviso);
            return;
        }

        // An incomplete hub configuration opens the assistant instead and returns before the flag
        // is set.
        if (!_gestor.Configuracion.Hub.EstaCompleto())
        {
            await MostrarAsistenteHubAsync();
            return;
        }

        try
        {
            // The flag is set before the first await, so a second click during the service check
            // is refused at the guard above. The finally clears the flag on every exit, including
            // the early return for blocking preconditions.
            EstablecerConexionEnCurso(true);
            await AsegurarServicioAntesDeConectarAsync();
            // Only preconditions marked Bloqueante go into the message, joined by " · ". For
            // example, two blocking entries A and B give "No se puede conectar la VPN: A · B".
            var precond = GestorTunelWireGuard.ValidarPrecondicionesConexion();
            if (!GestorTunelWireGuard.PuedeConectarTrasPrecondiciones(precond))
            {
                var msg = string.Join(" · ", precond
                    .Where(p => p.Bloqueante)
                    .Select(p => p.Mensaje));
                MostrarMensajeEstado("No se puede conectar la VPN: " + msg, TipoMensajeEstado.Aviso);
                return;
            }

            // While the Windows service is running, connecting is handed to the elevated
            // self-repair after the hub has been prepared. A false result only produces a "still
            // repairing" warning. When the service is not running, the hub is connected directly
            // and a UAC prompt is allowed.
            if (GestorServicioWindows.EstaEnEjecucion())
            {
                _gestor.PrepararHubParaReconexion();
                var ok = await GestorAutoreparacionElevada.SolicitarAutoreparacionHubAsync(_gestor, true);
                ActualizarListaLocal();
                await IniciarMonitorSiAplicaAsync();
                if (ok)
                {
                    MostrarMensajeEstado("Hub VPN conectado.", TipoMensajeEstado.Ok, globo: true);
                    return;
                }

                MostrarMensajeEstado(
                    "El servicio está reparando el túnel. Espere unos segundos y refresque.",
                    TipoMensajeEstado.Aviso);
            }
            else
            {
                await _gestor.ConectarHubAsync(permitirElevacionUac: true);
                ActualizarListaLocal();
                await IniciarMonitorSiAplicaAsync();
                MostrarMensajeEstado("Hub VPN conectado.", TipoMensajeEstado.Ok, globo: true);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged under "UI" and its message is shown unchanged.
            RegistroLogZalraRa.Excepcion("UI", ex, "Conectar hub desde bandeja");
            MostrarMensajeEstado(ex.Message, TipoMensajeEstado.Error);
        }
        finally
        {
            EstablecerConexionEnCurso(false);
        }
    }

    /// <summary>
    /// Does not consult _conexionEnCurso. During a connect or reset this button is disabled by
    /// EstablecerConexionEnCurso. Errors are only shown in the status bar.
    /// </summary>
    private async Task DesconectarRedAsync()
    {
        try
        {
            await _gestor.PararHubAsync();
            ActualizarListaLocal();
            MostrarMensajeEstado(
                "VPN desconectada. La configuración se conserva; use Conectar VPN para volver.",
                TipoMensajeEstado.Ok);
        }
        catch (Exception ex)
        {
            MostrarMensajeEstado("Error al desconectar: " + ex.Message, TipoMensajeEstado.Error);
        }
    }

    /// <summary>
    /// Shares the in-progress guard with connecting. The confirmation dialog defaults to its second
    /// button, so pressing Enter cancels.
    /// </summary>
    private async Task ReinstalarVpnAsync()
    {
        if (_conexionEnCurso)
        {
            MostrarMensajeEstado("Ya hay una operación VPN en curso. Espera unos segundos.", TipoMensajeEstado.Aviso);
            return;
        }

        var confirmar = MessageBox.Show(
            "Esta acción hará lo siguiente:\n\n" +
            "• Detener la reconexión automática\n" +
            "• Desinstalar el túnel WireGuard (RH_Hub)\n" +
            "• Borrar todos los archivos de túnel (ProgramData y WireGuard)\n" +
            "• Eliminar la configuración VPN guardada\n\n" +
            "Para usar otra configuración, pulse Conectar VPN y configure de nuevo.\n\n" +
            "Puede pedir permisos de administrador (UAC).\n\n" +
            "¿Desea continuar?",
            "Confirmar reset de VPN",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        // Any answer other than Yes, including closing the dialog, cancels the reset.
        if (confirmar != DialogResult.Yes)
            return;

        try
        {
            EstablecerConexionEnCurso(true);
            await AsegurarServicioAntesDeConectarAsync();
            // The hub is emptied before the monitor is stopped, and the local list is then rebuilt
            // from the configuration that remains.
            await _gestor.VaciarHubParaNuevaConfigAsync(true);
            _monitor.Detener();
            ActualizarListaLocal();
            MostrarMensajeEstado(
                "Túneles eliminados. Pulse Conectar VPN para cargar una nueva configuración.",
                TipoMensajeEstado.Ok,
                globo: true);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("UI", ex, "Reinstalar VPN desde bandeja");
            // The error text is shown both in the status bar and in a modal box. A missing-service
            // failure is replaced by a guidance message.
            var msg = MensajeErrorReinstalarVpn(ex);
            MostrarMensajeEstado(msg, TipoMensajeEstado.Error);
            MessageBox.Show(msg, "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            EstablecerConexionEnCurso(false);
        }
    }

    /// <summary>
    /// silencioso hides the no-session warning and the result message, but error messages are still
    /// shown.
    /// </summary>
    private async Task RefrescarPeersAsync(bool silencioso = false)
    {
        if (!TieneSesionCoordinador())
        {
            if (!silencioso)
                MostrarMensajeEstado(
                    "Inicia sesión en la pestaña Equipos antes de refrescar equipos.",
                    TipoMensajeEstado.Aviso,
                    pideSesionCoordinador: true);
            return;
        }

        try
        {
            // The current health of the RH_Hub tunnel is passed into the monitor's refresh. A
            // false return is reported as a refresh that is already in progress.
            var tunelOk = GestorTunelWireGuard.TunelSaludable("RH_Hub", _gestor.Configuracion.Hub.IpCliente);
            var ok = await _monitor.RefrescarAhoraAsync(tunelOk);
            if (!silencioso)
            {
                MostrarMensajeEstado(ok ? "Peers actualizados." : "Refresco en curso; inténtalo en unos segundos.",
                    ok ? TipoMensajeEstado.Ok : TipoMensajeEstado.Aviso);
            }
        }
        catch (HttpRequestException ex) when (EsErrorNoAutorizado(ex))
        {
            NotificarSesionCoordinadorExpirada();
        }
        catch (Exception ex)
        {
            MostrarMensajeEstado("Error al refrescar peers: " + ex.Message, TipoMensajeEstado.Error);
        }
    }

    /// <summary>
    /// Each check returns early with a warning: a selected row, a peer id in the row's Tag, a known
    /// peer that is not this machine, and a usable IP. Only SoloPing checks the VPN here. PingYSql
    /// and SoloSql go straight to the monitor.
    /// </summary>
    private async Task ProbarPeerSeleccionadoAsync(ModoPruebaPeer modo)
    {
        if (dgvRedes.SelectedRows.Count == 0)
        {
            MostrarMensajeEstado("Selecciona un equipo de la lista.", TipoMensajeEstado.Aviso);
            return;
        }

        var peerId = dgvRedes.SelectedRows[0].Tag as string;
        if (string.IsNullOrEmpty(peerId))
        {
            MostrarMensajeEstado("No se pudo identificar el equipo seleccionado.", TipoMensajeEstado.Aviso);
            return;
        }

        var peer = _monitor.Peers.FirstOrDefault(p => p.Id == peerId);
        if (peer == null || peer.EsPropio)
        {
            MostrarMensajeEstado("Selecciona un equipo remoto (no el tuyo).", TipoMensajeEstado.Aviso);
            return;
        }

        // IpAsignada is preferred, and IpVirtual is used when it is blank. The chosen value is
        // reduced to its host part by SoloHost.
        var ip = UtilidadesDireccionVpn.SoloHost(
            string.IsNullOrWhiteSpace(peer.IpAsignada) ? peer.IpVirtual : peer.IpAsignada);
        if (string.IsNullOrWhiteSpace(ip))
        {
            MostrarMensajeEstado("El equipo seleccionado no tiene IP asignada.", TipoMensajeEstado.Aviso);
            return;
        }

        if (modo == ModoPruebaPeer.PingYSql)
        {
            await _monitor.ProbarPeerAsync(peerId);
            return;
        }

        if (modo == ModoPruebaPeer.SoloPing)
        {
            if (!VpnActivaParaPruebasRed())
            {
                MostrarMensajeEstado(
                    "Conecta la red VPN (hub) antes de probar ping.",
                    TipoMensajeEstado.Aviso);
                return;
            }

            if (!ServicioPruebasRed.AbrirPingEnConsola(ip))
            {
                MostrarMensajeEstado(
                    $"No se pudo abrir la consola de ping hacia {ip}.",
                    TipoMensajeEstado.Error);
                return;
            }

            MostrarMensajeEstado(
                $"Ping en consola hacia {ip} (cierra la ventana cmd al terminar).",
                TipoMensajeEstado.Info);
            // The grid ping update is not awaited. Its exceptions are caught inside the helper,
            // because nothing observes the discarded task.
            _ = ActualizarPingPeerEnGrillaAsync(peerId);
            return;
        }

        if (modo == ModoPruebaPeer.SoloSql)
        {
            await _monitor.ProbarServiciosPeerAsync(peerId);
        }
    }

    /// <summary>
    /// Any exception is logged as a warning under "PruebaRed" and swallowed. Its caller discards
    /// the task.
    /// </summary>
    private async Task ActualizarPingPeerEnGrillaAsync(string peerId)
    {
        try
        {
            await _monitor.ProbarSoloPingAsync(peerId);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("PruebaRed", "Refresco ping en grilla: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true at the first connected network whose interface is healthy. Otherwise it falls
    /// back to the RH_Hub tunnel with the hub client IP, and only when the hub configuration is
    /// complete.
    /// </summary>
    private bool VpnActivaParaPruebasRed()
    {
        foreach (var red in _gestor.Configuracion.Redes.Where(r => r.Conectada))
        {
            if (GestorTunelWireGuard.TunelSaludable(red.NombreInterfaz, red.IpVirtual))
                return true;
        }

        return _gestor.Configuracion.Hub.EstaCompleto() &&
               GestorTunelWireGuard.TunelSaludable("RH_Hub", _gestor.Configuracion.Hub.IpCliente);
    }

    /// <summary>
    /// Does nothing unless a persistent service is configured and the service is not operational.
    /// The blocking provisioning runs on a pool thread so the UI stays responsive, and it may
    /// elevate. Failures are logged and swallowed, so the caller's connect or reset goes on
    /// regardless.
    /// </summary>
    private async Task AsegurarServicioAntesDeConectarAsync()
    {
        if (!_gestor.Configuracion.ServicioPersistente)
            return;
        if (GestorAprovisionamientoServicio.VerificarEstado().Operativo)
            return;

        try
        {
            await Task.Run(() => GestorAprovisionamientoServicio.AsegurarOperativo(
                Application.ExecutablePath,
                _gestor.Configuracion.ModoPermisos,
                elevarSiFalla: true));
            ActualizarSemaforoServicioBandeja();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Sistema", ex.Message);
        }
    }

    /// <summary>
    /// Recognizes the missing-service error by its Spanish or English text, ignoring case. Any
    /// other message is returned unchanged, and a null message becomes an empty string.
    /// </summary>
    private static string MensajeErrorReinstalarVpn(Exception ex)
    {
        var msg = ex.Message ?? "";
        if (msg.Contains("no existe como servicio instalado", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("does not exist as an installed service", StringComparison.OrdinalIgnoreCase))
        {
            return
                "El servicio del túnel WireGuard (RH_Hub) no estaba registrado al reinstalar.\n\n" +
                "Espere unos segundos e inténtelo de nuevo. Si persiste: menú de bandeja → Reiniciar servicio, " +
                "o Sistema → Diagnóstico → Reparar.";
        }

        return msg;
    }

    /// <summary>
    /// Falls back to a fixed default URL when normalization gives null or an empty string.
    /// </summary>
    private static string ObtenerUrlCoordinadorEnUi(string urlGuardada)
    {
        var normalizada = GestorRedes.NormalizarUrlCoordinador(urlGuardada);
        if (!string.IsNullOrEmpty(normalizada))
            return normalizada;
        return "http://203.0.113.10:8080";
    }

    private async Task AbrirDiagnosticoAsync()
    {
        // The dialog gets a delegate rather than the text, so it reads txtClave each time it asks
        // for the value.
        using var dialogo = new DialogoDiagnostico(_gestor, () => txtClave.Text);
        dialogo.ShowDialog(this);
        ActualizarListaLocal();
        // Peers are refreshed silently after the dialog closes, and only when some network is
        // marked connected.
        if (_gestor.Configuracion.Redes.Any(r => r.Conectada))
            await RefrescarPeersAsync(silencioso: true);
    }

    private async Task AbrirPruebasRapidasAsync()
    {
        using var dialogo = new DialogoPruebasRapidas(_gestor);
        dialogo.ShowDialog(this);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The list holds at most one line. It is cleared and refilled only when the text changes, so
    /// the selection is not reset without need. For example, with an empty list and a null line,
    /// both sides compare as null and the second condition is false, so nothing changes.
    /// </summary>
    private void ActualizarListaLocal()
    {
        var linea = ConstruirLineaTunelLocal();

        if (!string.Equals(
                lstMisRedes.Items.Count == 1 ? lstMisRedes.Items[0]?.ToString() : null,
                linea,
                StringComparison.Ordinal)
            || linea == null && lstMisRedes.Items.Count > 0)
        {
            lstMisRedes.Items.Clear();
            if (linea != null)
                lstMisRedes.Items.Add(linea);
        }

        // The single entry is selected when nothing is selected.
        if (lstMisRedes.Items.Count > 0 && lstMisRedes.SelectedIndex < 0)
            lstMisRedes.SelectedIndex = 0;

        // The monitor is told about the local tunnel state after the list is up to date.
        _monitor.ActualizarEstadoTunelLocal();
    }

    /// <summary>
    /// Looks for the network with RedId "hub-vps" and takes the hub client IP when its IpVirtual is
    /// blank. A connected and healthy tunnel reads "conectada", connected but unhealthy reads
    /// "reconectando", and anything else reads "desconectada". With no such entry, a complete hub
    /// configuration still gives a disconnected line. Otherwise null is returned and the list stays
    /// empty.
    /// </summary>
    private string? ConstruirLineaTunelLocal()
    {
        var tunel = _gestor.Configuracion.Redes.FirstOrDefault(r => r.RedId == "hub-vps");
        if (tunel != null)
        {
            var ipTunel = string.IsNullOrWhiteSpace(tunel.IpVirtual)
                ? _gestor.Configuracion.Hub.IpCliente
                : tunel.IpVirtual;
            var tunelSano = tunel.Conectada &&
                             GestorTunelWireGuard.TunelSaludable("RH_Hub", ipTunel);
            var estado = tunelSano ? "conectada" : tunel.Conectada ? "reconectando" : "desconectada";
            return $"RH_Hub · {ipTunel} — {estado}";
        }

        if (_gestor.Configuracion.Hub.EstaCompleto())
            return $"RH_Hub · {_gestor.Configuracion.Hub.IpCliente} — desconectada";

        return null;
    }

    private void AplicarEstiloVisualInicial()
    {
        EstiloVisual.AplicarFormulario(this);

        panelEncabezado.Configurar("ZalraRa", "Panel de control");
        lblVersion.Text = "v" + GestorActualizaciones.ObtenerVersionLocal();
        EstiloVisual.AplicarEstiloGrid(dgvRedes, true);
        EstiloVisual.CentrarColumnasPrueba(dgvRedes, colPing);
        EstiloVisual.AplicarBotonPrimario(btnConectarRed);
        EstiloVisual.AplicarBotonPrimario(btnIniciarSesion);
        EstiloVisual.AplicarBotonSecundario(btnEnviarOtp);
        EstiloVisual.AplicarBotonSecundario(btnDesconectarRed);
        EstiloVisual.AplicarBotonSecundario(btnReinstalarVpn);
        EstiloVisual.AplicarBotonSecundario(btnProbarConexion);
        EstiloVisual.AplicarBotonSecundario(btnFirewallLocal);
        pnlEstadoTarjeta.BackColor = EstiloVisual.FondoTarjeta;
        ActualizarIndicadoresEstado();
        MostrarMensajeEstado("Listo", TipoMensajeEstado.Info);
    }

    /// <summary>
    /// Off the UI thread it posts itself with BeginInvoke, which does not wait.
    /// _barraPideSesionCoordinador is overwritten on every call, so a later message without the
    /// flag clears it. The tray balloon is shown only when globo is true.
    /// </summary>
    private void MostrarMensajeEstado(
        string mensaje,
        TipoMensajeEstado tipo = TipoMensajeEstado.Info,
        bool globo = false,
        bool pideSesionCoordinador = false)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => MostrarMensajeEstado(mensaje, tipo, globo, pideSesionCoordinador));
            return;
        }

        _barraPideSesionCoordinador = pideSesionCoordinador;
        AyudaNotificacionUi.Mostrar(lblMensajeEstado, mensaje, tipo);
        if (globo)
            MostrarGloboBandeja("ZalraRa", mensaje);
    }

    private void ActualizarIndicadoresEstado()
    {
        // "Connected" here only means that a token is stored. No request is made to the
        // coordinator.
        var coordSesion = !string.IsNullOrEmpty(_gestor.Configuracion.Token);
        lblEstadoCoordinador.Text = coordSesion ? "Coordinador: conectado" : "Coordinador: sin sesión";
        lblEstadoCoordinador.ForeColor = coordSesion ? EstiloVisual.Ok : EstiloVisual.Aviso;

        lblEstadoClaveLocal.Text = _sesionAdmin.EstaActiva ? "Config: desbloqueada" : "Config: bloqueada";
        lblEstadoClaveLocal.ForeColor = _sesionAdmin.EstaActiva ? EstiloVisual.Ok : EstiloVisual.Texto;
    }

    /// <summary>
    /// Null arguments fall back to the last recorded tray state and a live service query. Any state
    /// not listed shows "Sin conexión VPN".
    /// </summary>
    private void ActualizarEncabezado(EstadoBandeja? estadoRed = null, EstadoServicioPersistente? servicio = null)
    {
        var red = estadoRed ?? _ultimoEstadoBandeja;
        var svc = servicio ?? GestorServicioWindows.ConsultarEstado();
        var estadoTunel = red switch
        {
            EstadoBandeja.Alcanzable => "Red VPN activa — servicios OK",
            EstadoBandeja.PeersEnLinea => "Red VPN activa — peers en línea",
            EstadoBandeja.TunelActivo => "Túnel VPN activo",
            EstadoBandeja.TunelDetenido => "Túnel detenido — reconectar",
            EstadoBandeja.LatidoSinTunel => "Latidos sin VPN completa",
            EstadoBandeja.Error => "Error de conexión",
            _ => "Sin conexión VPN"
        };
        var semaforo = AyudaIconoBandeja.TextoSemaforoServicio(svc);
        panelEncabezado.ActualizarSubtitulo(estadoTunel + " · Servicio: " + semaforo);
    }

    private void ActualizarBadgeConexion(EstadoBandeja estado)
    {
        // LatidoSinTunel still counts as connected for the badge, even though the header
        // reports it as heartbeats without a full VPN.
        var activo = estado is EstadoBandeja.TunelActivo or EstadoBandeja.Alcanzable or EstadoBandeja.PeersEnLinea or EstadoBandeja.LatidoSinTunel;
        // Every other state, Error included, shows as disconnected.
        lblBadgeConexion.Text = activo ? "Conectado" : "Desconectado";
        lblBadgeConexion.BackColor = activo ? EstiloVisual.Ok : EstiloVisual.Error;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close or an Application.Exit call is cancelled and the window is hidden, unless
        // an admin has authorized closing. Other close reasons, such as a Windows shutdown, go on
        // to close the form.
        if (!_cierreAutorizadoPorAdmin && (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.ApplicationExitCall))
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }
}
