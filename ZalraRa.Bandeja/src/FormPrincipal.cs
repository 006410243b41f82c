/*
 * The main tray window of the program. The constructor builds the window and gives the network
 * manager's configuration to the admin session, hub inventory, peer monitor and network watcher.
 * It also subscribes to monitor, session, elevated-restart, system-display and log-console events,
 * fills the coordinator fields from the saved configuration and attaches the tray menu. Load runs
 * the startup once, either hidden in the tray or visible. Three WinForms timers drive periodic
 * network watching, update checks and a service tick that refreshes tray state. Most buttons pass
 * an admin check before awaiting their work, and log lines from any thread are buffered and shown
 * in the system console box.
 */
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;
using System.Diagnostics;

namespace ZalraRa.Bandeja;

/// <summary>Ventana y eventos de la bandeja de ZalraRa.</summary>
public partial class FormPrincipal : Form
{
    private readonly GestorRedes _gestor = new();
    private readonly SesionAdministradorLocal _sesionAdmin = new();
    /// <summary>
    /// Casting the null literal to string? picks the constructor overload that takes a nullable
    /// string, and passes null to it.
    /// </summary>
    private readonly GestorActualizaciones _actualizaciones = new((string?)null);
    /// <summary>
    /// Assigned in the constructor rather than inline because each of these helpers is built from
    /// the same _gestor instance.
    /// </summary>
    private readonly GestorInventarioHub _inventarioHub;
    private readonly MonitorPeers _monitor;
    private readonly GestorVigilanciaRed _vigilanciaRed;
    private readonly bool _iniciarMinimizado;
    /// <summary>
    /// Forced to true when GestorEjecucionLocal reports that the executable runs outside the
    /// installer, whatever the caller passed.
    /// </summary>
    private readonly bool _omitirActualizacionesSilenciosas;
    private bool _barraPideSesionCoordinador;
    private bool _cargandoPreferencias;
    private bool _wizardCompletadoEstaSesion;
    private bool _cierreAutorizadoPorAdmin;
    private bool _restaurarAdminTrasActualizacion;
    private bool _restaurarVentanaTrasActualizacion;
    private bool _conexionEnCurso;
    private bool _cambiandoPestañaInternamente;
    /// <summary>
    /// Guard for FormPrincipal_Load: set on the first Load so that a second Load event returns at
    /// once.
    /// </summary>
    private bool _cargaIniciada;
    private ToolStripMenuItem? _itemCerrarSesion;
    private ToolStripMenuItem? _itemTerminarPrograma;
    private ToolStripMenuItem? _itemBuscarActualizaciones;
    private ToolStripMenuItem? _itemAbrirPanel;
    private ToolStripMenuItem? _itemVerEquipos;
    private ToolStripMenuItem? _itemServicioEstado;
    private ToolStripMenuItem? _itemServicioArrancar;
    private ToolStripMenuItem? _itemServicioDetener;
    private ToolStripMenuItem? _itemServicioInstalar;
    private ToolStripMenuItem? _itemRepararInicioWindows;
    private EstadoBandeja _ultimoEstadoBandeja;
    private Label? _lblEstadoActualizacion;
    private Button? _btnActualizar;
    /// <summary>
    /// Null until the first start attempt; IntentarRepararServicioPersistente compares it with the
    /// retry interval to space its attempts.
    /// </summary>
    private DateTime? _ultimoIntentoArranqueServicioUtc;
    private const int MaxCaracteresTooltipBandeja = 63;
    private bool _actualizacionEnCurso;
    private string? _textoTooltipActualizacionOverride;
    private int _generacionRefrescoMenuBandeja;
    private EstadoServicioPersistente _cacheEstadoServicioMenu;
    private bool _cacheInicioWindowsCompleto;
    /// <summary>
    /// Bounded buffer of console lines, shared between threads; every read and write locks on the
    /// list itself.
    /// </summary>
    private readonly List<string> _lineasMarcaConsola = new();
    private const int MaxLineasMarcaConsola = 40;
    /// <summary>
    /// Empty until a requirements check fills it; while empty or blank, the console shows the
    /// prompt to press «Comprobar estado».
    /// </summary>
    private string _bloqueRequisitosConsola = "";
    /// <summary>
    /// Starts ten minutes in the past, so a WireGuard result file written up to ten minutes before
    /// startup is still reported once, and an older one is ignored. For example, a file written
    /// five minutes before launch is newer than this value and gets announced on the first service
    /// tick.
    /// </summary>
    private DateTime _resultadoWireGuardVistoUtc = DateTime.UtcNow.AddMinutes(-10);

