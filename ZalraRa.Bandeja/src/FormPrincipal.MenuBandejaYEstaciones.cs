/*
 * Builds and maintains the tray context menu, and handles the hub station actions on the main
 * form. Opening the menu first shows cached service and Windows-startup state, then starts a
 * background refresh; a generation counter stops stale results from overwriting newer ones, and
 * results are applied on the UI thread. Starting, stopping and installing the service run off the
 * UI thread, then refresh the tray icon and menu. Opening the panel and other admin actions need
 * an active admin session or the local key. Selected-row station actions read the station id from
 * the grid row's Tag, require a hub-inventory peer, and send unauthorized errors to the
 * session-expired notice.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Net.Http;
using System.Runtime.Versioning;
using Microsoft.Win32;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

/// <summary>Panel ZalraRa: el arranque normal abre en <see cref="tabInicio"/>; coordinador/mapa solo con clave admin.</summary>
public partial class FormPrincipal : Form
{
    /// <summary>
    /// Menu items are kept in fields so later methods can change their Visible, Enabled and Text
    /// each time the menu opens. Async work is awaited inside the click lambdas, so a click returns
    /// to the message loop while the work continues.
    /// </summary>
    private ContextMenuStrip CrearMenuBandeja()
    {
        var menu = new ContextMenuStrip();

        _itemAbrirPanel = new ToolStripMenuItem("Abrir panel de control…", null, (_, _) => AbrirVentanaComoAdmin());
        menu.Items.Add(_itemAbrirPanel);

        _itemVerEquipos = new ToolStripMenuItem("Ver equipos en red", null, (_, _) => AbrirVentanaEnPestaña(tabCoordinador));
        menu.Items.Add(_itemVerEquipos);

        menu.Items.Add(new ToolStripSeparator());

        // Disabled so it acts as a status label; AplicarEstadoServicioEnMenu sets its text and
        // colour.
        _itemServicioEstado = new ToolStripMenuItem("● ZalraRaServicio: …") { Enabled = false };
        menu.Items.Add(_itemServicioEstado);

        _itemServicioArrancar = new ToolStripMenuItem("Arrancar servicio", null, async (_, _) => await ArrancarServicioDesdeBandejaAsync());
        menu.Items.Add(_itemServicioArrancar);

        _itemServicioDetener = new ToolStripMenuItem("Detener servicio", null, async (_, _) => await DetenerServicioDesdeBandejaAsync());
        menu.Items.Add(_itemServicioDetener);

        _itemServicioInstalar = new ToolStripMenuItem("Instalar servicio persistente…", null, async (_, _) => await InstalarServicioDesdeBandejaAsync());
        menu.Items.Add(_itemServicioInstalar);

        menu.Items.Add(new ToolStripSeparator());

        // This item is not stored in a field, so nothing toggles it and it is always shown.
        menu.Items.Add("Refrescar estado", null, async (_, _) => await RefrescarPeersAsync(false));

        // The version is read when the menu is built and again on each opening through
        // TextoMenuBuscarActualizaciones, so both labels use the same format.
        _itemBuscarActualizaciones = new ToolStripMenuItem(
            "Buscar actualizaciones… (v" + GestorActualizaciones.ObtenerVersionLocal() + ")",
            null,
            async (_, _) => await BuscarActualizacionesManualAsync());
        menu.Items.Add(_itemBuscarActualizaciones);

        _itemRepararInicioWindows = new ToolStripMenuItem(
            "Reparar inicio con Windows (administrador)…",
            null,
            async (_, _) => await RepararInicioWindowsDesdeUiAsync());
        menu.Items.Add(_itemRepararInicioWindows);

        menu.Items.Add(new ToolStripSeparator());

        _itemCerrarSesion = new ToolStripMenuItem("Bloquear configuración", null, (_, _) => CerrarSesionAdmin());
        menu.Items.Add(_itemCerrarSesion);

        _itemTerminarPrograma = new ToolStripMenuItem("Terminar programa", null, async (_, _) => await SalirAplicacionAsync());
        menu.Items.Add(_itemTerminarPrograma);

        // Opening fires before the menu is drawn, so visibility and state are set before the user
        // sees them.
        menu.Opening += (_, _) => ActualizarMenuBandejaAlAbrir();

        return menu;
    }

    private static string TextoMenuBuscarActualizaciones() =>
        "Buscar actualizaciones… (v" + GestorActualizaciones.ObtenerVersionLocal() + ")";

    /// <summary>Respuesta inmediata; el estado del servicio SCM se consulta en segundo plano.</summary>
    private void ActualizarMenuBandejaAlAbrir()
    {
        if (_itemBuscarActualizaciones != null)
            _itemBuscarActualizaciones.Text = TextoMenuBuscarActualizaciones();

        ActualizarVisibilidadSesionEnMenu();
        // Uses the cached values so the menu appears without waiting on a service query; the
        // scheduled refresh corrects them afterwards.
        AplicarEstadoServicioEnMenu(_cacheEstadoServicioMenu);
        AplicarEstadoInicioWindowsEnMenu(_cacheInicioWindowsCompleto);
        ProgramarRefrescoPesadoMenuBandeja();
    }

    /// <summary>
    /// Synchronous counterpart of the opening path: it queries service and startup state on the
    /// calling thread, with no cache and no generation check.
    /// </summary>
    private void ActualizarMenuBandeja()
    {
        if (_itemBuscarActualizaciones != null)
            _itemBuscarActualizaciones.Text = TextoMenuBuscarActualizaciones();

        ActualizarVisibilidadSesionEnMenu();
        ActualizarMenuServicioWindows();
        ActualizarMenuInicioWindowsEnBandeja();
    }

    private void ProgramarRefrescoPesadoMenuBandeja()
    {
        // Each call bumps the generation, and a result is applied only if its generation is still
        // current. Example: two quick openings get generations 5 and 6; if the query for 5
        // finishes last, the field holds 6 and that result is dropped.
        var gen = Interlocked.Increment(ref _generacionRefrescoMenuBandeja);
        // These values are read on the UI thread before Task.Run, so the background lambda never
        // touches form state.
        var sesionAdmin = _sesionAdmin.EstaActiva;
        // Falls back to the running executable's path when the resolver returns null.
        var rutaBandeja = GestorInicioWindows.ResolverRutaBandejaEjecutable(Application.ExecutablePath) ?? Application.ExecutablePath;
        var minimizado = _gestor.Configuracion.IniciarMinimizado;

        _ = Task.Run(() =>
            {
                var estado = GestorServicioWindows.ConsultarEstado();
                // Without an admin session the startup diagnosis is skipped, so null leaves the
                // startup cache and menu item as they were.
                bool? inicioCompleto = null;
                if (sesionAdmin)
                    inicioCompleto = GestorInicioWindows.Diagnosticar(rutaBandeja, minimizado).Completo;
                return (estado, inicioCompleto);
            })
            .ContinueWith(
                t =>
                {
                    // The continuation runs on the thread pool (TaskScheduler.Default). This check
                    // avoids posting to a disposed form or applying an outdated result.
                    if (IsDisposed || gen != _generacionRefrescoMenuBandeja)
                        return;
                    if (t.IsFaulted)
                    {
                        // A failed query is only logged; the menu keeps its cached values.
                        RegistroLogZalraRa.Aviso("Bandeja", "Refresco menú tray: " + t.Exception?.GetBaseException().Message);
                        return;
                    }

                    var (estado, inicioCompleto) = t.Result;
                    // The form can be disposed between the check and BeginInvoke, which then
                    // throws ObjectDisposedException; that case is ignored.
                    try
                    {
                        BeginInvoke(() =>
                        {
                            // Checked again on the UI thread because another refresh or disposal
                            // may have happened while the call was queued.
                            if (IsDisposed || gen != _generacionRefrescoMenuBandeja)
                                return;
                            _cacheEstadoServicioMenu = estado;
                            AplicarEstadoServicioEnMenu(estado);
                            if (inicioCompleto.HasValue)
                            {
                                var completo = inicioCompleto.Value;
                                _cacheInicioWindowsCompleto = completo;
                                AplicarEstadoInicioWindowsEnMenu(completo);
                            }
                        });
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                },
                TaskScheduler.Default);
    }

    private void ActualizarMenuServicioWindows()
    {
        AplicarEstadoServicioEnMenu(GestorServicioWindows.ConsultarEstado());
    }

    /// <summary>
    /// Maps service state to the items. Running hides Arrancar and shows Detener. NoInstalado shows
    /// Arrancar disabled, hides Detener, and shows Instalar, enabled only if the service executable
    /// exists. Any other state shows Arrancar enabled and hides Detener and Instalar.
    /// </summary>
    private void AplicarEstadoServicioEnMenu(EstadoServicioPersistente estado)
    {
        _cacheEstadoServicioMenu = estado;
        if (_itemServicioEstado != null)
        {
            _itemServicioEstado.Text = AyudaIconoBandeja.TextoMenuServicio(estado);
            _itemServicioEstado.ForeColor = AyudaIconoBandeja.ColorSemaforo(estado);
        }

        if (_itemServicioArrancar != null)
        {
            _itemServicioArrancar.Visible = estado != EstadoServicioPersistente.EnEjecucion;
            _itemServicioArrancar.Enabled = estado != EstadoServicioPersistente.NoInstalado;
        }

        if (_itemServicioDetener != null)
            _itemServicioDetener.Visible = estado == EstadoServicioPersistente.EnEjecucion;

        if (_itemServicioInstalar != null)
        {
            _itemServicioInstalar.Visible = estado == EstadoServicioPersistente.NoInstalado;
            _itemServicioInstalar.Enabled = GestorServicioWindows.ExisteEjecutableServicio();
        }
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke. It queries
    /// the service synchronously and reuses the last network state, so only the service part of the
    /// icon changes.
    /// </summary>
    private void ActualizarSemaforoServicioBandeja()
    {
        if (IsDisposed || iconoBandeja == null)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(ActualizarSemaforoServicioBandeja);
            return;
        }

        var servicio = GestorServicioWindows.ConsultarEstado();
        AplicarIconoBandeja(_ultimoEstadoBandeja, servicio);
        ActualizarMenuServicioWindows();
    }

    private void OnPreferenciasSistemaCambiadas(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only General-category preference changes redraw the icon; other categories are ignored.
        if (e.Category == UserPreferenceCategory.General)
            ActualizarSemaforoServicioBandeja();
    }

    private void OnPantallaCambiada(object? sender, EventArgs e) => ActualizarSemaforoServicioBandeja();

    /// <summary>
    /// Stores the network state for later service-only redraws. The tooltip is set before
    /// iconoBandeja.Text is read, so the status label mirrors the new tooltip, with line breaks
    /// shown as " · ".
    /// </summary>
    private void AplicarIconoBandeja(EstadoBandeja estadoRed, EstadoServicioPersistente servicio)
    {
        _ultimoEstadoBandeja = estadoRed;
        iconoBandeja.Icon = AyudaIconoBandeja.ObtenerIcono(estadoRed, servicio);
        AplicarTextoTooltipBandeja();

        lblEstado.Text = iconoBandeja.Text.Replace("\n", " · ");
        ActualizarBadgeConexion(estadoRed);
        ActualizarEncabezado(estadoRed, servicio);
    }

    /// <summary>
    /// Asks for no local admin key; it passes permitirUac: true to the start call. The icon and
    /// menu are refreshed whether or not the start succeeded.
    /// </summary>
    private async Task ArrancarServicioDesdeBandejaAsync()
    {
        MostrarGloboBandeja("ZalraRa", "Arrancando ZalraRaServicio…");
        var ok = await Task.Run(() => GestorServicioWindows.Iniciar(permitirUac: true));
        ActualizarSemaforoServicioBandeja();
        if (ok)
        {
            MostrarGloboBandeja("ZalraRa", "ZalraRaServicio en ejecución.");
            // On success only servicioPersistente is switched to true; the other three preferences
            // are written back unchanged, and the UI is reloaded from them.
            _gestor.GuardarPreferenciasInicio(
                _gestor.Configuracion.IniciarConWindows,
                _gestor.Configuracion.IniciarMinimizado,
                servicioPersistente: true,
                _gestor.Configuracion.ReconexionAutomatica);
            CargarPreferenciasInicioEnUi();
        }
        else
        {
            MostrarGloboBandeja("ZalraRa", "No se pudo arrancar. Ejecute como administrador.");
        }
    }

    private async Task DetenerServicioDesdeBandejaAsync()
    {
        // Stopping needs the local admin key, checked before any balloon or service call.
        if (!VerificarAdmin())
            return;

        MostrarGloboBandeja("ZalraRa", "Deteniendo ZalraRaServicio…");
        var ok = await Task.Run(() => GestorServicioWindows.Parar(permitirUac: true));
        ActualizarSemaforoServicioBandeja();
        MostrarGloboBandeja("ZalraRa", ok ? "ZalraRaServicio detenido." : "No se pudo detener (¿admin?).");
    }

    /// <summary>Instala el SCM si falta y ConfigZalraRa pide servicio persistente.</summary>
    private async Task IntentarInstalarServicioPersistenteSiFaltaAsync()
    {
        // Does nothing unless the configuration asks for the persistent service.
        if (!_gestor.Configuracion.ServicioPersistente)
            return;

        var estado = GestorAprovisionamientoServicio.VerificarEstado();
        if (estado.Operativo)
            return;

        // Without the service executable next to this program, install is skipped silently.
        if (!GestorServicioWindows.ExisteEjecutableServicio(Application.ExecutablePath))
            return;

        MostrarGloboBandeja("ZalraRa", "Instalando ZalraRaServicio (UAC)…");
        // InvalidOperationException messages are logged and shown in a balloon; other exceptions
        // are only logged. The icon is refreshed in every path, but a false result shows no
        // balloon.
        try
        {
            var ok = await Task.Run(() => GestorAprovisionamientoServicio.InstalarYArrancar(
                rutaBandejaEjecutable: Application.ExecutablePath,
                modoPermisos: _gestor.Configuracion.ModoPermisos,
                elevarSiHaceFalta: true));
            ActualizarSemaforoServicioBandeja();
            if (ok)
                MostrarGloboBandeja("ZalraRa", "ZalraRaServicio instalado.");
        }
        catch (InvalidOperationException ex)
        {
            RegistroLogZalraRa.Aviso("Sistema", ex.Message);
            ActualizarSemaforoServicioBandeja();
            MostrarGloboBandeja("ZalraRa", ex.Message);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("Sistema", ex, "Instalar servicio persistente al arranque");
            ActualizarSemaforoServicioBandeja();
        }
    }

    private async Task InstalarServicioDesdeBandejaAsync()
    {
        // Before installing, the user is warned if the service executable cannot be found.
        if (!GestorServicioWindows.ExisteEjecutableServicio())
        {
            // The tray menu is closed first so it does not stay open behind the modal message box.
            CerrarMenuBandejaAntesDeDialogo();
            MessageBox.Show(
                "No se encuentra ZalraRa.Servicio.exe.\n\n" +
                "Compile con «compilar y lanzar Bandeja» o use el instalador oficial.",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        MostrarGloboBandeja("ZalraRa", "Instalando servicio (acepte UAC)…");
        var ok = await Task.Run(() => GestorServicioWindows.InstalarDesdeBandeja(
            Application.ExecutablePath,
            modoPermisos: _gestor.Configuracion.ModoPermisos));
        ActualizarSemaforoServicioBandeja();
        if (ok)
        {
            // A successful install records the same preferences as a successful start:
            // servicioPersistente true, the rest unchanged.
            _gestor.GuardarPreferenciasInicio(
                _gestor.Configuracion.IniciarConWindows,
                _gestor.Configuracion.IniciarMinimizado,
                servicioPersistente: true,
                _gestor.Configuracion.ReconexionAutomatica);
            CargarPreferenciasInicioEnUi();
            MostrarGloboBandeja("ZalraRa", "Servicio instalado y en ejecución.");
        }
        else
        {
            MostrarGloboBandeja("ZalraRa", "Instalación cancelada o fallida.");
        }
    }

    private void AbrirVentanaComoAdmin()
    {
        AbrirVentanaEnPestaña(tabInicio);
    }

    /// <summary>
    /// Continues if a session is active or the key prompt succeeds; otherwise the window stays
    /// hidden. The window is shown and restored before the tab is selected, then brought to the
    /// front and focused.
    /// </summary>
    private void AbrirVentanaEnPestaña(TabPage pestaña)
    {
        if (!_sesionAdmin.EstaActiva && !PedirClaveAdmin("Ingresa la clave local de configuración para abrir el panel."))
            return;

        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        SeleccionarPestaña(pestaña);
        BringToFront();
        Activate();
    }

    private void ActualizarMenuSesionEInicioWindows()
    {
        ActualizarVisibilidadSesionEnMenu();
        ActualizarMenuInicioWindowsEnBandeja();
    }

    /// <summary>
    /// Lock, view computers and repair-startup are shown only while the admin session is active;
    /// items that are not created yet are skipped.
    /// </summary>
    private void ActualizarVisibilidadSesionEnMenu()
    {
        if (_itemCerrarSesion != null)
            _itemCerrarSesion.Visible = _sesionAdmin.EstaActiva;
        if (_itemVerEquipos != null)
            _itemVerEquipos.Visible = _sesionAdmin.EstaActiva;
        if (_itemRepararInicioWindows != null)
            _itemRepararInicioWindows.Visible = _sesionAdmin.EstaActiva;
    }

    private async Task MostrarAsistenteHubAsync()
    {
        if (!VerificarAdmin())
            return;

        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();

        using var dialogo = new DialogoConfiguracionHub(_gestor, _gestor.Configuracion.Hub);
        // Cancelling the wizard, or OK with no result, leaves the configuration untouched.
        if (dialogo.ShowDialog(this) != DialogResult.OK || dialogo.HubResultado == null)
            return;

        _wizardCompletadoEstaSesion = true;

        // The hub config is saved first, then the admin session is rebound to the updated
        // configuration, then permissions are applied.
        _gestor.GuardarConfigHub(dialogo.HubResultado);
        _sesionAdmin.VincularConfig(_gestor.Configuracion);
        GestorPermisosProgramData.AplicarPermisosBurbuja();
        try
        {
            EstablecerConexionEnCurso(true);
            await AsegurarServicioAntesDeConectarAsync();
            await _gestor.ConectarHubAsync(true);
            ActualizarListaLocal();
            await IniciarMonitorSiAplicaAsync();
            MostrarGloboBandeja("ZalraRa", "Hub VPN conectado.");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("UI", ex, "Conectar hub tras asistente");
            MostrarMensajeEstado(ex.Message, TipoMensajeEstado.Error, false, false);
        }
        finally
        {
            EstablecerConexionEnCurso(false);
        }

        await AplicarPersistenciaInicioTrasPrimerArranqueAsync();
    }

    private async Task ConectarHubSiNecesarioAsync()
    {
        // Skips when a connection is already running or an elevated tunnel operation is in
        // progress, which prevents overlapping attempts.
        if (_conexionEnCurso || GestorTunelElevado.HayOperacionEnCurso())
            return;
        if (!_gestor.Configuracion.Hub.EstaCompleto())
            return;

        try
        {
            // Mask migration failures are ignored so the connection attempt still goes ahead.
            await _gestor.MigrarMascaraAddressHubSiObsoletaAsync(true);
        }
        catch
        {
        }

        // A healthy hub tunnel needs no reconnect; only the local list is refreshed.
        if (GestorTunelWireGuard.TunelSaludable("RH_Hub", _gestor.Configuracion.Hub.IpCliente))
        {
            ActualizarListaLocal();
            return;
        }

        try
        {
            EstablecerConexionEnCurso(true);
            await AsegurarServicioAntesDeConectarAsync();
            await _gestor.ConectarHubAsync(true);
            ActualizarListaLocal();
            await IniciarMonitorSiAplicaAsync();
        }
        catch (HttpRequestException ex) when (EsErrorNoAutorizado(ex))
        {
            NotificarSesionCoordinadorExpirada();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("UI", ex, "Conectar hub automático");
            MostrarMensajeEstado(ex.Message, TipoMensajeEstado.Error);
        }
        finally
        {
            EstablecerConexionEnCurso(false);
        }
    }

    private async Task IniciarMonitorSiAplicaAsync()
    {
        // Runs only with a coordinator session. It starts the monitor, then refreshes at once,
        // passing whether the hub tunnel is healthy. Errors other than unauthorized go up to the
        // caller.
        if (!TieneSesionCoordinador())
            return;

        _monitor.Iniciar();
        var hubConectado = GestorTunelWireGuard.TunelSaludable("RH_Hub", _gestor.Configuracion.Hub.IpCliente);
        try
        {
            await _monitor.RefrescarAhoraAsync(hubConectado);
        }
        catch (HttpRequestException httpEx) when (EsErrorNoAutorizado(httpEx))
        {
            NotificarSesionCoordinadorExpirada();
        }
    }

    private async Task AbrirAltaEstacionHubAsync()
    {
        // Creating a station needs a coordinator token; without one the user is pointed to the
        // Equipos tab.
        if (string.IsNullOrWhiteSpace(_gestor.Configuracion.Token))
        {
            MostrarMensajeEstado(
                "Inicia sesión en la pestaña Equipos antes de dar de alta estaciones.",
                TipoMensajeEstado.Aviso,
                false,
                true);
            return;
        }

        using var dialogo = new DialogoAltaEstacionHub(_inventarioHub, _gestor.Configuracion.AliasEquipo);
        if (dialogo.ShowDialog(this) != DialogResult.OK || dialogo.AltaResultado == null)
            return;

        // The station's conf is stored under its id before the list is refreshed. Refresh errors
        // other than unauthorized are not caught here and go up to the caller.
        AlmacenConfEstacionesHub.Guardar(dialogo.AltaResultado.Estacion.Id, dialogo.AltaResultado);
        try
        {
            await RefrescarListaEquiposTrasCambioAsync();
            MostrarMensajeEstado("Estación creada.", TipoMensajeEstado.Ok);
        }
        catch (Exception ex) when (EsErrorNoAutorizado(ex))
        {
            NotificarSesionCoordinadorExpirada();
        }
    }

    private void ExportarConfEstacionHub()
    {
        if (dgvRedes.SelectedRows.Count == 0)
        {
            MostrarMensajeEstado("Selecciona una estación de la lista.", TipoMensajeEstado.Aviso);
            return;
        }

        // The grid row's Tag holds the station id. The matching monitor peer must be a
        // hub-inventory entry, which excludes other rows.
        var estacionId = dgvRedes.SelectedRows[0].Tag as string;
        var peer = _monitor.Peers.FirstOrDefault(p => p.Id == estacionId);
        if (string.IsNullOrEmpty(estacionId) || peer is not { EsInventarioHub: true })
        {
            MostrarMensajeEstado(
                "Selecciona una estación del inventario hub.",
                TipoMensajeEstado.Aviso);
            return;
        }

        // Export builds its data locally from the configuration and the peer; the dialog result is
        // not used.
        var datos = GestorExportacionConfHub.ObtenerDatos(_gestor, peer);
        using var dlg = new DialogoExportarConfEstacion(peer.Nombre, datos);
        dlg.ShowDialog(this);
    }

    private async Task EditarAliasEstacionHubAsync()
    {
        if (dgvRedes.SelectedRows.Count == 0)
        {
            MostrarMensajeEstado("Selecciona una estación de la lista.", TipoMensajeEstado.Aviso);
            return;
        }

        var estacionId = dgvRedes.SelectedRows[0].Tag as string;
        var peer = _monitor.Peers.FirstOrDefault(p => p.Id == estacionId);
        if (string.IsNullOrEmpty(estacionId) || peer is not { EsInventarioHub: true })
        {
            MostrarMensajeEstado("Selecciona una estación del inventario hub.", TipoMensajeEstado.Aviso);
            return;
        }

        // The dialog shows the host name if there is one, otherwise the peer name.
        var nombreEquipo = string.IsNullOrWhiteSpace(peer.NombreHost) ? peer.Nombre : peer.NombreHost;
        using var dialogo = new DialogoEditarAliasEstacion(nombreEquipo, peer.Alias);
        if (dialogo.ShowDialog(this) != DialogResult.OK)
            return;

        var alias = dialogo.AliasResultado;
        // Invalid aliases are rejected before any server call, so nothing is changed remotely.
        if (!UtilidadesNombrePeer.EsAliasValido(alias))
        {
            MostrarMensajeEstado("Alias inválido: evita paréntesis y barras (máx. 40 caracteres).", TipoMensajeEstado.Aviso);
            return;
        }

        try
        {
            // The server is updated first. Only for this machine's own station is the alias also
            // saved locally, so a server error leaves local config unchanged.
            await _inventarioHub.ActualizarAliasAsync(estacionId, alias);
            if (peer.EsPropio)
                _gestor.GuardarAliasEquipo(alias);
            await RefrescarListaEquiposTrasCambioAsync();
            MostrarMensajeEstado("Alias actualizado.", TipoMensajeEstado.Ok);
        }
        catch (Exception ex) when (EsErrorNoAutorizado(ex))
        {
            NotificarSesionCoordinadorExpirada();
        }
        catch (Exception ex)
        {
            MostrarMensajeEstado("Error al guardar alias: " + ex.Message, TipoMensajeEstado.Error);
        }
    }

    private async Task EliminarEstacionHubAsync()
    {
        if (dgvRedes.SelectedRows.Count == 0)
        {
            MostrarMensajeEstado("Selecciona una estación de la lista.", TipoMensajeEstado.Aviso);
            return;
        }

        var estacionId = dgvRedes.SelectedRows[0].Tag as string;
        var peer = _monitor.Peers.FirstOrDefault(p => p.Id == estacionId);
        if (string.IsNullOrEmpty(estacionId) || peer is not { EsInventarioHub: true })
        {
            MostrarMensajeEstado("Selecciona una estación del inventario hub.", TipoMensajeEstado.Aviso);
            return;
        }

        // This machine's own station cannot be deleted; the user gets a warning and nothing is
        // removed.
        if (peer.EsPropio)
        {
            MostrarMensajeEstado("No puedes eliminar esta estación (es tu propio PC).", TipoMensajeEstado.Aviso);
            return;
        }

        var confirm = MessageBox.Show(
            $"¿Eliminar «{peer.Nombre}» del inventario y quitar el peer en el VPS?",
            "ZalraRa",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
            return;

        try
        {
            // The remote delete comes before removing the local conf, so if it fails the local
            // file is kept.
            await _inventarioHub.EliminarAsync(estacionId);
            AlmacenConfEstacionesHub.Eliminar(estacionId);
            RegistroLogZalraRa.Info("Hub", "Estación eliminada " + peer.Nombre);
            await RefrescarListaEquiposTrasCambioAsync();
            MostrarMensajeEstado("Estación eliminada.", TipoMensajeEstado.Ok);
        }
        catch (Exception ex) when (EsErrorNoAutorizado(ex))
        {
            NotificarSesionCoordinadorExpirada();
        }
        catch (Exception ex)
        {
            MostrarMensajeEstado("Error al eliminar: " + ex.Message, TipoMensajeEstado.Error);
        }
    }

}
