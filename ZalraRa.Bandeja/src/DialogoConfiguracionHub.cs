/*
 * A dialog for the client settings of a WireGuard hub. The fields can be filled from saved
 * settings, from an imported .conf file, from server activation through the coordinator, or from
 * locally generated keys. Each action overwrites some of the shared text boxes and reports its
 * outcome in lblEstado. On OK, ValidarYGuardar rebuilds a ConfigHubWireGuard from the trimmed
 * fields and publishes it as HubResultado only if it is complete.
 */
using System.Drawing;
using System.Windows.Forms;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public class DialogoConfiguracionHub : Form
{
    /// <summary>
    /// Null when no manager is passed; only ActivarEstacionAsync reads it, to fetch the coordinator
    /// URL at click time.
    /// </summary>
    private readonly GestorRedes? _gestor;

    /// <summary>
    /// Stays null after Cancel or after a failed validation, so callers should read it only when
    /// the dialog returns OK.
    /// </summary>
    public ConfigHubWireGuard? HubResultado { get; private set; }

    // — Diseñador —
    private System.ComponentModel.IContainer components = null;
    /// <summary>
    /// These null! fields are assigned in InitializeComponent, which the parameterless constructor
    /// runs; the other constructor chains to it through this(), so every control exists before it
    /// is touched.
    /// </summary>
    private TableLayoutPanel tlpPrincipal = null!;
    private Label lblIp = null!;
    private TextBox txtIp = null!;
    private Label lblEndpoint = null!;
    private TextBox txtEndpoint = null!;
    private Label lblPubHub = null!;
    private TextBox txtPubHub = null!;
    private Label lblEstacionId = null!;
    private TextBox txtEstacionId = null!;
    private Label lblClaveActivacion = null!;
    private TextBox txtClaveActivacion = null!;
    private Label lblPrivada = null!;
    private TextBox txtPrivada = null!;
    private Label lblPublicaCliente = null!;
    private TextBox txtPublicaCliente = null!;
    private Label lblAcciones = null!;
    private FlowLayoutPanel flowAcciones = null!;
    private Button btnActivar = null!;
    private Button btnImportar = null!;
    private Button btnGenerar = null!;
    private Label lblEstado = null!;
    private FlowLayoutPanel flpBotones = null!;
    private Button btnOk = null!;
    private Button btnCancel = null!;

    /// <summary>
    /// Builds the controls only; text, icon, styles and existing values are applied by the chained
    /// constructor.
    /// </summary>
    public DialogoConfiguracionHub()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both parameters are optional; without a manager, activation is unavailable but import,
    /// manual keys and saving still work.
    /// </summary>
    public DialogoConfiguracionHub(GestorRedes? gestor = null, ConfigHubWireGuard? existente = null) : this()
    {
        _gestor = gestor;
        Text = "ZalraRa — Hub VPN";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();
        // Default endpoint shown for new setups; overwritten below when existing settings are
        // passed.
        txtEndpoint.Text = "203.0.113.10:51820";

        EstiloVisual.AplicarBotonPrimario(btnActivar);
        EstiloVisual.AplicarBotonPrimario(btnOk);
        EstiloVisual.AplicarBotonSecundario(btnCancel);

        // Values are copied as stored, without trimming. The activation key is never restored, so
        // it must be typed again for each activation.
        if (existente != null)
        {
            txtIp.Text = existente.IpCliente;
            txtEndpoint.Text = existente.EndpointHub;
            txtPubHub.Text = existente.ClavePublicaHub;
            txtPrivada.Text = existente.ClavePrivada;
            txtPublicaCliente.Text = existente.ClavePublicaCliente;
            txtEstacionId.Text = existente.EstacionIdActivacion;
        }
    }

    private void btnGenerar_Click(object? sender, EventArgs e)
    {
        // Only the private and client public keys are taken from the template; the IP field and
        // other fields are left as they were.
        ConfigHubWireGuard plantilla;
        try
        {
            // The trimmed IP text is passed to the template; any exception it throws lands in the
            // catch below.
            plantilla = GestorHubWireGuard.GenerarPlantillaNueva(txtIp.Text.Trim());
        }
        catch (Exception ex)
        {
            // Without wg.exe no public key can be derived; the message is shown instead of an
            // unhandled exception.
            lblEstado.ForeColor = Color.FromArgb(180, 50, 40);
            lblEstado.Text = ex.Message;
            RegistroLogZalraRa.Aviso("Hub", "Generar claves: " + ex.Message);
            return;
        }
        txtPrivada.Text = plantilla.ClavePrivada;
        txtPublicaCliente.Text = plantilla.ClavePublicaCliente;
        lblEstado.Text = "Modo manual: registre la pubkey en el VPS.";
    }

    /// <summary>
    /// Import reports its outcome through lblEstado and returns nothing.
    /// </summary>
    private void btnImportar_Click(object? sender, EventArgs e) => ImportarConf();

    /// <summary>
    /// async void is required by the Click signature; exceptions are caught inside
    /// ActivarEstacionAsync so none escape to the message loop.
    /// </summary>
    private async void btnActivar_Click(object? sender, EventArgs e) => await ActivarEstacionAsync();

    /// <summary>
    /// btnOk carries DialogResult.OK, so the form would close on any click; resetting to None keeps
    /// it open when validation fails and HubResultado stays unset.
    /// </summary>
    private void btnOk_Click(object? sender, EventArgs e)
    {
        if (!ValidarYGuardar())
            DialogResult = DialogResult.None;
    }

    private void ImportarConf()
    {
        // The using declaration disposes the file dialog when ImportarConf returns, whichever path
        // it takes.
        using var dlg = new OpenFileDialog
        {
            Filter = "WireGuard (*.conf)|*.conf|Todos|*.*",
            Title = "Importar configuración hub"
        };
        // Cancelling the file picker leaves every field unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // A null result means the file lacked the required hub parts, and the current fields are
        // kept.
        var hub = GestorHubWireGuard.ParsearArchivoConf(dlg.FileName);
        if (hub == null)
        {
            lblEstado.Text = "No se reconoció un .conf hub válido (faltan IP, endpoint o clave pública del hub).";
            return;
        }

        // Every field is overwritten, blanks included. A partial import therefore clears any
        // private key typed or activated earlier.
        txtIp.Text = hub.IpCliente;
        txtEndpoint.Text = hub.EndpointHub;
        txtPubHub.Text = hub.ClavePublicaHub;
        txtPrivada.Text = hub.ClavePrivada;
        txtPublicaCliente.Text = hub.ClavePublicaCliente;
        txtEstacionId.Text = hub.EstacionIdActivacion;
        // A blank private key marks a partial import: the file gave hub data but the station still
        // needs activation.
        lblEstado.Text = string.IsNullOrWhiteSpace(hub.ClavePrivada)
            ? "Conf parcial importada. Introduzca clave de activación y pulse Activar."
            : "Config importada.";
    }

    /// <summary>
    /// Preconditions are checked in order: a manager, a coordinator URL, then an activation key;
    /// each failure writes to lblEstado and returns without a network call.
    /// </summary>
    private async Task ActivarEstacionAsync()
    {
        if (_gestor == null)
        {
            lblEstado.Text = "Sin coordinador configurado en esta instalación.";
            return;
        }

        // The URL is read from the manager's live configuration on each click, so a URL set
        // elsewhere applies without reopening the dialog.
        var url = _gestor.Configuracion.UrlCoordinador;
        if (string.IsNullOrWhiteSpace(url))
        {
            lblEstado.Text = "Configure URL del coordinador en la pestaña Coordinador.";
            return;
        }

        // Only this check blocks an empty key; the key itself is sent untrimmed, unlike the other
        // fields.
        if (string.IsNullOrWhiteSpace(txtClaveActivacion.Text))
        {
            lblEstado.Text = "Escriba la clave de activación entregada por el admin.";
            return;
        }

        try
        {
            // The status is shown before the await, and the UI thread stays responsive while the
            // request runs.
            lblEstado.Text = "Validando clave de activación…";
            // The station id may be empty, for example before the first activation; the response
            // then supplies Estacion.Id.
            var resp = await GestorActivacionHub.ActivarAsync(
                url,
                txtEstacionId.Text.Trim(),
                txtIp.Text.Trim(),
                txtClaveActivacion.Text);

            // Activation overwrites the key, station id and IP fields with the server's values,
            // replacing anything typed or imported earlier.
            txtPrivada.Text = resp.ClavePrivada;
            txtPublicaCliente.Text = resp.ClavePublica;
            txtEstacionId.Text = resp.Estacion.Id;
            // The server's VPN address is reduced to the host part before display, so the IP field
            // never shows what SoloHost strips.
            txtIp.Text = UtilidadesDireccionVpn.SoloHost(resp.Estacion.IpVpn);
            // Green marks success, and the red used elsewhere marks errors; the same label carries
            // both.
            lblEstado.ForeColor = Color.FromArgb(30, 140, 60);
            lblEstado.Text = "Estación activada. Revise datos y pulse Guardar y conectar.";
            RegistroLogZalraRa.Info("Hub", $"Activación OK estación {resp.Estacion.Nombre}");
        }
        catch (Exception ex)
        {
            // Any failure, whether network or server rejection, ends here. The fields keep their
            // earlier values because they are only assigned after the await returns.
            lblEstado.ForeColor = Color.FromArgb(180, 50, 40);
            lblEstado.Text = ex.Message;
            RegistroLogZalraRa.Aviso("Hub", $"Activación falló: {ex.Message}");
        }
    }

    private bool ValidarYGuardar()
    {
        // A fresh object is built on every attempt from trimmed field text, so a failed attempt
        // stores nothing.
        var hub = new ConfigHubWireGuard
        {
            IpCliente = txtIp.Text.Trim(),
            EndpointHub = txtEndpoint.Text.Trim(),
            ClavePublicaHub = txtPubHub.Text.Trim(),
            ClavePrivada = txtPrivada.Text.Trim(),
            ClavePublicaCliente = txtPublicaCliente.Text.Trim(),
            EstacionIdActivacion = txtEstacionId.Text.Trim()
        };

        // The client public key is derived only when the field is blank and the private key
        // parses, so a pasted private key alone is enough; a key that fails derivation leaves the
        // field empty and EstaCompleto decides.
        if (string.IsNullOrWhiteSpace(hub.ClavePublicaCliente) &&
            GeneradorClavesWireGuard.IntentarDerivarPublica(hub.ClavePrivada, out var pub))
        {
            hub.ClavePublicaCliente = pub;
            txtPublicaCliente.Text = pub;
        }

        // EstaCompleto is the only completeness rule applied here; the message names the fields
        // the user is expected to supply.
        if (!hub.EstaCompleto())
        {
            lblEstado.ForeColor = Color.FromArgb(180, 50, 40);
            lblEstado.Text = "Complete IP, endpoint, pubkey hub y clave privada (active primero si falta).";
            return false;
        }

        // HubResultado is set only after validation passes, so a caller seeing DialogResult.OK
        // gets a non-null result from this path.
        HubResultado = hub;
        return true;
    }

    /// <summary>
    /// Releases the designer container if present, then the form's own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a two-column table: 130-pixel labels and a stretching input column over nine
    /// auto-size rows. The action buttons sit in a flow panel on row 7, and lblEstado spans both
    /// columns on row 8 with a 420-pixel maximum width so long messages wrap. txtPublicaCliente is
    /// read-only, so only generation, import, activation or derivation fill it. AcceptButton makes
    /// Enter run btnOk_Click validation, while Esc closes with Cancel and leaves HubResultado null.
    /// </summary>
    private void InitializeComponent()
    {
        tlpPrincipal = new TableLayoutPanel();
        lblIp = new Label();
        txtIp = new TextBox();
        lblEndpoint = new Label();
        txtEndpoint = new TextBox();
        lblPubHub = new Label();
        txtPubHub = new TextBox();
        lblEstacionId = new Label();
        txtEstacionId = new TextBox();
        lblClaveActivacion = new Label();
        txtClaveActivacion = new TextBox();
        lblPrivada = new Label();
        txtPrivada = new TextBox();
        lblPublicaCliente = new Label();
        txtPublicaCliente = new TextBox();
        lblAcciones = new Label();
        flowAcciones = new FlowLayoutPanel();
        btnActivar = new Button();
        btnImportar = new Button();
        btnGenerar = new Button();
        lblEstado = new Label();
        flpBotones = new FlowLayoutPanel();
        btnOk = new Button();
        btnCancel = new Button();
        tlpPrincipal.SuspendLayout();
        flowAcciones.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();
        tlpPrincipal.ColumnCount = 2;
        tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
        tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpPrincipal.Controls.Add(lblIp, 0, 0);
        tlpPrincipal.Controls.Add(txtIp, 1, 0);
        tlpPrincipal.Controls.Add(lblEndpoint, 0, 1);
        tlpPrincipal.Controls.Add(txtEndpoint, 1, 1);
        tlpPrincipal.Controls.Add(lblPubHub, 0, 2);
        tlpPrincipal.Controls.Add(txtPubHub, 1, 2);
        tlpPrincipal.Controls.Add(lblEstacionId, 0, 3);
        tlpPrincipal.Controls.Add(txtEstacionId, 1, 3);
        tlpPrincipal.Controls.Add(lblClaveActivacion, 0, 4);
        tlpPrincipal.Controls.Add(txtClaveActivacion, 1, 4);
        tlpPrincipal.Controls.Add(lblPrivada, 0, 5);
        tlpPrincipal.Controls.Add(txtPrivada, 1, 5);
        tlpPrincipal.Controls.Add(lblPublicaCliente, 0, 6);
        tlpPrincipal.Controls.Add(txtPublicaCliente, 1, 6);
        tlpPrincipal.Controls.Add(lblAcciones, 0, 7);
        tlpPrincipal.Controls.Add(flowAcciones, 1, 7);
        tlpPrincipal.Controls.Add(lblEstado, 0, 8);
        tlpPrincipal.Dock = DockStyle.Fill;
        tlpPrincipal.Location = new Point(0, 0);
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.Padding = new Padding(12);
        tlpPrincipal.RowCount = 9;
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.Size = new Size(480, 472);
        tlpPrincipal.TabIndex = 0;
        lblIp.Anchor = AnchorStyles.Left;
        lblIp.AutoSize = true;
        lblIp.Location = new Point(15, 15);
        lblIp.Name = "lblIp";
        lblIp.Size = new Size(45, 15);
        lblIp.TabIndex = 0;
        lblIp.Text = "IP VPN:";
        txtIp.Location = new Point(145, 15);
        txtIp.Name = "txtIp";
        txtIp.Size = new Size(280, 23);
        txtIp.TabIndex = 1;
        lblEndpoint.Anchor = AnchorStyles.Left;
        lblEndpoint.AutoSize = true;
        lblEndpoint.Location = new Point(15, 44);
        lblEndpoint.Name = "lblEndpoint";
        lblEndpoint.Size = new Size(82, 15);
        lblEndpoint.TabIndex = 2;
        lblEndpoint.Text = "Endpoint VPS:";
        txtEndpoint.Location = new Point(145, 44);
        txtEndpoint.Name = "txtEndpoint";
        txtEndpoint.Size = new Size(280, 23);
        txtEndpoint.TabIndex = 3;
        lblPubHub.Anchor = AnchorStyles.Left;
        lblPubHub.AutoSize = true;
        lblPubHub.Location = new Point(15, 73);
        lblPubHub.Name = "lblPubHub";
        lblPubHub.Size = new Size(68, 15);
        lblPubHub.TabIndex = 4;
        lblPubHub.Text = "Pubkey hub:";
        txtPubHub.Location = new Point(145, 73);
        txtPubHub.Name = "txtPubHub";
        txtPubHub.Size = new Size(280, 23);
        txtPubHub.TabIndex = 5;
        lblEstacionId.Anchor = AnchorStyles.Left;
        lblEstacionId.AutoSize = true;
        lblEstacionId.Location = new Point(15, 102);
        lblEstacionId.Name = "lblEstacionId";
        lblEstacionId.Size = new Size(66, 15);
        lblEstacionId.TabIndex = 6;
        lblEstacionId.Text = "Id estación:";
        txtEstacionId.Location = new Point(145, 102);
        txtEstacionId.Name = "txtEstacionId";
        txtEstacionId.PlaceholderText = "Del .conf (# ZalraRa-Estacion)";
        txtEstacionId.Size = new Size(280, 23);
        txtEstacionId.TabIndex = 7;
        lblClaveActivacion.Anchor = AnchorStyles.Left;
        lblClaveActivacion.AutoSize = true;
        lblClaveActivacion.Location = new Point(15, 131);
        lblClaveActivacion.Name = "lblClaveActivacion";
        lblClaveActivacion.Size = new Size(99, 15);
        lblClaveActivacion.TabIndex = 8;
        lblClaveActivacion.Text = "Clave activación:";
        txtClaveActivacion.Location = new Point(145, 131);
        txtClaveActivacion.Name = "txtClaveActivacion";
        txtClaveActivacion.Size = new Size(280, 23);
        txtClaveActivacion.TabIndex = 9;
        txtClaveActivacion.UseSystemPasswordChar = true;
        lblPrivada.Anchor = AnchorStyles.Left;
        lblPrivada.AutoSize = true;
        lblPrivada.Location = new Point(15, 160);
        lblPrivada.Name = "lblPrivada";
        lblPrivada.Size = new Size(82, 15);
        lblPrivada.TabIndex = 10;
        lblPrivada.Text = "Clave privada:";
        txtPrivada.Location = new Point(145, 160);
        txtPrivada.Name = "txtPrivada";
        txtPrivada.Size = new Size(280, 23);
        txtPrivada.TabIndex = 11;
        txtPrivada.UseSystemPasswordChar = true;
        lblPublicaCliente.Anchor = AnchorStyles.Left;
        lblPublicaCliente.AutoSize = true;
        lblPublicaCliente.Location = new Point(15, 189);
        lblPublicaCliente.Name = "lblPublicaCliente";
        lblPublicaCliente.Size = new Size(66, 15);
        lblPublicaCliente.TabIndex = 12;
        lblPublicaCliente.Text = "Tu pubkey:";
        txtPublicaCliente.Location = new Point(145, 189);
        txtPublicaCliente.Name = "txtPublicaCliente";
        txtPublicaCliente.ReadOnly = true;
        txtPublicaCliente.Size = new Size(280, 23);
        txtPublicaCliente.TabIndex = 13;
        lblAcciones.Anchor = AnchorStyles.Left;
        lblAcciones.AutoSize = true;
        lblAcciones.Location = new Point(15, 218);
        lblAcciones.Name = "lblAcciones";
        lblAcciones.Size = new Size(58, 15);
        lblAcciones.TabIndex = 14;
        lblAcciones.Text = "Acciones:";
        flowAcciones.AutoSize = true;
        flowAcciones.Controls.Add(btnActivar);
        flowAcciones.Controls.Add(btnImportar);
        flowAcciones.Controls.Add(btnGenerar);
        flowAcciones.Location = new Point(145, 218);
        flowAcciones.Name = "flowAcciones";
        flowAcciones.Size = new Size(378, 31);
        flowAcciones.TabIndex = 15;
        flowAcciones.WrapContents = true;
        btnActivar.Location = new Point(3, 3);
        btnActivar.Name = "btnActivar";
        btnActivar.Size = new Size(120, 25);
        btnActivar.TabIndex = 0;
        btnActivar.Text = "Activar estación";
        btnActivar.UseVisualStyleBackColor = true;
        btnActivar.Click += btnActivar_Click;
        btnImportar.Location = new Point(129, 3);
        btnImportar.Name = "btnImportar";
        btnImportar.Size = new Size(120, 25);
        btnImportar.TabIndex = 1;
        btnImportar.Text = "Importar .conf";
        btnImportar.UseVisualStyleBackColor = true;
        btnImportar.Click += btnImportar_Click;
        btnGenerar.Location = new Point(255, 3);
        btnGenerar.Name = "btnGenerar";
        btnGenerar.Size = new Size(120, 25);
        btnGenerar.TabIndex = 2;
        btnGenerar.Text = "Generar claves";
        btnGenerar.UseVisualStyleBackColor = true;
        btnGenerar.Click += btnGenerar_Click;
        tlpPrincipal.SetColumnSpan(lblEstado, 2);
        lblEstado.AutoSize = true;
        lblEstado.Location = new Point(15, 252);
        lblEstado.MaximumSize = new Size(420, 0);
        lblEstado.Name = "lblEstado";
        lblEstado.Size = new Size(0, 15);
        lblEstado.TabIndex = 16;
        flpBotones.Controls.Add(btnOk);
        flpBotones.Controls.Add(btnCancel);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.Location = new Point(0, 472);
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(12, 8, 12, 8);
        flpBotones.Size = new Size(480, 48);
        flpBotones.TabIndex = 1;
        btnOk.DialogResult = DialogResult.OK;
        btnOk.Location = new Point(15, 11);
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(140, 28);
        btnOk.TabIndex = 0;
        btnOk.Text = "Guardar y conectar";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += btnOk_Click;
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(161, 11);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(100, 28);
        btnCancel.TabIndex = 1;
        btnCancel.Text = "Cancelar";
        btnCancel.UseVisualStyleBackColor = true;
        AcceptButton = btnOk;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new Size(480, 520);
        Controls.Add(tlpPrincipal);
        Controls.Add(flpBotones);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "DialogoConfiguracionHub";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Hub VPN";
        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        flowAcciones.ResumeLayout(false);
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