    private System.ComponentModel.IContainer? components;
    private PanelEncabezado panelEncabezado;
    private TabControl tabPrincipal;
    private TabPage tabInicio;
    private TabPage tabCoordinador;
    private TabPage tabSistema;
    private GroupBox grpCredencialesVps;
    private FlowLayoutPanel flpTituloEquipos;
    private Label lblSeccionEquipos;
    private Panel pnlEstadoTarjeta;
    private Label lblBadgeConexion;
    private FlowLayoutPanel flpConexion;
    private FlowLayoutPanel flpToolbarEquipos;
    private Panel pnlGridEquipos;
    private TableLayoutPanel tlpCoordinador;
    private FlowLayoutPanel flpBotonesCoordinador;
    private Label lblAyudaCoordinador;
    private StatusStrip statusBar;
    private ToolStripStatusLabel lblEstadoCoordinador;
    private ToolStripStatusLabel lblEstadoClaveLocal;
    private ToolStripStatusLabel lblMensajeEstado;
    private ToolStripStatusLabel lblVersion;
    private Label lblCoordinador;
    private TextBox txtUrlVps;
    private Label lblUsuario;
    private TextBox txtUsuario;
    private Label lblClave;
    private TextBox txtClave;
    private Button btnEnviarOtp;
    private Button btnProbarConexion;
    private Button btnIniciarSesion;
    private Label lblEtiquetaHub;
    private Button btnConectarRed;
    private Button btnDesconectarRed;
    private Button btnReinstalarVpn;
    private Label lblEstado;
    private Label lblMisRedes;
    private ListBox lstMisRedes;
    private Button btnRefrescarEquipos;
    private Button btnConfigServicios;
    private Button btnProbarPing;
    private Button btnProbarSql;
    private Button btnPingSql;
    private Label lblEquipos;
    private DataGridView dgvRedes;
    private DataGridViewTextBoxColumn colRed;
    private DataGridViewTextBoxColumn colEquipo;
    private DataGridViewTextBoxColumn colIpVirtual;
    private DataGridViewTextBoxColumn colMascara;
    private DataGridViewTextBoxColumn colGateway;
    private DataGridViewTextBoxColumn colCoordinador;
    private DataGridViewTextBoxColumn colPing;
    private DataGridViewTextBoxColumn colServicios;
    private Label lblModoAdmin;
    private Button btnNuevaEstacionHub;
    private Button btnCopiarConfHub;
    private Button btnEditarAliasHub;
    private Button btnEliminarEstacionHub;
    private Button btnConfigSshVps;
    private Button btnDiagnostico;
    private Button btnPruebasRapidas;
    private Button btnFirewallLocal;
    private Button btnLogs;
    private CheckBox chkIniciarConWindows;
    private CheckBox chkServicioPersistente;
    private CheckBox chkActualizarWireGuard;
    private GroupBox grpSeguridad;
    private GroupBox grpWireGuard;
    private FlowLayoutPanel flpBotonesRequisitosVpn;
    private Label lblEstadoWireGuard;
    private TextBox txtConsolaEstadoRequisitos;
    private Button btnComprobarEstadoRequisitos;
    private Button btnReinstalarWireGuard;
    private Label lblModoPermisos;
    private ComboBox cboModoPermisos;
    private Button btnAplicarPermisos;
    private Button btnRepararInicioWindows;
    private Label lblAyudaSeguridad;
    private NotifyIcon iconoBandeja;
    private System.Windows.Forms.Timer timerVigilancia;
    private System.Windows.Forms.Timer timerActualizaciones;
    private System.Windows.Forms.Timer timerServicio;
    private FlowLayoutPanel flpUsuario;
    private FlowLayoutPanel flpClave;
    private FlowLayoutPanel flpUrlVps;
    private FlowLayoutPanel flpFilaCoordinador;

