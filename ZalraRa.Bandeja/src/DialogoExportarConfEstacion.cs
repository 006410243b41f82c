/*
 * Shows an exported WireGuard client configuration for one station and lets the user copy parts of
 * it or save it as a file. The two-argument constructor fills the controls from one
 * DatosExportacion object kept in _datos. Every button handler reads that same object again at
 * click time. Copies go through CopiarTexto and saving goes through GuardarArchivo.
 * InitializeComponent has to build the controls before anything writes to them, and the
 * constructor chain makes sure of that.
 */
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public class DialogoExportarConfEstacion : Form
{
    /// <summary>
    /// Stays null when the parameterless constructor is used alone; the handlers then pass null
    /// text and only show messages.
    /// </summary>
    private GestorExportacionConfHub.DatosExportacion? _datos;

    public DialogoExportarConfEstacion()
    {
        // Builds the controls with no data, leaving the designer texts and the two optional
        // buttons hidden.
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls exist before they are filled.
    /// </summary>
    public DialogoExportarConfEstacion(string tituloEquipo, GestorExportacionConfHub.DatosExportacion datos) : this()
    {
        _datos = datos;
        // Replaces the designer title; tituloEquipo is used only in the ready message.
        Text = "ZalraRa — Exportar conf";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();

        txtInterface.Text = datos.BloqueInterface;
        txtPeer.Text = datos.BloquePeer;
        // Green when the export carries a private key, amber otherwise; the amber case shows the
        // export's own notice instead of the ready message.
        lblAviso.ForeColor = datos.TieneClavePrivada ? Color.FromArgb(30, 140, 60) : Color.FromArgb(200, 120, 20);
        lblAviso.Text = datos.TieneClavePrivada
            ? $"Conf lista para importar en {tituloEquipo}."
            : datos.Aviso;
        // Both optional buttons start hidden in the designer and are shown only when their text is
        // non-blank, so they stay hidden on null or whitespace.
        btnCopiarClaveActivacion.Visible = !string.IsNullOrWhiteSpace(datos.ClaveActivacion);
        btnCopiarComandoVps.Visible = !string.IsNullOrWhiteSpace(datos.ComandoVps);
        // Styling is applied after InitializeComponent so it overrides the designer's default
        // button look.
        EstiloVisual.AplicarBotonPrimario(btnGuardarConf);
        EstiloVisual.AplicarBotonSecundario(btnCerrar);
    }

    /// <summary>
    /// The ?. operator turns a null _datos into null text, which CopiarTexto's blank check then
    /// handles.
    /// </summary>
    private void btnCopiarTodo_Click(object? sender, EventArgs e) => CopiarTexto(_datos?.ConfCliente);
    private void btnCopiarInterface_Click(object? sender, EventArgs e) => CopiarTexto(_datos?.BloqueInterface);
    private void btnCopiarPeer_Click(object? sender, EventArgs e) => CopiarTexto(_datos?.BloquePeer);
    private void btnCopiarClaveActivacion_Click(object? sender, EventArgs e) => CopiarTexto(_datos?.ClaveActivacion);
    private void btnCopiarComandoVps_Click(object? sender, EventArgs e) => CopiarTexto(_datos?.ComandoVps);
    private void btnGuardarConf_Click(object? sender, EventArgs e) => GuardarArchivo();

    private static void CopiarTexto(string? texto)
    {
        // Blank text is rejected before Clipboard.SetText, so a missing part shows a message
        // instead of touching the clipboard.
        if (string.IsNullOrWhiteSpace(texto)) { MessageBox.Show("No hay texto para copiar.", "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        Clipboard.SetText(texto);
        MessageBox.Show("Copiado al portapapeles.", "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void GuardarArchivo()
    {
        // A null _datos happens only with the parameterless constructor; the save dialog is never
        // opened without a non-blank conf.
        if (_datos == null || string.IsNullOrWhiteSpace(_datos.ConfCliente))
        {
            MessageBox.Show("No hay configuración para guardar.", "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using SaveFileDialog dlg = new()
        {
            Filter = "WireGuard (*.conf)|*.conf|Todos (*.*)|*.*",
            FileName = _datos.NombreArchivoSugerido,
            Title = "Guardar configuración WireGuard"
        };
        // Cancelling returns quietly, with no write and no message.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // Writes the whole client conf, not the two on-screen sections; an existing file is
        // overwritten, and a file that cannot be written is reported.
        try
        {
            System.IO.File.WriteAllText(dlg.FileName, _datos.ConfCliente);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("No se pudo guardar:\n" + ex.Message, "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The success message runs only when the write did not throw.
        MessageBox.Show("Guardado:\n" + dlg.FileName, "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Releases the designer container when disposing, before the base form cleans up.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Whatever components holds is disposed only on an explicit dispose, not on the finalizer
        // path.
        if (disposing && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    #region Diseñador de Visual Studio

    private System.ComponentModel.IContainer? components = null;
    private Panel panelAviso;
    private Label lblAviso;
    private FlowLayoutPanel flowCopiar;
    private Button btnCopiarTodo;
    private Button btnCopiarInterface;
    private Button btnCopiarPeer;
    private Button btnCopiarClaveActivacion;
    private Button btnCopiarComandoVps;
    private Button btnGuardarConf;
    private SplitContainer splitContenedor;
    private Panel pnlInterface;
    private Label lblInterface;
    private TextBox txtInterface;
    private Panel pnlPeer;
    private Label lblPeer;
    private TextBox txtPeer;
    private FlowLayoutPanel flpBotones;
    private Button btnCerrar;

    /// <summary>
    /// Docked controls are laid out in reverse order of addition. Because of that, flpBotones takes
    /// the bottom first, panelAviso then takes the top, flowCopiar sits under it, and
    /// splitContenedor fills what is left. btnCerrar returns DialogResult.OK, and as AcceptButton
    /// it also closes on Enter.
    /// </summary>
    private void InitializeComponent()
    {
        panelAviso = new Panel();
        lblAviso = new Label();
        flowCopiar = new FlowLayoutPanel();
        btnCopiarTodo = new Button();
        btnCopiarInterface = new Button();
        btnCopiarPeer = new Button();
        btnCopiarClaveActivacion = new Button();
        btnCopiarComandoVps = new Button();
        btnGuardarConf = new Button();
        splitContenedor = new SplitContainer();
        pnlInterface = new Panel();
        txtInterface = new TextBox();
        lblInterface = new Label();
        pnlPeer = new Panel();
        txtPeer = new TextBox();
        lblPeer = new Label();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new Button();
        panelAviso.SuspendLayout();
        flowCopiar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitContenedor).BeginInit();
        splitContenedor.Panel1.SuspendLayout();
        splitContenedor.Panel2.SuspendLayout();
        splitContenedor.SuspendLayout();
        pnlInterface.SuspendLayout();
        pnlPeer.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // panelAviso
        // 
        panelAviso.AutoSize = true;
        panelAviso.Controls.Add(lblAviso);
        panelAviso.Dock = DockStyle.Top;
        panelAviso.Location = new Point(0, 0);
        panelAviso.Name = "panelAviso";
        panelAviso.Padding = new Padding(12, 4, 12, 0);
        panelAviso.Size = new Size(560, 19);
        panelAviso.TabIndex = 0;
        // 
        // lblAviso
        // 
        lblAviso.AutoSize = true;
        lblAviso.Location = new Point(12, 4);
        lblAviso.MaximumSize = new Size(520, 0);
        lblAviso.Name = "lblAviso";
        lblAviso.Size = new Size(36, 15);
        lblAviso.TabIndex = 0;
        lblAviso.Text = "Aviso";
        // 
        // flowCopiar
        // 
        flowCopiar.AutoSize = true;
        flowCopiar.Controls.Add(btnCopiarTodo);
        flowCopiar.Controls.Add(btnCopiarInterface);
        flowCopiar.Controls.Add(btnCopiarPeer);
        flowCopiar.Controls.Add(btnCopiarClaveActivacion);
        flowCopiar.Controls.Add(btnCopiarComandoVps);
        flowCopiar.Controls.Add(btnGuardarConf);
        flowCopiar.Dock = DockStyle.Top;
        flowCopiar.Location = new Point(0, 19);
        flowCopiar.Name = "flowCopiar";
        flowCopiar.Padding = new Padding(12, 8, 12, 4);
        flowCopiar.Size = new Size(560, 80);
        flowCopiar.TabIndex = 1;
        // 
        // btnCopiarTodo
        // 
        btnCopiarTodo.AutoSize = true;
        btnCopiarTodo.Location = new Point(15, 11);
        btnCopiarTodo.MinimumSize = new Size(100, 28);
        btnCopiarTodo.Name = "btnCopiarTodo";
        btnCopiarTodo.Size = new Size(100, 28);
        btnCopiarTodo.TabIndex = 0;
        btnCopiarTodo.Text = "Copiar todo";
        btnCopiarTodo.UseVisualStyleBackColor = true;
        btnCopiarTodo.Click += btnCopiarTodo_Click;
        // 
        // btnCopiarInterface
        // 
        btnCopiarInterface.AutoSize = true;
        btnCopiarInterface.Location = new Point(121, 11);
        btnCopiarInterface.MinimumSize = new Size(100, 28);
        btnCopiarInterface.Name = "btnCopiarInterface";
        btnCopiarInterface.Size = new Size(120, 28);
        btnCopiarInterface.TabIndex = 1;
        btnCopiarInterface.Text = "Copiar [Interface]";
        btnCopiarInterface.UseVisualStyleBackColor = true;
        btnCopiarInterface.Click += btnCopiarInterface_Click;
        // 
        // btnCopiarPeer
        // 
        btnCopiarPeer.AutoSize = true;
        btnCopiarPeer.Location = new Point(247, 11);
        btnCopiarPeer.MinimumSize = new Size(100, 28);
        btnCopiarPeer.Name = "btnCopiarPeer";
        btnCopiarPeer.Size = new Size(100, 28);
        btnCopiarPeer.TabIndex = 2;
        btnCopiarPeer.Text = "Copiar [Peer]";
        btnCopiarPeer.UseVisualStyleBackColor = true;
        btnCopiarPeer.Click += btnCopiarPeer_Click;
        // 
        // btnCopiarClaveActivacion
        // 
        btnCopiarClaveActivacion.AutoSize = true;
        btnCopiarClaveActivacion.Location = new Point(353, 11);
        btnCopiarClaveActivacion.MinimumSize = new Size(100, 28);
        btnCopiarClaveActivacion.Name = "btnCopiarClaveActivacion";
        btnCopiarClaveActivacion.Size = new Size(140, 28);
        btnCopiarClaveActivacion.TabIndex = 3;
        btnCopiarClaveActivacion.Text = "Copiar clave activación";
        btnCopiarClaveActivacion.UseVisualStyleBackColor = true;
        btnCopiarClaveActivacion.Visible = false;
        btnCopiarClaveActivacion.Click += btnCopiarClaveActivacion_Click;
        // 
        // btnCopiarComandoVps
        // 
        btnCopiarComandoVps.AutoSize = true;
        btnCopiarComandoVps.Location = new Point(15, 45);
        btnCopiarComandoVps.MinimumSize = new Size(100, 28);
        btnCopiarComandoVps.Name = "btnCopiarComandoVps";
        btnCopiarComandoVps.Size = new Size(130, 28);
        btnCopiarComandoVps.TabIndex = 4;
        btnCopiarComandoVps.Text = "Copiar comando VPS";
        btnCopiarComandoVps.UseVisualStyleBackColor = true;
        btnCopiarComandoVps.Visible = false;
        btnCopiarComandoVps.Click += btnCopiarComandoVps_Click;
        // 
        // btnGuardarConf
        // 
        btnGuardarConf.AutoSize = true;
        btnGuardarConf.Location = new Point(151, 45);
        btnGuardarConf.MinimumSize = new Size(110, 28);
        btnGuardarConf.Name = "btnGuardarConf";
        btnGuardarConf.Size = new Size(110, 28);
        btnGuardarConf.TabIndex = 5;
        btnGuardarConf.Text = "Guardar .conf…";
        btnGuardarConf.UseVisualStyleBackColor = true;
        btnGuardarConf.Click += btnGuardarConf_Click;
        // 
        // splitContenedor
        // 
        splitContenedor.Dock = DockStyle.Fill;
        splitContenedor.Location = new Point(0, 99);
        splitContenedor.Name = "splitContenedor";
        splitContenedor.Orientation = Orientation.Horizontal;
        // 
        // splitContenedor.Panel1
        // 
        splitContenedor.Panel1.Controls.Add(pnlInterface);
        // 
        // splitContenedor.Panel2
        // 
        splitContenedor.Panel2.Controls.Add(pnlPeer);
        splitContenedor.Size = new Size(560, 333);
        splitContenedor.SplitterDistance = 164;
        splitContenedor.TabIndex = 2;
        // 
        // pnlInterface
        // 
        pnlInterface.Controls.Add(txtInterface);
        pnlInterface.Controls.Add(lblInterface);
        pnlInterface.Dock = DockStyle.Fill;
        pnlInterface.Location = new Point(0, 0);
        pnlInterface.Name = "pnlInterface";
        pnlInterface.Padding = new Padding(8, 24, 8, 4);
        pnlInterface.Size = new Size(560, 164);
        pnlInterface.TabIndex = 0;
        // 
        // txtInterface
        // 
        txtInterface.Dock = DockStyle.Fill;
        txtInterface.Font = new Font("Consolas", 9F);
        txtInterface.Location = new Point(8, 39);
        txtInterface.Multiline = true;
        txtInterface.Name = "txtInterface";
        txtInterface.ReadOnly = true;
        txtInterface.ScrollBars = ScrollBars.Vertical;
        txtInterface.Size = new Size(544, 121);
        txtInterface.TabIndex = 1;
        // 
        // lblInterface
        // 
        lblInterface.AutoSize = true;
        lblInterface.Dock = DockStyle.Top;
        lblInterface.Location = new Point(8, 24);
        lblInterface.Name = "lblInterface";
        lblInterface.Size = new Size(61, 15);
        lblInterface.TabIndex = 0;
        lblInterface.Text = "[Interface]";
        // 
        // pnlPeer
        // 
        pnlPeer.Controls.Add(txtPeer);
        pnlPeer.Controls.Add(lblPeer);
        pnlPeer.Dock = DockStyle.Fill;
        pnlPeer.Location = new Point(0, 0);
        pnlPeer.Name = "pnlPeer";
        pnlPeer.Padding = new Padding(8, 24, 8, 4);
        pnlPeer.Size = new Size(560, 165);
        pnlPeer.TabIndex = 0;
        // 
        // txtPeer
        // 
        txtPeer.Dock = DockStyle.Fill;
        txtPeer.Font = new Font("Consolas", 9F);
        txtPeer.Location = new Point(8, 39);
        txtPeer.Multiline = true;
        txtPeer.Name = "txtPeer";
        txtPeer.ReadOnly = true;
        txtPeer.ScrollBars = ScrollBars.Vertical;
        txtPeer.Size = new Size(544, 122);
        txtPeer.TabIndex = 1;
        // 
        // lblPeer
        // 
        lblPeer.AutoSize = true;
        lblPeer.Dock = DockStyle.Top;
        lblPeer.Location = new Point(8, 24);
        lblPeer.Name = "lblPeer";
        lblPeer.Size = new Size(38, 15);
        lblPeer.TabIndex = 0;
        lblPeer.Text = "[Peer]";
        // 
        // flpBotones
        // 
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.Location = new Point(0, 432);
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(12, 8, 12, 8);
        flpBotones.Size = new Size(560, 48);
        flpBotones.TabIndex = 3;
        // 
        // btnCerrar
        // 
        btnCerrar.DialogResult = DialogResult.OK;
        btnCerrar.Location = new Point(15, 11);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(100, 28);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        btnCerrar.UseVisualStyleBackColor = true;
        // 
        // DialogoExportarConfEstacion
        // 
        AcceptButton = btnCerrar;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(560, 480);
        Controls.Add(splitContenedor);
        Controls.Add(flowCopiar);
        Controls.Add(panelAviso);
        Controls.Add(flpBotones);
        MinimumSize = new Size(480, 360);
        Name = "DialogoExportarConfEstacion";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Exportar conf";
        panelAviso.ResumeLayout(false);
        panelAviso.PerformLayout();
        flowCopiar.ResumeLayout(false);
        flowCopiar.PerformLayout();
        splitContenedor.Panel1.ResumeLayout(false);
        splitContenedor.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContenedor).EndInit();
        splitContenedor.ResumeLayout(false);
        pnlInterface.ResumeLayout(false);
        pnlInterface.PerformLayout();
        pnlPeer.ResumeLayout(false);
        pnlPeer.PerformLayout();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
