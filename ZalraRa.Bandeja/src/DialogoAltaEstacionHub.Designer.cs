namespace ZalraRa.Bandeja;

public partial class DialogoAltaEstacionHub
{
    private System.ComponentModel.IContainer? components;

    private Panel pnlEntrada = null!;
    private TableLayoutPanel tlpEntrada = null!;
    private Label lblNombre = null!;
    private TextBox txtNombre = null!;
    private Label lblAlias = null!;
    private TextBox txtAlias = null!;
    private Label lblIpVpn = null!;
    private TextBox txtIp = null!;
    private Label lblEstado = null!;
    private FlowLayoutPanel flpEntradaBotones = null!;
    private Button btnCrear = null!;
    private Button btnCancelEntrada = null!;

    private Panel pnlResultado = null!;
    private FlowLayoutPanel flowCopiarResultado = null!;
    private Button btnCopiarClaveActivacion = null!;
    private Button btnCopiarConf = null!;
    private Button btnCopiarInterface = null!;
    private Button btnCopiarPeer = null!;
    private Button btnCopiarComandoVps = null!;
    private Button btnGuardarConf = null!;
    private TableLayoutPanel tlpResultado = null!;
    private Label lblClaveActivacionTitulo = null!;
    private TextBox txtClaveActivacion = null!;
    private Label lblInterfaceTitulo = null!;
    private TextBox txtInterface = null!;
    private Label lblPeerTitulo = null!;
    private TextBox txtPeer = null!;
    private Label lblComandoTitulo = null!;
    private TextBox txtComando = null!;
    private FlowLayoutPanel flpResultadoBotones = null!;
    private Button btnCerrarResultado = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        pnlEntrada = new Panel();
        tlpEntrada = new TableLayoutPanel();
        lblNombre = new Label();
        txtNombre = new TextBox();
        lblAlias = new Label();
        txtAlias = new TextBox();
        lblIpVpn = new Label();
        txtIp = new TextBox();
        lblEstado = new Label();
        flpEntradaBotones = new FlowLayoutPanel();
        btnCrear = new Button();
        btnCancelEntrada = new Button();
        pnlResultado = new Panel();
        flowCopiarResultado = new FlowLayoutPanel();
        btnCopiarClaveActivacion = new Button();
        btnCopiarConf = new Button();
        btnCopiarInterface = new Button();
        btnCopiarPeer = new Button();
        btnCopiarComandoVps = new Button();
        btnGuardarConf = new Button();
        tlpResultado = new TableLayoutPanel();
        lblClaveActivacionTitulo = new Label();
        txtClaveActivacion = new TextBox();
        lblInterfaceTitulo = new Label();
        txtInterface = new TextBox();
        lblPeerTitulo = new Label();
        txtPeer = new TextBox();
        lblComandoTitulo = new Label();
        txtComando = new TextBox();
        flpResultadoBotones = new FlowLayoutPanel();
        btnCerrarResultado = new Button();
        pnlEntrada.SuspendLayout();
        tlpEntrada.SuspendLayout();
        flpEntradaBotones.SuspendLayout();
        pnlResultado.SuspendLayout();
        flowCopiarResultado.SuspendLayout();
        tlpResultado.SuspendLayout();
        flpResultadoBotones.SuspendLayout();
        SuspendLayout();
        //
        // pnlEntrada
        //
        pnlEntrada.Controls.Add(tlpEntrada);
        pnlEntrada.Controls.Add(flpEntradaBotones);
        pnlEntrada.Dock = DockStyle.Fill;
        pnlEntrada.Location = new Point(0, 0);
        pnlEntrada.Name = "pnlEntrada";
        pnlEntrada.Size = new Size(540, 360);
        pnlEntrada.TabIndex = 0;
        //
        // tlpEntrada
        //
        tlpEntrada.ColumnCount = 2;
        tlpEntrada.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        tlpEntrada.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpEntrada.Controls.Add(lblNombre, 0, 0);
        tlpEntrada.Controls.Add(txtNombre, 1, 0);
        tlpEntrada.Controls.Add(lblAlias, 0, 1);
        tlpEntrada.Controls.Add(txtAlias, 1, 1);
        tlpEntrada.Controls.Add(lblIpVpn, 0, 2);
        tlpEntrada.Controls.Add(txtIp, 1, 2);
        tlpEntrada.Controls.Add(lblEstado, 0, 3);
        tlpEntrada.Dock = DockStyle.Fill;
        tlpEntrada.Location = new Point(0, 0);
        tlpEntrada.Name = "tlpEntrada";
        tlpEntrada.Padding = new Padding(12);
        tlpEntrada.RowCount = 4;
        tlpEntrada.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEntrada.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEntrada.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEntrada.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEntrada.Size = new Size(540, 312);
        tlpEntrada.TabIndex = 0;
        //
        // lblNombre
        //
        lblNombre.Anchor = AnchorStyles.Left;
        lblNombre.AutoSize = true;
        lblNombre.Location = new Point(15, 15);
        lblNombre.Name = "lblNombre";
        lblNombre.Size = new Size(54, 15);
        lblNombre.TabIndex = 0;
        lblNombre.Text = "Nombre:";
        //
        // txtNombre
        //
        txtNombre.Location = new Point(135, 15);
        txtNombre.Name = "txtNombre";
        txtNombre.Size = new Size(260, 23);
        txtNombre.TabIndex = 1;
        //
        // lblAlias
        //
        lblAlias.Anchor = AnchorStyles.Left;
        lblAlias.AutoSize = true;
        lblAlias.Location = new Point(15, 44);
        lblAlias.Name = "lblAlias";
        lblAlias.Size = new Size(35, 15);
        lblAlias.TabIndex = 2;
        lblAlias.Text = "Alias:";
        //
        // txtAlias
        //
        txtAlias.Location = new Point(135, 44);
        txtAlias.Name = "txtAlias";
        txtAlias.PlaceholderText = "Opcional (ej. Caja 1)";
        txtAlias.Size = new Size(260, 23);
        txtAlias.TabIndex = 3;
        //
        // lblIpVpn
        //
        lblIpVpn.Anchor = AnchorStyles.Left;
        lblIpVpn.AutoSize = true;
        lblIpVpn.Location = new Point(15, 73);
        lblIpVpn.Name = "lblIpVpn";
        lblIpVpn.Size = new Size(45, 15);
        lblIpVpn.TabIndex = 4;
        lblIpVpn.Text = "IP VPN:";
        //
        // txtIp
        //
        txtIp.Location = new Point(135, 73);
        txtIp.Name = "txtIp";
        txtIp.PlaceholderText = "Auto (10.50.1.x)";
        txtIp.Size = new Size(260, 23);
        txtIp.TabIndex = 5;
        //
        // lblEstado
        //
        tlpEntrada.SetColumnSpan(lblEstado, 2);
        lblEstado.AutoSize = true;
        lblEstado.Location = new Point(15, 102);
        lblEstado.MaximumSize = new Size(520, 0);
        lblEstado.Name = "lblEstado";
        lblEstado.Size = new Size(0, 15);
        lblEstado.TabIndex = 6;
        //
        // flpEntradaBotones
        //
        flpEntradaBotones.Controls.Add(btnCrear);
        flpEntradaBotones.Controls.Add(btnCancelEntrada);
        flpEntradaBotones.Dock = DockStyle.Bottom;
        flpEntradaBotones.Location = new Point(0, 312);
        flpEntradaBotones.Name = "flpEntradaBotones";
        flpEntradaBotones.Padding = new Padding(12, 8, 12, 8);
        flpEntradaBotones.Size = new Size(540, 48);
        flpEntradaBotones.TabIndex = 1;
        //
        // btnCrear
        //
        btnCrear.Location = new Point(15, 11);
        btnCrear.Name = "btnCrear";
        btnCrear.Size = new Size(130, 28);
        btnCrear.TabIndex = 0;
        btnCrear.Text = "Crear estación";
        btnCrear.UseVisualStyleBackColor = true;
        btnCrear.Click += btnCrear_Click;
        //
        // btnCancelEntrada
        //
        btnCancelEntrada.DialogResult = DialogResult.Cancel;
        btnCancelEntrada.Location = new Point(151, 11);
        btnCancelEntrada.Name = "btnCancelEntrada";
        btnCancelEntrada.Size = new Size(100, 28);
        btnCancelEntrada.TabIndex = 1;
        btnCancelEntrada.Text = "Cancelar";
        btnCancelEntrada.UseVisualStyleBackColor = true;
        //
        // pnlResultado
        //
        pnlResultado.Controls.Add(tlpResultado);
        pnlResultado.Controls.Add(flowCopiarResultado);
        pnlResultado.Controls.Add(flpResultadoBotones);
        pnlResultado.Dock = DockStyle.Fill;
        pnlResultado.Location = new Point(0, 0);
        pnlResultado.Name = "pnlResultado";
        pnlResultado.Size = new Size(540, 360);
        pnlResultado.TabIndex = 1;
        pnlResultado.Visible = false;
        //
        // flowCopiarResultado
        //
        flowCopiarResultado.AutoSize = true;
        flowCopiarResultado.Controls.Add(btnCopiarClaveActivacion);
        flowCopiarResultado.Controls.Add(btnCopiarConf);
        flowCopiarResultado.Controls.Add(btnCopiarInterface);
        flowCopiarResultado.Controls.Add(btnCopiarPeer);
        flowCopiarResultado.Controls.Add(btnCopiarComandoVps);
        flowCopiarResultado.Controls.Add(btnGuardarConf);
        flowCopiarResultado.Dock = DockStyle.Top;
        flowCopiarResultado.Location = new Point(0, 0);
        flowCopiarResultado.Name = "flowCopiarResultado";
        flowCopiarResultado.Padding = new Padding(12, 0, 12, 4);
        flowCopiarResultado.Size = new Size(540, 44);
        flowCopiarResultado.TabIndex = 0;
        flowCopiarResultado.WrapContents = true;
        //
        // btnCopiarClaveActivacion
        //
        btnCopiarClaveActivacion.AutoSize = true;
        btnCopiarClaveActivacion.Location = new Point(15, 3);
        btnCopiarClaveActivacion.MinimumSize = new Size(100, 28);
        btnCopiarClaveActivacion.Name = "btnCopiarClaveActivacion";
        btnCopiarClaveActivacion.Size = new Size(140, 28);
        btnCopiarClaveActivacion.TabIndex = 0;
        btnCopiarClaveActivacion.Text = "Copiar clave activación";
        btnCopiarClaveActivacion.UseVisualStyleBackColor = true;
        btnCopiarClaveActivacion.Click += btnCopiarClaveActivacion_Click;
        //
        // btnCopiarConf
        //
        btnCopiarConf.AutoSize = true;
        btnCopiarConf.Location = new Point(161, 3);
        btnCopiarConf.MinimumSize = new Size(100, 28);
        btnCopiarConf.Name = "btnCopiarConf";
        btnCopiarConf.Size = new Size(100, 28);
        btnCopiarConf.TabIndex = 1;
        btnCopiarConf.Text = "Copiar .conf";
        btnCopiarConf.UseVisualStyleBackColor = true;
        btnCopiarConf.Click += btnCopiarConf_Click;
        //
        // btnCopiarInterface
        //
        btnCopiarInterface.AutoSize = true;
        btnCopiarInterface.Location = new Point(267, 3);
        btnCopiarInterface.MinimumSize = new Size(100, 28);
        btnCopiarInterface.Name = "btnCopiarInterface";
        btnCopiarInterface.Size = new Size(110, 28);
        btnCopiarInterface.TabIndex = 2;
        btnCopiarInterface.Text = "Copiar Interface";
        btnCopiarInterface.UseVisualStyleBackColor = true;
        btnCopiarInterface.Click += btnCopiarInterface_Click;
        //
        // btnCopiarPeer
        //
        btnCopiarPeer.AutoSize = true;
        btnCopiarPeer.Location = new Point(383, 3);
        btnCopiarPeer.MinimumSize = new Size(100, 28);
        btnCopiarPeer.Name = "btnCopiarPeer";
        btnCopiarPeer.Size = new Size(100, 28);
        btnCopiarPeer.TabIndex = 3;
        btnCopiarPeer.Text = "Copiar Peer";
        btnCopiarPeer.UseVisualStyleBackColor = true;
        btnCopiarPeer.Click += btnCopiarPeer_Click;
        //
        // btnCopiarComandoVps
        //
        btnCopiarComandoVps.AutoSize = true;
        btnCopiarComandoVps.Location = new Point(15, 37);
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
        btnGuardarConf.Location = new Point(151, 37);
        btnGuardarConf.MinimumSize = new Size(110, 28);
        btnGuardarConf.Name = "btnGuardarConf";
        btnGuardarConf.Size = new Size(110, 28);
        btnGuardarConf.TabIndex = 5;
        btnGuardarConf.Text = "Guardar .conf…";
        btnGuardarConf.UseVisualStyleBackColor = true;
        btnGuardarConf.Click += btnGuardarConf_Click;
        //
        // tlpResultado
        //
        tlpResultado.ColumnCount = 1;
        tlpResultado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpResultado.Controls.Add(lblClaveActivacionTitulo, 0, 0);
        tlpResultado.Controls.Add(txtClaveActivacion, 0, 1);
        tlpResultado.Controls.Add(lblInterfaceTitulo, 0, 2);
        tlpResultado.Controls.Add(txtInterface, 0, 3);
        tlpResultado.Controls.Add(lblPeerTitulo, 0, 4);
        tlpResultado.Controls.Add(txtPeer, 0, 5);
        tlpResultado.Controls.Add(lblComandoTitulo, 0, 6);
        tlpResultado.Controls.Add(txtComando, 0, 7);
        tlpResultado.Dock = DockStyle.Fill;
        tlpResultado.Location = new Point(0, 4);
        tlpResultado.Name = "tlpResultado";
        tlpResultado.Padding = new Padding(12);
        tlpResultado.RowCount = 8;
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpResultado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpResultado.Size = new Size(540, 308);
        tlpResultado.TabIndex = 1;
        //
        // lblClaveActivacionTitulo
        //
        lblClaveActivacionTitulo.AutoSize = true;
        lblClaveActivacionTitulo.Location = new Point(15, 15);
        lblClaveActivacionTitulo.Name = "lblClaveActivacionTitulo";
        lblClaveActivacionTitulo.Size = new Size(152, 15);
        lblClaveActivacionTitulo.TabIndex = 0;
        lblClaveActivacionTitulo.Text = "Clave activación (una vez):";
        //
        // txtClaveActivacion
        //
        txtClaveActivacion.Dock = DockStyle.Top;
        txtClaveActivacion.Font = new Font("Consolas", 10F, FontStyle.Bold);
        txtClaveActivacion.Location = new Point(15, 33);
        txtClaveActivacion.Name = "txtClaveActivacion";
        txtClaveActivacion.ReadOnly = true;
        txtClaveActivacion.Size = new Size(510, 23);
        txtClaveActivacion.TabIndex = 1;
        //
        // lblInterfaceTitulo
        //
        lblInterfaceTitulo.AutoSize = true;
        lblInterfaceTitulo.Location = new Point(15, 59);
        lblInterfaceTitulo.Name = "lblInterfaceTitulo";
        lblInterfaceTitulo.Size = new Size(63, 15);
        lblInterfaceTitulo.TabIndex = 2;
        lblInterfaceTitulo.Text = "[Interface]";
        //
        // txtInterface
        //
        txtInterface.Dock = DockStyle.Fill;
        txtInterface.Font = new Font("Consolas", 9F);
        txtInterface.Location = new Point(15, 77);
        txtInterface.Multiline = true;
        txtInterface.Name = "txtInterface";
        txtInterface.ReadOnly = true;
        txtInterface.ScrollBars = ScrollBars.Vertical;
        txtInterface.Size = new Size(510, 66);
        txtInterface.TabIndex = 3;
        //
        // lblPeerTitulo
        //
        lblPeerTitulo.AutoSize = true;
        lblPeerTitulo.Location = new Point(15, 146);
        lblPeerTitulo.Name = "lblPeerTitulo";
        lblPeerTitulo.Size = new Size(40, 15);
        lblPeerTitulo.TabIndex = 4;
        lblPeerTitulo.Text = "[Peer]";
        //
        // txtPeer
        //
        txtPeer.Dock = DockStyle.Fill;
        txtPeer.Font = new Font("Consolas", 9F);
        txtPeer.Location = new Point(15, 164);
        txtPeer.Multiline = true;
        txtPeer.Name = "txtPeer";
        txtPeer.ReadOnly = true;
        txtPeer.ScrollBars = ScrollBars.Vertical;
        txtPeer.Size = new Size(510, 66);
        txtPeer.TabIndex = 5;
        //
        // lblComandoTitulo
        //
        lblComandoTitulo.AutoSize = true;
        lblComandoTitulo.Location = new Point(15, 233);
        lblComandoTitulo.Name = "lblComandoTitulo";
        lblComandoTitulo.Size = new Size(137, 15);
        lblComandoTitulo.TabIndex = 6;
        lblComandoTitulo.Text = "Comando VPS (manual):";
        //
        // txtComando
        //
        txtComando.Dock = DockStyle.Top;
        txtComando.Font = new Font("Consolas", 9F);
        txtComando.Location = new Point(15, 251);
        txtComando.Name = "txtComando";
        txtComando.ReadOnly = true;
        txtComando.Size = new Size(510, 22);
        txtComando.TabIndex = 7;
        //
        // flpResultadoBotones
        //
        flpResultadoBotones.Controls.Add(btnCerrarResultado);
        flpResultadoBotones.Dock = DockStyle.Bottom;
        flpResultadoBotones.Location = new Point(0, 312);
        flpResultadoBotones.Name = "flpResultadoBotones";
        flpResultadoBotones.Padding = new Padding(12, 8, 12, 8);
        flpResultadoBotones.Size = new Size(540, 48);
        flpResultadoBotones.TabIndex = 2;
        //
        // btnCerrarResultado
        //
        btnCerrarResultado.DialogResult = DialogResult.OK;
        btnCerrarResultado.Location = new Point(15, 11);
        btnCerrarResultado.Name = "btnCerrarResultado";
        btnCerrarResultado.Size = new Size(100, 28);
        btnCerrarResultado.TabIndex = 0;
        btnCerrarResultado.Text = "Cerrar";
        btnCerrarResultado.UseVisualStyleBackColor = true;
        //
        // DialogoAltaEstacionHub
        //
        AcceptButton = btnCrear;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancelEntrada;
        ClientSize = new Size(540, 360);
        Controls.Add(pnlResultado);
        Controls.Add(pnlEntrada);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "DialogoAltaEstacionHub";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Nueva estación hub";
        pnlEntrada.ResumeLayout(false);
        tlpEntrada.ResumeLayout(false);
        tlpEntrada.PerformLayout();
        flpEntradaBotones.ResumeLayout(false);
        pnlResultado.ResumeLayout(false);
        pnlResultado.PerformLayout();
        flowCopiarResultado.ResumeLayout(false);
        flowCopiarResultado.PerformLayout();
        tlpResultado.ResumeLayout(false);
        tlpResultado.PerformLayout();
        flpResultadoBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