    public FormPrincipal(bool iniciarMinimizado = false, bool omitirActualizacionesSilenciosas = false)
    {
        _iniciarMinimizado = iniciarMinimizado;
        _omitirActualizacionesSilenciosas = omitirActualizacionesSilenciosas
            || GestorEjecucionLocal.EsEjecutableFueraDeInstalador();

        // Must run before the lines below, which read and set designer controls such as txtUrlVps,
        // iconoBandeja and grpWireGuard.
        InitializeComponent();
        AplicarEstiloVisualInicial();
        Text = "ZalraRa";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();
        _vigilanciaRed = new GestorVigilanciaRed(_gestor);
        // Links the local admin session to the same configuration object the network manager uses.
        _sesionAdmin.VincularConfig(_gestor.Configuracion);
        _inventarioHub = new GestorInventarioHub(_gestor);
        _monitor = new MonitorPeers(_gestor);
        _monitor.PeersActualizados += OnPeersActualizados;
        _monitor.EstadoBandejaCambiado += OnEstadoBandejaCambiado;
        _gestor.SesionCoordinadorCambiadaExternamente += OnSesionCoordinadorCambiadaExternamente;
        // This is a static event, so an elevated restart started anywhere makes this form exit
        // through SalirParaReinicioElevado.
        AyudaAdministradorWindows.ReinicioElevadoIniciado += SalirParaReinicioElevado;
        txtUrlVps.Text = ObtenerUrlCoordinadorEnUi(_gestor.Configuracion.UrlCoordinador);
        // A blank saved user shows a placeholder address in the field instead of an empty box.
        txtUsuario.Text = string.IsNullOrWhiteSpace(_gestor.Configuracion.UsuarioCoordinador) ? "usuario@correo.example" : _gestor.Configuracion.UsuarioCoordinador;
        // The neutral icon is shown until the monitor raises EstadoBandejaCambiado.
        iconoBandeja.Icon = AyudaIconoBandeja.ObtenerIconoNeutro();
        iconoBandeja.ContextMenuStrip = CrearMenuBandeja();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnPreferenciasSistemaCambiadas;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnPantallaCambiada;
        // Adds the updates group into grpWireGuard, so it depends on InitializeComponent having
        // created that group.
        CrearSeccionActualizacionesEnSistema();
        RegistroLogZalraRa.ConsolaMarca += OnConsolaMarcaZalraRa;
        // First render of the console. With no events yet it shows "(sin eventos aún)" and the
        // requirements prompt.
        RefrescarConsolaSistema();
        AplicarBloqueoInterfaz();
        // Hides the window before it is first shown; Load calls this again for silent starts.
        if (_iniciarMinimizado)
            PrepararVentanaArranqueSilencioso();
    }

    /// <summary>Grupo con la versión instalada y el botón para buscar actualizaciones.</summary>
    private void CrearSeccionActualizacionesEnSistema()
    {
        // The group is docked at the bottom of grpWireGuard and holds the version label and the
        // update button.
        GroupBox grp = new()
        {
            Text = "Actualizaciones",
            Dock = DockStyle.Bottom,
            Height = 76,
            Padding = new Padding(12, 8, 12, 8)
        };

        _lblEstadoActualizacion = new Label { AutoSize = true, Location = new Point(12, 26), Text = TextoEstadoActualizacionEnUi() };
        _btnActualizar = new Button { AutoSize = true, Location = new Point(340, 22), MinimumSize = new Size(220, 28), Text = "Actualizar…" };
        EstiloVisual.AplicarBotonPrimario(_btnActualizar);
        // The async lambda awaits the manual search, so a second click while a search runs starts
        // another one unless that method guards it.
        _btnActualizar.Click += async (_, _) => await BuscarActualizacionesManualAsync();

        grp.Controls.Add(_lblEstadoActualizacion);
        grp.Controls.Add(_btnActualizar);

        grpWireGuard.Controls.Add(grp);
    }

    private void OnConsolaMarcaZalraRa(string categoria, string mensaje) => AppendLineaMarcaConsola(categoria, mensaje);

    private void AppendLineaMarcaConsola(string categoria, string mensaje)
    {
        // Each line is stamped with local time, for example "14:03:22 [Bandeja] ZalraRa: mensaje".
        string linea = $"{DateTime.Now:HH:mm:ss} [{categoria}] ZalraRa: {mensaje}";
        // The list is locked: events add to it from any thread while the UI thread reads it.
        lock (_lineasMarcaConsola)
        {
            _lineasMarcaConsola.Add(linea);
            // Drops the oldest lines so that at most 40 remain; the 41st line added removes the
            // first.
            while (_lineasMarcaConsola.Count > MaxLineasMarcaConsola)
                _lineasMarcaConsola.RemoveAt(0);
        }
        // Log events can come from worker threads. BeginInvoke posts the redraw to the UI thread
        // without blocking the caller.
        if (InvokeRequired)
            BeginInvoke(new Action(RefrescarConsolaSistema));
        else
            RefrescarConsolaSistema();
    }

    private void RefrescarConsolaSistema()
    {
        // A redraw posted by BeginInvoke can arrive after the form's controls are disposed, and it
        // is skipped then.
        if (txtConsolaEstadoRequisitos.IsDisposed)
            return;
        System.Text.StringBuilder sb = new();
        sb.AppendLine("=== ZalraRa — arranque / actualizaciones / instalación ===");
        // The lock is held only while the lines are copied into the builder, not while the text
        // box is set.
        lock (_lineasMarcaConsola)
        {
            if (_lineasMarcaConsola.Count == 0)
                sb.AppendLine("(sin eventos aún)");
            else
                foreach (string l in _lineasMarcaConsola)
                    sb.AppendLine(l);
        }
        sb.AppendLine();
        sb.AppendLine("=== Requisitos VPN (WireGuard / Wintun) ===");
        sb.AppendLine(string.IsNullOrWhiteSpace(_bloqueRequisitosConsola) ? "Pulse «Comprobar estado» para revisar requisitos." : _bloqueRequisitosConsola);
        // TrimEnd removes the trailing newline left by the last AppendLine.
        txtConsolaEstadoRequisitos.Text = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Runs only when the configuration asks to start with Windows. It resolves the tray
    /// executable, falling back to the current one, and returns if startup is already complete.
    /// Otherwise it asks AsegurarSiHabilitado to restore the entry and discards the result.
    /// </summary>
    private void IntentarAutorepararInicioWindowsSilencioso()
    {
        if (!_gestor.Configuracion.DebeIniciarConWindows())
            return;
        string ruta = GestorInicioWindows.ResolverRutaBandejaEjecutable(Application.ExecutablePath)
            ?? Application.ExecutablePath;
        if (GestorInicioWindows.InicioWindowsCompleto(ruta, _gestor.Configuracion.IniciarMinimizado))
            return;
        _ = GestorInicioWindows.AsegurarSiHabilitado(
            true,
            ruta,
            _gestor.Configuracion.IniciarMinimizado);
    }

    /// <summary>
    /// Needs an active admin session and a Windows-permission confirmation. The repair runs on the
    /// thread pool, then the button and tray item are refreshed from a new diagnosis. The saved
    /// preference and UI checkboxes are updated only when the repair succeeds.
    /// </summary>
    private async Task RepararInicioWindowsDesdeUiAsync()
    {
        if (!VerificarAdmin())
            return;
        if (!ConfirmarPermisosWindows("Reparar inicio con Windows"))
            return;
        string rutaBandeja = GestorInicioWindows.ResolverRutaBandejaEjecutable(Application.ExecutablePath)
            ?? Application.ExecutablePath;
        MostrarGloboBandeja("ZalraRa", "Reparando inicio con Windows (acepte UAC si aparece)…");
        // The wait cursor is reset in finally, so an exception from the repair does not leave it
        // on.
        UseWaitCursor = true;
        try
        {
            bool ok = await Task.Run(() =>
                GestorInicioWindows.RepararInicioCompleto(rutaBandeja, _gestor.Configuracion.IniciarMinimizado, true));
            ActualizarEstadoInicioWindowsEnUi();
            if (ok)
            {
                _gestor.GuardarInicioWindows(true, false);
                CargarPreferenciasInicioEnUi();
                MostrarGloboBandeja("ZalraRa", "Inicio con Windows reparado.");
            }
            else
            {
                // The tray menu is closed first so it is not left open while the modal warning
                // waits.
                CerrarMenuBandejaAntesDeDialogo();
                MessageBox.Show(
                    "No se pudo reparar el inicio automático.\n\nAcepte el UAC o reinstale ZalraRa como administrador.",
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
    /// Diagnoses the startup entry for the resolved tray path and sets the button text, then brings
    /// the tray menu item in line.
    /// </summary>
    private void ActualizarEstadoInicioWindowsEnUi()
    {
        string rutaBandeja = GestorInicioWindows.ResolverRutaBandejaEjecutable(Application.ExecutablePath)
            ?? Application.ExecutablePath;
        GestorInicioWindows.EstadoInicioWindows estado = GestorInicioWindows.Diagnosticar(
            rutaBandeja,
            _gestor.Configuracion.IniciarMinimizado);
        btnRepararInicioWindows.Text = estado.Completo ? "Inicio con Windows: OK" : "Reparar inicio con Windows…";
        ActualizarMenuInicioWindowsEnBandeja();
    }

    private void ActualizarMenuInicioWindowsEnBandeja()
    {
        if (_itemRepararInicioWindows is null)
            return;
        // The tray item is shown only during an active admin session; without one, no diagnosis is
        // run.
        _itemRepararInicioWindows.Visible = _sesionAdmin.EstaActiva;
        if (!_sesionAdmin.EstaActiva)
            return;
        string rutaBandeja = GestorInicioWindows.ResolverRutaBandejaEjecutable(Application.ExecutablePath)
            ?? Application.ExecutablePath;
        GestorInicioWindows.EstadoInicioWindows estado = GestorInicioWindows.Diagnosticar(
            rutaBandeja,
            _gestor.Configuracion.IniciarMinimizado);
        // Cached so the menu state can be applied later from this flag without diagnosing again.
        _cacheInicioWindowsCompleto = estado.Completo;
        AplicarEstadoInicioWindowsEnMenu(estado.Completo);
    }

    /// <summary>
    /// Takes the completeness flag as a parameter, so either a fresh diagnosis or
    /// _cacheInicioWindowsCompleto can drive the item. It repeats the visibility rule on its own.
    /// </summary>
    private void AplicarEstadoInicioWindowsEnMenu(bool completo)
    {
        if (_itemRepararInicioWindows is null)
            return;
        _itemRepararInicioWindows.Visible = _sesionAdmin.EstaActiva;
        if (!_sesionAdmin.EstaActiva)
            return;
        _itemRepararInicioWindows.Text = completo
            ? "Inicio con Windows: OK"
            : "Reparar inicio con Windows (administrador)…";
    }

    private static string TextoEstadoActualizacionEnUi(string? detalle = null)
    {
        string linea = "Versión instalada: v" + GestorActualizaciones.ObtenerVersionLocal();
        // With a detail such as "buscando…", the label reads "Versión instalada: v" plus the local
        // version, then " — buscando…". A null or blank detail leaves only the version line.
        return string.IsNullOrWhiteSpace(detalle) ? linea : linea + " — " + detalle;
    }

    private void ActualizarEtiquetaActualizaciones(string? detalle = null)
    {
        // Null until CrearSeccionActualizacionesEnSistema has built the label. Calls from other
        // threads are reposted to the UI thread with the same detail.
        if (_lblEstadoActualizacion is null)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(() => ActualizarEtiquetaActualizaciones(detalle));

            return;
        }

        _lblEstadoActualizacion.Text = TextoEstadoActualizacionEnUi(detalle);
    }

    /// <summary>
    /// An async void handler, so the catch below is the only place a startup failure is handled.
    /// </summary>
    private async void FormPrincipal_Load(object? sender, EventArgs e)
    {
        // Mono raises Load again when ShowInTaskbar recreates the handle; the startup runs once.
        if (_cargaIniciada) return;
        _cargaIniciada = true;
        // The window is shown or hidden before the first await, so the user sees the right state
        // while startup work continues.
        if (_iniciarMinimizado)
            PrepararVentanaArranqueSilencioso();
        else
            PrepararVentanaArranqueManual();
        try
        {
            await AlCargarFormularioAsync();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("Bandeja", ex, "FormPrincipal_Load");
            // A silent start only logs the failure. A visible start also shows the message and
            // shows the window again in case startup left it hidden.
            if (!_iniciarMinimizado)
            {
                MessageBox.Show(
                    "No se pudo completar el arranque:\r\n" + ex.Message,
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                PrepararVentanaArranqueManual();
            }
        }
    }

    private void PrepararVentanaArranqueSilencioso()
    {
        // ShowInTaskbar is set first, then the window is minimized and hidden, leaving only the
        // tray icon.
        ShowInTaskbar = false;
        WindowState = FormWindowState.Minimized;
        Hide();
    }

    private void PrepararVentanaArranqueManual()
    {
        ShowInTaskbar = true;
        // Show comes before restoring the state, then BringToFront and Activate put the window in
        // front and give it focus.
        Show();
        WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
    }

    private async void FormPrincipal_FormClosed(object? sender, FormClosedEventArgs e)
    {
        // Static and system events keep a reference to this form, so they are removed here before
        // the timers stop and the monitor is disposed.
        RegistroLogZalraRa.ConsolaMarca -= OnConsolaMarcaZalraRa;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnPreferenciasSistemaCambiadas;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnPantallaCambiada;
        timerVigilancia.Stop();
        timerActualizaciones.Stop();
        timerServicio.Stop();
        // Hiding the tray icon removes it from the notification area right away instead of leaving
        // it until the mouse passes over it.
        iconoBandeja.Visible = false;
        await _monitor.DisposeAsync();
    }

    private void FormPrincipal_Resize(object? sender, EventArgs e)
    {
        // Minimizing sends the window to the tray by hiding it.
        if (WindowState == FormWindowState.Minimized)
            Hide();
    }

    private void iconoBandeja_DoubleClick(object? sender, EventArgs e)
    {
        // A double-click on the tray icon opens the window through the admin path.
        AbrirVentanaComoAdmin();
    }

    private async void timerVigilancia_Tick(object? sender, EventArgs e) => await EjecutarVigilanciaRedAsync();

    private async void timerActualizaciones_Tick(object? sender, EventArgs e)
    {
        // A silent start or a hidden window uses the silent update check; a visible window uses
        // the method that notifies about an available update.
        if (_iniciarMinimizado || !Visible)
            await VerificarActualizacionesSilenciosoAsync();
        else
            await NotificarActualizacionDisponibleAsync();
    }

    private void timerServicio_Tick(object? sender, EventArgs e)
    {
        // Order of the tick: restart a stopped persistent service, switch the tray's own watching
        // on or off, then refresh tray state, the local list and the WireGuard result notice.
        IntentarRepararServicioPersistente();
        ActualizarVigilanciaSegunServicio();
        ActualizarSemaforoServicioBandeja();
        ActualizarListaLocal();
        AvisarResultadoActualizacionWireGuard();
    }

    /// <summary>
    /// Lee el resultado de la actualización de WireGuard del servicio y muestra un
    /// único aviso con éxito o fallo.
    /// </summary>
    private void AvisarResultadoActualizacionWireGuard()
    {
        try
        {
            // The file holds three fields separated by '|': status, old version and new version.
            // For example, "ok|1.0|1.1" shows "WireGuard actualizado de 1.0 a 1.1."; any first
            // field other than "ok" is a failure that names the third field.
            string ruta = GestorActualizacionWireGuard.RutaResultado();
            if (!File.Exists(ruta) || File.GetLastWriteTimeUtc(ruta) <= _resultadoWireGuardVistoUtc)
                return;
            // The timestamp is stored before parsing, so a file with the wrong number of fields is
            // not reread until it is written again.
            _resultadoWireGuardVistoUtc = File.GetLastWriteTimeUtc(ruta);
            string[] partes = File.ReadAllText(ruta).Trim().Split('|');
            if (partes.Length != 3)
                return;
            bool actualizado = partes[0] == "ok";
            MostrarMensajeEstado(
                actualizado
                    ? $"WireGuard actualizado de {partes[1]} a {partes[2]}."
                    : "No se pudo actualizar WireGuard (sigue " + partes[2] + "). Ver log.",
                actualizado ? TipoMensajeEstado.Ok : TipoMensajeEstado.Error,
                true,
                false);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Con el servicio persistente instalado pero detenido, pide arrancarlo
    /// como mucho una vez por intervalo de reintento.
    /// </summary>
    private void IntentarRepararServicioPersistente()
    {
        // Only acts when the persistent-service option is on and the service is installed but not
        // running.
        if (!_gestor.Configuracion.ServicioPersistente)
            return;
        if (!GestorServicioWindows.EstaInstalado() || GestorServicioWindows.EstaEnEjecucion())
            return;
        DateTime ahora = DateTime.UtcNow;
        // Throttle: a new start request is sent only when no attempt was made yet or the last one
        // is older than IntervaloReintentoArranqueServicio.
        if (_ultimoIntentoArranqueServicioUtc is not null &&
            ahora - _ultimoIntentoArranqueServicioUtc.Value < IntervaloReintentoArranqueServicio)
            return;
        _ultimoIntentoArranqueServicioUtc = ahora;
        GestorServicioWindows.ArrancarSiInstalado();
        RegistroLogZalraRa.Info("Bandeja", "Intento arranque ZalraRaServicio (persistente)");
    }

    /// <summary>
    /// Con ZalraRaServicio en ejecución la bandeja pausa su propia vigilancia de la red;
    /// si el servicio no corre, la reanuda.
    /// </summary>
    private void ActualizarVigilanciaSegunServicio()
    {
        // With automatic reconnection off, the watch timer is always stopped, whether or not the
        // service runs.
        if (!_gestor.Configuracion.ReconexionAutomatica)
        {
            timerVigilancia.Stop();
            return;
        }
        if (GestorServicioWindows.EstaEnEjecucion())
        {
            if (timerVigilancia.Enabled)
                timerVigilancia.Stop();
            return;
        }
        // Restarts the tray's own watching only on the change from stopped to running, so the
        // warning is logged once per change.
        if (!timerVigilancia.Enabled)
        {
            timerVigilancia.Start();
            RegistroLogZalraRa.Aviso("Bandeja", "Vigilancia bandeja activa (servicio no corre)");
        }
    }

    private async void btnIniciarSesion_Click(object? sender, EventArgs e)
    {
        if (VerificarAdmin())
            await AlternarSesionCoordinadorAsync();
    }

    private async void btnEnviarOtp_Click(object? sender, EventArgs e)
    {
        if (VerificarAdmin())
            await SolicitarOtpCoordinadorAsync();
    }

    private async void btnProbarConexion_Click(object? sender, EventArgs e)
    {
        if (VerificarAdmin())
            await ProbarConexionCoordinadorAsync();
    }

    private async void btnConectarRed_Click(object? sender, EventArgs e)
    {
        if (VerificarAdmin() && ConfirmarPermisosTunel("Conectar VPN"))
            await ConectarRedAsync();
    }

    private async void btnDesconectarRed_Click(object? sender, EventArgs e)
    {
        if (VerificarAdmin() && ConfirmarPermisosTunel("Desconectar VPN"))
            await DesconectarRedAsync();
    }

    private async void btnReinstalarVpn_Click(object? sender, EventArgs e)
    {
        if (VerificarAdmin() && ConfirmarPermisosWindows("Reinstalar VPN"))
            await ReinstalarVpnAsync();
    }

    /// <summary>
    /// Con ZalraRaServicio en ejecución no se piden permisos de administrador de Windows
    /// para conectar o desconectar el túnel.
    /// </summary>
    private bool ConfirmarPermisosTunel(string accion)
    {
        // The running service handles the tunnel, so no Windows elevation prompt is needed;
        // otherwise the usual confirmation applies.
        if (GestorServicioWindows.EstaEnEjecucion())
            return true;
        return ConfirmarPermisosWindows(accion);
    }

    private async void btnRefrescarEquipos_Click(object? sender, EventArgs e)
    {
        if (!VerificarAdminParaEquipos())
            return;
        // The button is not re-enabled directly. AplicarSeccionEquiposEnUi, run in finally, sets
        // the section state again even when the refresh throws.
        btnRefrescarEquipos.Enabled = false;
        try
        {
            await RefrescarPeersAsync(false);
        }
        finally
        {
            AplicarSeccionEquiposEnUi();
        }
    }

    private async void btnProbarPing_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            await ProbarPeerSeleccionadoAsync(ModoPruebaPeer.SoloPing);
    }

    private async void btnProbarSql_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            await ProbarPeerSeleccionadoAsync(ModoPruebaPeer.SoloSql);
    }

    private async void btnPingSql_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            await ProbarPeerSeleccionadoAsync(ModoPruebaPeer.PingYSql);
    }

    private async void btnConfigServicios_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            await AbrirConfigServiciosEstacionAsync();
    }

    private async void btnNuevaEstacionHub_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            await AbrirAltaEstacionHubAsync();
    }

    private void btnCopiarConfHub_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            ExportarConfEstacionHub();
    }

    private async void btnEditarAliasHub_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            await EditarAliasEstacionHubAsync();
    }

    private async void btnEliminarEstacionHub_Click(object? sender, EventArgs e)
    {
        if (VerificarAdminParaEquipos())
            await EliminarEstacionHubAsync();
    }

    private void btnConfigSshVps_Click(object? sender, EventArgs e)
    {
        if (VerificarAdmin())
            AbrirConfigSshVps();
    }

    private void dgvRedes_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // A row index below zero is the header row, which is ignored.
        if (e.RowIndex < 0)
            return;
        if (VerificarAdminParaEquipos())
            ExportarConfEstacionHub();
    }

    /// <summary>
    /// Diagnostics, quick tests and the local firewall dialog open without any admin check, unlike
    /// the other buttons.
    /// </summary>
    private async void btnDiagnostico_Click(object? sender, EventArgs e) => await AbrirDiagnosticoAsync();

    private async void btnPruebasRapidas_Click(object? sender, EventArgs e) => await AbrirPruebasRapidasAsync();

    private void btnFirewallLocal_Click(object? sender, EventArgs e) => DialogoFirewallLocal.Mostrar(this);

    private void btnLogs_Click(object? sender, EventArgs e)
    {
        // A new menu is built on every click, so it reflects which log files exist at that moment.
        ContextMenuStrip menu = new();
        // Focus goes back to the button after the menu closes, and the menu is disposed;
        // BeginInvoke lets the menu finish closing (and run the clicked item) first.
        menu.Closed += (_, _) => BeginInvoke(() =>
        {
            menu.Dispose();
            if (!IsDisposed)
                btnLogs.Focus();
        });
        foreach (EntradaLogZalraRa entrada in CatalogoLogsZalraRa.Listar())
        {
            bool existe = System.IO.File.Exists(entrada.Ruta);
            // Entries whose file is missing stay in the list but are disabled and marked "(sin
            // archivo)"; the tooltip always shows the path.
            ToolStripMenuItem item = new(existe ? entrada.Titulo : entrada.Titulo + " (sin archivo)")
            {
                Enabled = existe,
                ToolTipText = entrada.Ruta
            };
            string ruta = entrada.Ruta;
            item.Click += (_, _) => MostrarVisorLog(ruta);
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Abrir carpeta de logs", null, (_, _) => AbrirCarpetaLogs());
        // Opens the menu just below the button's lower edge.
        menu.Show(btnLogs, new Point(0, btnLogs.Height));
    }
}
