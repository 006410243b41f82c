namespace ZalraRa.Bandeja;

public partial class FormPrincipal
{
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        var dataGridViewCellStyleServicios = new System.Windows.Forms.DataGridViewCellStyle();
        this.iconoBandeja = new System.Windows.Forms.NotifyIcon(this.components);
        this.timerVigilancia = new System.Windows.Forms.Timer(this.components);
        this.timerActualizaciones = new System.Windows.Forms.Timer(this.components);
        this.timerServicio = new System.Windows.Forms.Timer(this.components);
        this.tabPrincipal = new System.Windows.Forms.TabControl();
        this.tabCoordinador = new System.Windows.Forms.TabPage();
        this.pnlGridEquipos = new System.Windows.Forms.Panel();
        this.dgvRedes = new System.Windows.Forms.DataGridView();
        this.colRed = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colEquipo = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colIpVirtual = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colMascara = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colGateway = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colCoordinador = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colPing = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colServicios = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.lblEquipos = new System.Windows.Forms.Label();
        this.flpToolbarEquipos = new System.Windows.Forms.FlowLayoutPanel();
        this.btnConfigServicios = new System.Windows.Forms.Button();
        this.btnNuevaEstacionHub = new System.Windows.Forms.Button();
        this.btnCopiarConfHub = new System.Windows.Forms.Button();
        this.btnEditarAliasHub = new System.Windows.Forms.Button();
        this.btnEliminarEstacionHub = new System.Windows.Forms.Button();
        this.btnConfigSshVps = new System.Windows.Forms.Button();
        this.btnProbarPing = new System.Windows.Forms.Button();
        this.btnProbarSql = new System.Windows.Forms.Button();
        this.btnPingSql = new System.Windows.Forms.Button();
        this.flpTituloEquipos = new System.Windows.Forms.FlowLayoutPanel();
        this.btnRefrescarEquipos = new System.Windows.Forms.Button();
        this.lblSeccionEquipos = new System.Windows.Forms.Label();
        this.grpCredencialesVps = new System.Windows.Forms.GroupBox();
        this.tlpCoordinador = new System.Windows.Forms.TableLayoutPanel();
        this.flpFilaCoordinador = new System.Windows.Forms.FlowLayoutPanel();
        this.flpUrlVps = new System.Windows.Forms.FlowLayoutPanel();
        this.lblCoordinador = new System.Windows.Forms.Label();
        this.txtUrlVps = new System.Windows.Forms.TextBox();
        this.flpUsuario = new System.Windows.Forms.FlowLayoutPanel();
        this.lblUsuario = new System.Windows.Forms.Label();
        this.txtUsuario = new System.Windows.Forms.TextBox();
        this.flpClave = new System.Windows.Forms.FlowLayoutPanel();
        this.lblClave = new System.Windows.Forms.Label();
        this.txtClave = new System.Windows.Forms.TextBox();
        this.flpBotonesCoordinador = new System.Windows.Forms.FlowLayoutPanel();
        this.btnEnviarOtp = new System.Windows.Forms.Button();
        this.btnProbarConexion = new System.Windows.Forms.Button();
        this.btnIniciarSesion = new System.Windows.Forms.Button();
        this.lblAyudaCoordinador = new System.Windows.Forms.Label();
        this.tabInicio = new System.Windows.Forms.TabPage();
        this.lstMisRedes = new System.Windows.Forms.ListBox();
        this.lblMisRedes = new System.Windows.Forms.Label();
        this.flpConexion = new System.Windows.Forms.FlowLayoutPanel();
        this.lblEtiquetaHub = new System.Windows.Forms.Label();
        this.btnConectarRed = new System.Windows.Forms.Button();
        this.btnDesconectarRed = new System.Windows.Forms.Button();
        this.btnReinstalarVpn = new System.Windows.Forms.Button();
        this.pnlEstadoTarjeta = new System.Windows.Forms.Panel();
        this.lblEstado = new System.Windows.Forms.Label();
        this.lblBadgeConexion = new System.Windows.Forms.Label();
        this.tabSistema = new System.Windows.Forms.TabPage();
        this.lblModoAdmin = new System.Windows.Forms.Label();
        this.grpWireGuard = new System.Windows.Forms.GroupBox();
        this.txtConsolaEstadoRequisitos = new System.Windows.Forms.TextBox();
        this.lblEstadoWireGuard = new System.Windows.Forms.Label();
        this.flpBotonesRequisitosVpn = new System.Windows.Forms.FlowLayoutPanel();
        this.btnComprobarEstadoRequisitos = new System.Windows.Forms.Button();
        this.btnReinstalarWireGuard = new System.Windows.Forms.Button();
        this.btnDiagnostico = new System.Windows.Forms.Button();
        this.btnPruebasRapidas = new System.Windows.Forms.Button();
        this.btnFirewallLocal = new System.Windows.Forms.Button();
        this.btnLogs = new System.Windows.Forms.Button();
        this.grpSeguridad = new System.Windows.Forms.GroupBox();
        this.lblAyudaSeguridad = new System.Windows.Forms.Label();
        this.btnAplicarPermisos = new System.Windows.Forms.Button();
        this.btnRepararInicioWindows = new System.Windows.Forms.Button();
        this.cboModoPermisos = new System.Windows.Forms.ComboBox();
        this.lblModoPermisos = new System.Windows.Forms.Label();
        this.chkServicioPersistente = new System.Windows.Forms.CheckBox();
        this.chkActualizarWireGuard = new System.Windows.Forms.CheckBox();
        this.chkIniciarConWindows = new System.Windows.Forms.CheckBox();
        this.statusBar = new System.Windows.Forms.StatusStrip();
        this.lblEstadoCoordinador = new System.Windows.Forms.ToolStripStatusLabel();
        this.lblEstadoClaveLocal = new System.Windows.Forms.ToolStripStatusLabel();
        this.lblMensajeEstado = new System.Windows.Forms.ToolStripStatusLabel();
        this.lblVersion = new System.Windows.Forms.ToolStripStatusLabel();
        this.panelEncabezado = new PanelEncabezado();
        this.tabPrincipal.SuspendLayout();
        this.tabCoordinador.SuspendLayout();
        this.pnlGridEquipos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dgvRedes)).BeginInit();
        this.flpToolbarEquipos.SuspendLayout();
        this.flpTituloEquipos.SuspendLayout();
        this.grpCredencialesVps.SuspendLayout();
        this.tlpCoordinador.SuspendLayout();
        this.flpFilaCoordinador.SuspendLayout();
        this.flpUrlVps.SuspendLayout();
        this.flpUsuario.SuspendLayout();
        this.flpClave.SuspendLayout();
        this.flpBotonesCoordinador.SuspendLayout();
        this.tabInicio.SuspendLayout();
        this.flpConexion.SuspendLayout();
        this.pnlEstadoTarjeta.SuspendLayout();
        this.tabSistema.SuspendLayout();
        this.grpWireGuard.SuspendLayout();
        this.flpBotonesRequisitosVpn.SuspendLayout();
        this.grpSeguridad.SuspendLayout();
        this.statusBar.SuspendLayout();
        this.SuspendLayout();

        this.iconoBandeja.Text = "ZalraRa — Desconectado";
        this.iconoBandeja.Visible = true;
        this.iconoBandeja.DoubleClick += new System.EventHandler(this.iconoBandeja_DoubleClick);

        this.timerVigilancia.Interval = 60000;
        this.timerVigilancia.Tick += new System.EventHandler(this.timerVigilancia_Tick);
        this.timerActualizaciones.Interval = 21600000;
        this.timerActualizaciones.Tick += new System.EventHandler(this.timerActualizaciones_Tick);
        this.timerServicio.Interval = 8000;
        this.timerServicio.Tick += new System.EventHandler(this.timerServicio_Tick);

        // tabPrincipal
        this.tabPrincipal.Controls.Add(this.tabCoordinador);
        this.tabPrincipal.Controls.Add(this.tabInicio);
        this.tabPrincipal.Controls.Add(this.tabSistema);
        this.tabPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tabPrincipal.Location = new System.Drawing.Point(0, 64);
        this.tabPrincipal.Name = "tabPrincipal";
        this.tabPrincipal.Padding = new System.Drawing.Point(12, 6);
        this.tabPrincipal.SelectedIndex = 0;
        this.tabPrincipal.Size = new System.Drawing.Size(1221, 615);
        this.tabPrincipal.TabIndex = 1;
        this.tabPrincipal.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this.tabPrincipal_Selecting);

        // tabCoordinador
        this.tabCoordinador.Controls.Add(this.pnlGridEquipos);
        this.tabCoordinador.Controls.Add(this.flpToolbarEquipos);
        this.tabCoordinador.Controls.Add(this.flpTituloEquipos);
        this.tabCoordinador.Controls.Add(this.grpCredencialesVps);
        this.tabCoordinador.Controls.Add(this.lblAyudaCoordinador);
        this.tabCoordinador.Location = new System.Drawing.Point(4, 30);
        this.tabCoordinador.Name = "tabCoordinador";
        this.tabCoordinador.Padding = new System.Windows.Forms.Padding(8);
        this.tabCoordinador.Size = new System.Drawing.Size(1213, 581);
        this.tabCoordinador.TabIndex = 0;
        this.tabCoordinador.Text = "Equipos";
        this.tabCoordinador.UseVisualStyleBackColor = true;

        this.pnlGridEquipos.Controls.Add(this.dgvRedes);
        this.pnlGridEquipos.Controls.Add(this.lblEquipos);
        this.pnlGridEquipos.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pnlGridEquipos.Location = new System.Drawing.Point(8, 161);
        this.pnlGridEquipos.Name = "pnlGridEquipos";
        this.pnlGridEquipos.Size = new System.Drawing.Size(1197, 412);
        this.pnlGridEquipos.TabIndex = 5;

        this.dgvRedes.AllowUserToAddRows = false;
        this.dgvRedes.AllowUserToDeleteRows = false;
        this.dgvRedes.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        this.dgvRedes.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        this.dgvRedes.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colRed, this.colEquipo, this.colIpVirtual, this.colMascara, this.colGateway,
            this.colCoordinador, this.colPing, this.colServicios });
        this.dgvRedes.Dock = System.Windows.Forms.DockStyle.Fill;
        this.dgvRedes.Location = new System.Drawing.Point(0, 0);
        this.dgvRedes.MultiSelect = false;
        this.dgvRedes.Name = "dgvRedes";
        this.dgvRedes.ReadOnly = true;
        this.dgvRedes.RowHeadersVisible = false;
        this.dgvRedes.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        this.dgvRedes.Size = new System.Drawing.Size(1197, 388);
        this.dgvRedes.TabIndex = 0;
        this.dgvRedes.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvRedes_CellDoubleClick);

        this.colRed.FillWeight = 12F;
        this.colRed.HeaderText = "Red";
        this.colRed.Name = "colRed";
        this.colRed.ReadOnly = true;
        this.colEquipo.FillWeight = 16F;
        this.colEquipo.HeaderText = "Equipo";
        this.colEquipo.Name = "colEquipo";
        this.colEquipo.ReadOnly = true;
        this.colIpVirtual.FillWeight = 11F;
        this.colIpVirtual.HeaderText = "IP";
        this.colIpVirtual.Name = "colIpVirtual";
        this.colIpVirtual.ReadOnly = true;
        this.colMascara.FillWeight = 11F;
        this.colMascara.HeaderText = "Máscara";
        this.colMascara.Name = "colMascara";
        this.colMascara.ReadOnly = true;
        this.colGateway.FillWeight = 11F;
        this.colGateway.HeaderText = "Gateway";
        this.colGateway.Name = "colGateway";
        this.colGateway.ReadOnly = true;
        this.colCoordinador.FillWeight = 14F;
        this.colCoordinador.HeaderText = "Estado VPN";
        this.colCoordinador.Name = "colCoordinador";
        this.colCoordinador.ReadOnly = true;
        this.colPing.FillWeight = 10F;
        this.colPing.HeaderText = "Ping";
        this.colPing.Name = "colPing";
        this.colPing.ReadOnly = true;
        dataGridViewCellStyleServicios.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
        this.colServicios.DefaultCellStyle = dataGridViewCellStyleServicios;
        this.colServicios.FillWeight = 18F;
        this.colServicios.HeaderText = "Servicios";
        this.colServicios.Name = "colServicios";
        this.colServicios.ReadOnly = true;

        this.lblEquipos.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblEquipos.ForeColor = System.Drawing.Color.FromArgb(100, 110, 130);
        this.lblEquipos.Location = new System.Drawing.Point(0, 388);
        this.lblEquipos.Name = "lblEquipos";
        this.lblEquipos.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
        this.lblEquipos.Size = new System.Drawing.Size(1197, 24);
        this.lblEquipos.TabIndex = 1;
        this.lblEquipos.Text = "Verde = servicio OK · Configurar servicios = MySQL/Postgres/SQL · Doble clic = exportar conf";
        this.lblEquipos.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        // flpToolbarEquipos
        this.flpToolbarEquipos.AutoSize = true;
        this.flpToolbarEquipos.Controls.Add(this.btnConfigServicios);
        this.flpToolbarEquipos.Controls.Add(this.btnNuevaEstacionHub);
        this.flpToolbarEquipos.Controls.Add(this.btnCopiarConfHub);
        this.flpToolbarEquipos.Controls.Add(this.btnEditarAliasHub);
        this.flpToolbarEquipos.Controls.Add(this.btnEliminarEstacionHub);
        this.flpToolbarEquipos.Controls.Add(this.btnConfigSshVps);
        this.flpToolbarEquipos.Controls.Add(this.btnProbarPing);
        this.flpToolbarEquipos.Controls.Add(this.btnProbarSql);
        this.flpToolbarEquipos.Controls.Add(this.btnPingSql);
        this.flpToolbarEquipos.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpToolbarEquipos.Location = new System.Drawing.Point(8, 120);
        this.flpToolbarEquipos.Name = "flpToolbarEquipos";
        this.flpToolbarEquipos.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
        this.flpToolbarEquipos.Size = new System.Drawing.Size(1197, 41);
        this.flpToolbarEquipos.TabIndex = 4;

        this.btnConfigServicios.AutoSize = true;
        this.btnConfigServicios.Location = new System.Drawing.Point(3, 2);
        this.btnConfigServicios.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnConfigServicios.MinimumSize = new System.Drawing.Size(130, 28);
        this.btnConfigServicios.Name = "btnConfigServicios";
        this.btnConfigServicios.Size = new System.Drawing.Size(130, 28);
        this.btnConfigServicios.TabIndex = 12;
        this.btnConfigServicios.Text = "Configurar servicios";
        this.btnConfigServicios.UseVisualStyleBackColor = true;
        this.btnConfigServicios.Click += new System.EventHandler(this.btnConfigServicios_Click);

        this.btnNuevaEstacionHub.AutoSize = true;
        this.btnNuevaEstacionHub.Location = new System.Drawing.Point(139, 2);
        this.btnNuevaEstacionHub.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnNuevaEstacionHub.MinimumSize = new System.Drawing.Size(110, 28);
        this.btnNuevaEstacionHub.Name = "btnNuevaEstacionHub";
        this.btnNuevaEstacionHub.Size = new System.Drawing.Size(110, 28);
        this.btnNuevaEstacionHub.TabIndex = 7;
        this.btnNuevaEstacionHub.Text = "Nueva estación";
        this.btnNuevaEstacionHub.UseVisualStyleBackColor = true;
        this.btnNuevaEstacionHub.Click += new System.EventHandler(this.btnNuevaEstacionHub_Click);

        this.btnCopiarConfHub.AutoSize = true;
        this.btnCopiarConfHub.Location = new System.Drawing.Point(255, 2);
        this.btnCopiarConfHub.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnCopiarConfHub.MinimumSize = new System.Drawing.Size(90, 28);
        this.btnCopiarConfHub.Name = "btnCopiarConfHub";
        this.btnCopiarConfHub.Size = new System.Drawing.Size(90, 28);
        this.btnCopiarConfHub.TabIndex = 8;
        this.btnCopiarConfHub.Text = "Exportar conf";
        this.btnCopiarConfHub.UseVisualStyleBackColor = true;
        this.btnCopiarConfHub.Click += new System.EventHandler(this.btnCopiarConfHub_Click);

        this.btnEditarAliasHub.AutoSize = true;
        this.btnEditarAliasHub.Location = new System.Drawing.Point(351, 2);
        this.btnEditarAliasHub.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnEditarAliasHub.MinimumSize = new System.Drawing.Size(90, 28);
        this.btnEditarAliasHub.Name = "btnEditarAliasHub";
        this.btnEditarAliasHub.Size = new System.Drawing.Size(90, 28);
        this.btnEditarAliasHub.TabIndex = 11;
        this.btnEditarAliasHub.Text = "Editar alias";
        this.btnEditarAliasHub.UseVisualStyleBackColor = true;
        this.btnEditarAliasHub.Click += new System.EventHandler(this.btnEditarAliasHub_Click);

        this.btnEliminarEstacionHub.AutoSize = true;
        this.btnEliminarEstacionHub.Location = new System.Drawing.Point(447, 2);
        this.btnEliminarEstacionHub.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnEliminarEstacionHub.MinimumSize = new System.Drawing.Size(120, 28);
        this.btnEliminarEstacionHub.Name = "btnEliminarEstacionHub";
        this.btnEliminarEstacionHub.Size = new System.Drawing.Size(120, 28);
        this.btnEliminarEstacionHub.TabIndex = 9;
        this.btnEliminarEstacionHub.Text = "Eliminar estación";
        this.btnEliminarEstacionHub.UseVisualStyleBackColor = true;
        this.btnEliminarEstacionHub.Click += new System.EventHandler(this.btnEliminarEstacionHub_Click);

        this.btnConfigSshVps.AutoSize = true;
        this.btnConfigSshVps.Location = new System.Drawing.Point(573, 2);
        this.btnConfigSshVps.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnConfigSshVps.MinimumSize = new System.Drawing.Size(120, 28);
        this.btnConfigSshVps.Name = "btnConfigSshVps";
        this.btnConfigSshVps.Size = new System.Drawing.Size(121, 28);
        this.btnConfigSshVps.TabIndex = 10;
        this.btnConfigSshVps.Text = "Configurar SSH VPS";
        this.btnConfigSshVps.UseVisualStyleBackColor = true;
        this.btnConfigSshVps.Click += new System.EventHandler(this.btnConfigSshVps_Click);

        this.btnProbarPing.AutoSize = true;
        this.btnProbarPing.Location = new System.Drawing.Point(700, 2);
        this.btnProbarPing.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnProbarPing.MinimumSize = new System.Drawing.Size(90, 28);
        this.btnProbarPing.Name = "btnProbarPing";
        this.btnProbarPing.Size = new System.Drawing.Size(90, 28);
        this.btnProbarPing.TabIndex = 2;
        this.btnProbarPing.Text = "Probar ping";
        this.btnProbarPing.UseVisualStyleBackColor = true;
        this.btnProbarPing.Click += new System.EventHandler(this.btnProbarPing_Click);

        this.btnProbarSql.AutoSize = true;
        this.btnProbarSql.Location = new System.Drawing.Point(796, 2);
        this.btnProbarSql.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnProbarSql.MinimumSize = new System.Drawing.Size(90, 28);
        this.btnProbarSql.Name = "btnProbarSql";
        this.btnProbarSql.Size = new System.Drawing.Size(100, 28);
        this.btnProbarSql.TabIndex = 3;
        this.btnProbarSql.Text = "Probar servicios";
        this.btnProbarSql.UseVisualStyleBackColor = true;
        this.btnProbarSql.Click += new System.EventHandler(this.btnProbarSql_Click);

        this.btnPingSql.AutoSize = true;
        this.btnPingSql.Location = new System.Drawing.Point(902, 2);
        this.btnPingSql.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnPingSql.MinimumSize = new System.Drawing.Size(90, 28);
        this.btnPingSql.Name = "btnPingSql";
        this.btnPingSql.Size = new System.Drawing.Size(100, 28);
        this.btnPingSql.TabIndex = 4;
        this.btnPingSql.Text = "Ping + servicios";
        this.btnPingSql.UseVisualStyleBackColor = true;
        this.btnPingSql.Click += new System.EventHandler(this.btnPingSql_Click);

        this.flpTituloEquipos.AutoSize = true;
        this.flpTituloEquipos.Controls.Add(this.btnRefrescarEquipos);
        this.flpTituloEquipos.Controls.Add(this.lblSeccionEquipos);
        this.flpTituloEquipos.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpTituloEquipos.Location = new System.Drawing.Point(8, 86);
        this.flpTituloEquipos.Margin = new System.Windows.Forms.Padding(0);
        this.flpTituloEquipos.Name = "flpTituloEquipos";
        this.flpTituloEquipos.Size = new System.Drawing.Size(1197, 34);
        this.flpTituloEquipos.TabIndex = 3;
        this.flpTituloEquipos.WrapContents = false;

        this.btnRefrescarEquipos.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.btnRefrescarEquipos.Location = new System.Drawing.Point(0, 8);
        this.btnRefrescarEquipos.Margin = new System.Windows.Forms.Padding(0, 8, 4, 4);
        this.btnRefrescarEquipos.Name = "btnRefrescarEquipos";
        this.btnRefrescarEquipos.Size = new System.Drawing.Size(22, 22);
        this.btnRefrescarEquipos.TabIndex = 13;
        this.btnRefrescarEquipos.Text = "↻";
        this.btnRefrescarEquipos.UseVisualStyleBackColor = true;
        this.btnRefrescarEquipos.Click += new System.EventHandler(this.btnRefrescarEquipos_Click);

        this.lblSeccionEquipos.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblSeccionEquipos.AutoSize = true;
        this.lblSeccionEquipos.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.lblSeccionEquipos.Location = new System.Drawing.Point(26, 12);
        this.lblSeccionEquipos.Margin = new System.Windows.Forms.Padding(0, 10, 0, 4);
        this.lblSeccionEquipos.Name = "lblSeccionEquipos";
        this.lblSeccionEquipos.Size = new System.Drawing.Size(115, 15);
        this.lblSeccionEquipos.TabIndex = 0;
        this.lblSeccionEquipos.Text = "Estaciones en la red";
        this.lblSeccionEquipos.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        this.grpCredencialesVps.Controls.Add(this.tlpCoordinador);
        this.grpCredencialesVps.Dock = System.Windows.Forms.DockStyle.Top;
        this.grpCredencialesVps.Location = new System.Drawing.Point(8, 32);
        this.grpCredencialesVps.Name = "grpCredencialesVps";
        this.grpCredencialesVps.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
        this.grpCredencialesVps.Size = new System.Drawing.Size(1197, 54);
        this.grpCredencialesVps.TabIndex = 2;
        this.grpCredencialesVps.TabStop = false;
        this.grpCredencialesVps.Text = "Sesión coordinador (VPS)";

        this.tlpCoordinador.ColumnCount = 1;
        this.tlpCoordinador.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpCoordinador.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tlpCoordinador.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tlpCoordinador.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tlpCoordinador.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tlpCoordinador.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tlpCoordinador.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        this.tlpCoordinador.Controls.Add(this.flpFilaCoordinador, 0, 0);
        this.tlpCoordinador.Location = new System.Drawing.Point(12, 11);
        this.tlpCoordinador.Name = "tlpCoordinador";
        this.tlpCoordinador.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
        this.tlpCoordinador.RowCount = 1;
        this.tlpCoordinador.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCoordinador.Size = new System.Drawing.Size(1170, 44);
        this.tlpCoordinador.TabIndex = 0;

        this.flpFilaCoordinador.Controls.Add(this.flpUrlVps);
        this.flpFilaCoordinador.Controls.Add(this.flpUsuario);
        this.flpFilaCoordinador.Controls.Add(this.flpClave);
        this.flpFilaCoordinador.Controls.Add(this.flpBotonesCoordinador);
        this.flpFilaCoordinador.Location = new System.Drawing.Point(3, 7);
        this.flpFilaCoordinador.Name = "flpFilaCoordinador";
        this.flpFilaCoordinador.Size = new System.Drawing.Size(1160, 38);
        this.flpFilaCoordinador.TabIndex = 7;
        this.flpFilaCoordinador.WrapContents = false;

        this.flpUrlVps.Controls.Add(this.lblCoordinador);
        this.flpUrlVps.Controls.Add(this.txtUrlVps);
        this.flpUrlVps.Location = new System.Drawing.Point(3, 3);
        this.flpUrlVps.Name = "flpUrlVps";
        this.flpUrlVps.Size = new System.Drawing.Size(304, 34);
        this.flpUrlVps.TabIndex = 3;
        this.flpUrlVps.WrapContents = false;

        this.lblCoordinador.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCoordinador.AutoSize = true;
        this.lblCoordinador.Location = new System.Drawing.Point(3, 7);
        this.lblCoordinador.Name = "lblCoordinador";
        this.lblCoordinador.Size = new System.Drawing.Size(108, 15);
        this.lblCoordinador.TabIndex = 0;
        this.lblCoordinador.Text = "Coordinador (VPS):";

        this.txtUrlVps.Location = new System.Drawing.Point(120, 3);
        this.txtUrlVps.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
        this.txtUrlVps.Name = "txtUrlVps";
        this.txtUrlVps.Size = new System.Drawing.Size(180, 23);
        this.txtUrlVps.TabIndex = 1;

        this.flpUsuario.Controls.Add(this.lblUsuario);
        this.flpUsuario.Controls.Add(this.txtUsuario);
        this.flpUsuario.Location = new System.Drawing.Point(313, 3);
        this.flpUsuario.Name = "flpUsuario";
        this.flpUsuario.Size = new System.Drawing.Size(250, 34);
        this.flpUsuario.TabIndex = 3;
        this.flpUsuario.WrapContents = false;

        this.lblUsuario.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblUsuario.AutoSize = true;
        this.lblUsuario.Location = new System.Drawing.Point(3, 7);
        this.lblUsuario.Name = "lblUsuario";
        this.lblUsuario.Size = new System.Drawing.Size(39, 15);
        this.lblUsuario.TabIndex = 2;
        this.lblUsuario.Text = "Email:";

        this.txtUsuario.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.txtUsuario.Location = new System.Drawing.Point(51, 3);
        this.txtUsuario.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
        this.txtUsuario.Name = "txtUsuario";
        this.txtUsuario.Size = new System.Drawing.Size(190, 23);
        this.txtUsuario.TabIndex = 3;
        this.txtUsuario.Text = "admin@correo.example";

        this.flpClave.Controls.Add(this.lblClave);
        this.flpClave.Controls.Add(this.txtClave);
        this.flpClave.Location = new System.Drawing.Point(569, 3);
        this.flpClave.Name = "flpClave";
        this.flpClave.Size = new System.Drawing.Size(200, 34);
        this.flpClave.TabIndex = 2;
        this.flpClave.WrapContents = false;

        this.lblClave.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblClave.AutoSize = true;
        this.lblClave.Location = new System.Drawing.Point(3, 7);
        this.lblClave.Name = "lblClave";
        this.lblClave.Size = new System.Drawing.Size(74, 15);
        this.lblClave.TabIndex = 4;
        this.lblClave.Text = "Código OTP:";

        this.txtClave.Location = new System.Drawing.Point(86, 3);
        this.txtClave.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
        this.txtClave.MaxLength = 8;
        this.txtClave.Name = "txtClave";
        this.txtClave.Size = new System.Drawing.Size(100, 23);
        this.txtClave.TabIndex = 5;

        this.flpBotonesCoordinador.AutoSize = true;
        this.flpBotonesCoordinador.Controls.Add(this.btnEnviarOtp);
        this.flpBotonesCoordinador.Controls.Add(this.btnProbarConexion);
        this.flpBotonesCoordinador.Controls.Add(this.btnIniciarSesion);
        this.flpBotonesCoordinador.Location = new System.Drawing.Point(775, 3);
        this.flpBotonesCoordinador.Name = "flpBotonesCoordinador";
        this.flpBotonesCoordinador.Size = new System.Drawing.Size(371, 34);
        this.flpBotonesCoordinador.TabIndex = 6;
        this.flpBotonesCoordinador.WrapContents = false;

        this.btnEnviarOtp.AutoSize = true;
        this.btnEnviarOtp.Location = new System.Drawing.Point(3, 3);
        this.btnEnviarOtp.MinimumSize = new System.Drawing.Size(110, 28);
        this.btnEnviarOtp.Name = "btnEnviarOtp";
        this.btnEnviarOtp.Size = new System.Drawing.Size(110, 28);
        this.btnEnviarOtp.TabIndex = 0;
        this.btnEnviarOtp.Text = "Enviar código";
        this.btnEnviarOtp.UseVisualStyleBackColor = true;
        this.btnEnviarOtp.Click += new System.EventHandler(this.btnEnviarOtp_Click);

        this.btnProbarConexion.AutoSize = true;
        this.btnProbarConexion.Location = new System.Drawing.Point(119, 3);
        this.btnProbarConexion.MinimumSize = new System.Drawing.Size(120, 28);
        this.btnProbarConexion.Name = "btnProbarConexion";
        this.btnProbarConexion.Size = new System.Drawing.Size(120, 28);
        this.btnProbarConexion.TabIndex = 1;
        this.btnProbarConexion.Text = "Probar URL";
        this.btnProbarConexion.UseVisualStyleBackColor = true;
        this.btnProbarConexion.Click += new System.EventHandler(this.btnProbarConexion_Click);

        this.btnIniciarSesion.AutoSize = true;
        this.btnIniciarSesion.Location = new System.Drawing.Point(248, 3);
        this.btnIniciarSesion.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
        this.btnIniciarSesion.MinimumSize = new System.Drawing.Size(120, 28);
        this.btnIniciarSesion.Name = "btnIniciarSesion";
        this.btnIniciarSesion.Size = new System.Drawing.Size(120, 28);
        this.btnIniciarSesion.TabIndex = 2;
        this.btnIniciarSesion.Text = "Iniciar sesión";
        this.btnIniciarSesion.UseVisualStyleBackColor = true;
        this.btnIniciarSesion.Click += new System.EventHandler(this.btnIniciarSesion_Click);

        this.lblAyudaCoordinador.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblAyudaCoordinador.ForeColor = System.Drawing.Color.FromArgb(80, 90, 110);
        this.lblAyudaCoordinador.Location = new System.Drawing.Point(8, 8);
        this.lblAyudaCoordinador.Name = "lblAyudaCoordinador";
        this.lblAyudaCoordinador.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
        this.lblAyudaCoordinador.Size = new System.Drawing.Size(1197, 24);
        this.lblAyudaCoordinador.TabIndex = 0;
        this.lblAyudaCoordinador.Text =
            "Login OTP: email admin → Enviar código → pegar OTP del correo (distinto de la clave local en Sistema).";

        // tabInicio
        this.tabInicio.Controls.Add(this.lstMisRedes);
        this.tabInicio.Controls.Add(this.lblMisRedes);
        this.tabInicio.Controls.Add(this.flpConexion);
        this.tabInicio.Controls.Add(this.pnlEstadoTarjeta);
        this.tabInicio.Location = new System.Drawing.Point(4, 30);
        this.tabInicio.Name = "tabInicio";
        this.tabInicio.Padding = new System.Windows.Forms.Padding(8);
        this.tabInicio.Size = new System.Drawing.Size(1213, 581);
        this.tabInicio.TabIndex = 1;
        this.tabInicio.Text = "Conexión VPN";
        this.tabInicio.UseVisualStyleBackColor = true;

        this.lstMisRedes.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lstMisRedes.FormattingEnabled = true;
        this.lstMisRedes.ItemHeight = 15;
        this.lstMisRedes.Location = new System.Drawing.Point(8, 152);
        this.lstMisRedes.Name = "lstMisRedes";
        this.lstMisRedes.Size = new System.Drawing.Size(1197, 421);
        this.lstMisRedes.TabIndex = 4;

        this.lblMisRedes.AutoSize = true;
        this.lblMisRedes.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblMisRedes.Location = new System.Drawing.Point(8, 125);
        this.lblMisRedes.Name = "lblMisRedes";
        this.lblMisRedes.Padding = new System.Windows.Forms.Padding(0, 8, 0, 4);
        this.lblMisRedes.Size = new System.Drawing.Size(94, 27);
        this.lblMisRedes.TabIndex = 3;
        this.lblMisRedes.Text = "Estado del túnel:";

        this.flpConexion.AutoSize = true;
        this.flpConexion.Controls.Add(this.lblEtiquetaHub);
        this.flpConexion.Controls.Add(this.btnConectarRed);
        this.flpConexion.Controls.Add(this.btnDesconectarRed);
        this.flpConexion.Controls.Add(this.btnReinstalarVpn);
        this.flpConexion.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpConexion.Location = new System.Drawing.Point(8, 80);
        this.flpConexion.Name = "flpConexion";
        this.flpConexion.Padding = new System.Windows.Forms.Padding(0, 8, 0, 4);
        this.flpConexion.Size = new System.Drawing.Size(1197, 45);
        this.flpConexion.TabIndex = 1;
        this.flpConexion.WrapContents = false;

        this.lblEtiquetaHub.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblEtiquetaHub.AutoSize = true;
        this.lblEtiquetaHub.Location = new System.Drawing.Point(3, 21);
        this.lblEtiquetaHub.Margin = new System.Windows.Forms.Padding(3, 8, 12, 0);
        this.lblEtiquetaHub.Name = "lblEtiquetaHub";
        this.lblEtiquetaHub.Size = new System.Drawing.Size(129, 15);
        this.lblEtiquetaHub.TabIndex = 0;
        this.lblEtiquetaHub.Text = "Hub VPS (10.50.1.0/24):";

        this.btnConectarRed.AutoSize = true;
        this.btnConectarRed.Location = new System.Drawing.Point(147, 10);
        this.btnConectarRed.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnConectarRed.MinimumSize = new System.Drawing.Size(110, 28);
        this.btnConectarRed.Name = "btnConectarRed";
        this.btnConectarRed.Size = new System.Drawing.Size(110, 28);
        this.btnConectarRed.TabIndex = 2;
        this.btnConectarRed.Text = "Conectar VPN";
        this.btnConectarRed.UseVisualStyleBackColor = true;
        this.btnConectarRed.Click += new System.EventHandler(this.btnConectarRed_Click);

        this.btnDesconectarRed.AutoSize = true;
        this.btnDesconectarRed.Location = new System.Drawing.Point(263, 10);
        this.btnDesconectarRed.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnDesconectarRed.MinimumSize = new System.Drawing.Size(110, 28);
        this.btnDesconectarRed.Name = "btnDesconectarRed";
        this.btnDesconectarRed.Size = new System.Drawing.Size(110, 28);
        this.btnDesconectarRed.TabIndex = 3;
        this.btnDesconectarRed.Text = "Desconectar VPN";
        this.btnDesconectarRed.UseVisualStyleBackColor = true;
        this.btnDesconectarRed.Click += new System.EventHandler(this.btnDesconectarRed_Click);

        this.btnReinstalarVpn.AutoSize = true;
        this.btnReinstalarVpn.Location = new System.Drawing.Point(379, 10);
        this.btnReinstalarVpn.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
        this.btnReinstalarVpn.MinimumSize = new System.Drawing.Size(120, 28);
        this.btnReinstalarVpn.Name = "btnReinstalarVpn";
        this.btnReinstalarVpn.Size = new System.Drawing.Size(120, 28);
        this.btnReinstalarVpn.TabIndex = 4;
        this.btnReinstalarVpn.Text = "Reinstalar VPN";
        this.btnReinstalarVpn.UseVisualStyleBackColor = true;
        this.btnReinstalarVpn.Click += new System.EventHandler(this.btnReinstalarVpn_Click);

        this.pnlEstadoTarjeta.BackColor = System.Drawing.Color.White;
        this.pnlEstadoTarjeta.Controls.Add(this.lblEstado);
        this.pnlEstadoTarjeta.Controls.Add(this.lblBadgeConexion);
        this.pnlEstadoTarjeta.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlEstadoTarjeta.Location = new System.Drawing.Point(8, 8);
        this.pnlEstadoTarjeta.Name = "pnlEstadoTarjeta";
        this.pnlEstadoTarjeta.Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
        this.pnlEstadoTarjeta.Size = new System.Drawing.Size(1197, 72);
        this.pnlEstadoTarjeta.TabIndex = 0;

        this.lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.lblEstado.Location = new System.Drawing.Point(12, 38);
        this.lblEstado.Name = "lblEstado";
        this.lblEstado.Size = new System.Drawing.Size(1173, 24);
        this.lblEstado.TabIndex = 1;
        this.lblEstado.Text = "Estado: desconectado";

        this.lblBadgeConexion.AutoSize = true;
        this.lblBadgeConexion.BackColor = System.Drawing.Color.FromArgb(190, 50, 50);
        this.lblBadgeConexion.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.lblBadgeConexion.ForeColor = System.Drawing.Color.White;
        this.lblBadgeConexion.Location = new System.Drawing.Point(12, 12);
        this.lblBadgeConexion.Name = "lblBadgeConexion";
        this.lblBadgeConexion.Padding = new System.Windows.Forms.Padding(8, 3, 8, 3);
        this.lblBadgeConexion.Size = new System.Drawing.Size(96, 19);
        this.lblBadgeConexion.TabIndex = 0;
        this.lblBadgeConexion.Text = "Desconectado";

        // tabSistema
        this.tabSistema.Controls.Add(this.lblModoAdmin);
        this.tabSistema.Controls.Add(this.grpWireGuard);
        this.tabSistema.Controls.Add(this.grpSeguridad);
        this.tabSistema.Controls.Add(this.chkActualizarWireGuard);
        this.tabSistema.Controls.Add(this.chkServicioPersistente);
        this.tabSistema.Controls.Add(this.chkIniciarConWindows);
        this.tabSistema.Location = new System.Drawing.Point(4, 30);
        this.tabSistema.Name = "tabSistema";
        this.tabSistema.Padding = new System.Windows.Forms.Padding(8);
        this.tabSistema.Size = new System.Drawing.Size(1213, 581);
        this.tabSistema.TabIndex = 3;
        this.tabSistema.Text = "Sistema";
        this.tabSistema.UseVisualStyleBackColor = true;
        this.tabSistema.Enter += new System.EventHandler(this.tabSistema_Enter);

        this.lblModoAdmin.AutoSize = true;
        this.lblModoAdmin.Location = new System.Drawing.Point(706, 20);
        this.lblModoAdmin.Name = "lblModoAdmin";
        this.lblModoAdmin.Size = new System.Drawing.Size(106, 15);
        this.lblModoAdmin.TabIndex = 0;
        this.lblModoAdmin.Text = "Modo: solo lectura";

        this.grpWireGuard.Controls.Add(this.txtConsolaEstadoRequisitos);
        this.grpWireGuard.Controls.Add(this.lblEstadoWireGuard);
        this.grpWireGuard.Controls.Add(this.flpBotonesRequisitosVpn);
        this.grpWireGuard.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grpWireGuard.Location = new System.Drawing.Point(8, 154);
        this.grpWireGuard.Name = "grpWireGuard";
        this.grpWireGuard.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
        this.grpWireGuard.Size = new System.Drawing.Size(1197, 419);
        this.grpWireGuard.TabIndex = 5;
        this.grpWireGuard.TabStop = false;
        this.grpWireGuard.Text = "Estado requisitos VPN (WireGuard / Wintun)";

        this.txtConsolaEstadoRequisitos.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        this.txtConsolaEstadoRequisitos.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtConsolaEstadoRequisitos.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.txtConsolaEstadoRequisitos.Location = new System.Drawing.Point(12, 43);
        this.txtConsolaEstadoRequisitos.Multiline = true;
        this.txtConsolaEstadoRequisitos.Name = "txtConsolaEstadoRequisitos";
        this.txtConsolaEstadoRequisitos.ReadOnly = true;
        this.txtConsolaEstadoRequisitos.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        this.txtConsolaEstadoRequisitos.Size = new System.Drawing.Size(1173, 328);
        this.txtConsolaEstadoRequisitos.TabIndex = 1;
        this.txtConsolaEstadoRequisitos.TabStop = false;
        this.txtConsolaEstadoRequisitos.Text = "Pulse «Comprobar estado» para revisar requisitos.";

        this.lblEstadoWireGuard.AutoSize = true;
        this.lblEstadoWireGuard.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblEstadoWireGuard.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.lblEstadoWireGuard.Location = new System.Drawing.Point(12, 24);
        this.lblEstadoWireGuard.Name = "lblEstadoWireGuard";
        this.lblEstadoWireGuard.Padding = new System.Windows.Forms.Padding(0, 0, 0, 4);
        this.lblEstadoWireGuard.Size = new System.Drawing.Size(96, 19);
        this.lblEstadoWireGuard.TabIndex = 0;
        this.lblEstadoWireGuard.Text = "Comprobando…";

        this.flpBotonesRequisitosVpn.AutoSize = true;
        this.flpBotonesRequisitosVpn.Controls.Add(this.btnComprobarEstadoRequisitos);
        this.flpBotonesRequisitosVpn.Controls.Add(this.btnReinstalarWireGuard);
        this.flpBotonesRequisitosVpn.Controls.Add(this.btnDiagnostico);
        this.flpBotonesRequisitosVpn.Controls.Add(this.btnPruebasRapidas);
        this.flpBotonesRequisitosVpn.Controls.Add(this.btnFirewallLocal);
        this.flpBotonesRequisitosVpn.Controls.Add(this.btnLogs);
        this.flpBotonesRequisitosVpn.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.flpBotonesRequisitosVpn.Location = new System.Drawing.Point(12, 371);
        this.flpBotonesRequisitosVpn.Name = "flpBotonesRequisitosVpn";
        this.flpBotonesRequisitosVpn.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
        this.flpBotonesRequisitosVpn.Size = new System.Drawing.Size(1173, 40);
        this.flpBotonesRequisitosVpn.TabIndex = 4;

        this.btnComprobarEstadoRequisitos.AutoSize = true;
        this.btnComprobarEstadoRequisitos.Location = new System.Drawing.Point(3, 9);
        this.btnComprobarEstadoRequisitos.MinimumSize = new System.Drawing.Size(160, 28);
        this.btnComprobarEstadoRequisitos.Name = "btnComprobarEstadoRequisitos";
        this.btnComprobarEstadoRequisitos.Size = new System.Drawing.Size(160, 28);
        this.btnComprobarEstadoRequisitos.TabIndex = 0;
        this.btnComprobarEstadoRequisitos.Text = "Comprobar estado";
        this.btnComprobarEstadoRequisitos.UseVisualStyleBackColor = true;
        this.btnComprobarEstadoRequisitos.Click += new System.EventHandler(this.btnComprobarEstadoRequisitos_Click);

        this.btnReinstalarWireGuard.AutoSize = true;
        this.btnReinstalarWireGuard.Location = new System.Drawing.Point(172, 9);
        this.btnReinstalarWireGuard.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
        this.btnReinstalarWireGuard.MinimumSize = new System.Drawing.Size(260, 28);
        this.btnReinstalarWireGuard.Name = "btnReinstalarWireGuard";
        this.btnReinstalarWireGuard.Size = new System.Drawing.Size(260, 28);
        this.btnReinstalarWireGuard.TabIndex = 1;
        this.btnReinstalarWireGuard.Text = "Instalar WireGuard (web oficial)…";
        this.btnReinstalarWireGuard.UseVisualStyleBackColor = true;
        this.btnReinstalarWireGuard.Click += new System.EventHandler(this.btnReinstalarWireGuard_Click);

        this.btnDiagnostico.AutoSize = true;
        this.btnDiagnostico.Location = new System.Drawing.Point(438, 9);
        this.btnDiagnostico.MinimumSize = new System.Drawing.Size(130, 28);
        this.btnDiagnostico.Name = "btnDiagnostico";
        this.btnDiagnostico.Size = new System.Drawing.Size(130, 28);
        this.btnDiagnostico.TabIndex = 2;
        this.btnDiagnostico.Text = "Diagnóstico…";
        this.btnDiagnostico.UseVisualStyleBackColor = true;
        this.btnDiagnostico.Click += new System.EventHandler(this.btnDiagnostico_Click);

        this.btnPruebasRapidas.AutoSize = true;
        this.btnPruebasRapidas.Location = new System.Drawing.Point(577, 9);
        this.btnPruebasRapidas.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
        this.btnPruebasRapidas.MinimumSize = new System.Drawing.Size(130, 28);
        this.btnPruebasRapidas.Name = "btnPruebasRapidas";
        this.btnPruebasRapidas.Size = new System.Drawing.Size(130, 28);
        this.btnPruebasRapidas.TabIndex = 3;
        this.btnPruebasRapidas.Text = "Pruebas rápidas";
        this.btnPruebasRapidas.UseVisualStyleBackColor = true;
        this.btnPruebasRapidas.Click += new System.EventHandler(this.btnPruebasRapidas_Click);

        this.btnFirewallLocal.AutoSize = true;
        this.btnFirewallLocal.Location = new System.Drawing.Point(713, 9);
        this.btnFirewallLocal.MinimumSize = new System.Drawing.Size(200, 28);
        this.btnFirewallLocal.Name = "btnFirewallLocal";
        this.btnFirewallLocal.Size = new System.Drawing.Size(200, 28);
        this.btnFirewallLocal.TabIndex = 4;
        this.btnFirewallLocal.Text = "Firewall local…";
        this.btnFirewallLocal.UseVisualStyleBackColor = true;
        this.btnFirewallLocal.Click += new System.EventHandler(this.btnFirewallLocal_Click);

        this.btnLogs.AutoSize = true;
        this.btnLogs.Location = new System.Drawing.Point(919, 9);
        this.btnLogs.MinimumSize = new System.Drawing.Size(120, 28);
        this.btnLogs.Name = "btnLogs";
        this.btnLogs.Size = new System.Drawing.Size(120, 28);
        this.btnLogs.TabIndex = 5;
        this.btnLogs.Text = "Logs ▾";
        this.btnLogs.UseVisualStyleBackColor = true;
        this.btnLogs.Click += new System.EventHandler(this.btnLogs_Click);

        this.grpSeguridad.Controls.Add(this.lblAyudaSeguridad);
        this.grpSeguridad.Controls.Add(this.btnAplicarPermisos);
        this.grpSeguridad.Controls.Add(this.btnRepararInicioWindows);
        this.grpSeguridad.Controls.Add(this.cboModoPermisos);
        this.grpSeguridad.Controls.Add(this.lblModoPermisos);
        this.grpSeguridad.Dock = System.Windows.Forms.DockStyle.Top;
        this.grpSeguridad.Location = new System.Drawing.Point(8, 58);
        this.grpSeguridad.Name = "grpSeguridad";
        this.grpSeguridad.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
        this.grpSeguridad.Size = new System.Drawing.Size(1197, 96);
        this.grpSeguridad.TabIndex = 3;
        this.grpSeguridad.TabStop = false;
        this.grpSeguridad.Text = "Seguridad (instalación)";

        this.lblAyudaSeguridad.AutoSize = true;
        this.lblAyudaSeguridad.Location = new System.Drawing.Point(12, 56);
        this.lblAyudaSeguridad.Name = "lblAyudaSeguridad";
        this.lblAyudaSeguridad.Size = new System.Drawing.Size(665, 15);
        this.lblAyudaSeguridad.TabIndex = 3;
        this.lblAyudaSeguridad.Text = "El instalador aplica permisos Usuarios por defecto. «Todos» solo en equipos controlados. Use «Reparar» si falló tras actualizar.";

        this.btnAplicarPermisos.Location = new System.Drawing.Point(420, 23);
        this.btnAplicarPermisos.Name = "btnAplicarPermisos";
        this.btnAplicarPermisos.Size = new System.Drawing.Size(155, 28);
        this.btnAplicarPermisos.TabIndex = 2;
        this.btnAplicarPermisos.Text = "Reparar permisos…";
        this.btnAplicarPermisos.UseVisualStyleBackColor = true;
        this.btnAplicarPermisos.Click += new System.EventHandler(this.btnAplicarPermisos_Click);

        this.btnRepararInicioWindows.Location = new System.Drawing.Point(590, 23);
        this.btnRepararInicioWindows.Name = "btnRepararInicioWindows";
        this.btnRepararInicioWindows.Size = new System.Drawing.Size(195, 28);
        this.btnRepararInicioWindows.TabIndex = 4;
        this.btnRepararInicioWindows.Text = "Reparar inicio con Windows…";
        this.btnRepararInicioWindows.UseVisualStyleBackColor = true;
        this.btnRepararInicioWindows.Click += new System.EventHandler(this.btnRepararInicioWindows_Click);

        this.cboModoPermisos.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cboModoPermisos.FormattingEnabled = true;
        this.cboModoPermisos.Items.AddRange(new object[] {
            "Predeterminado",
            "Usuarios (modificar)",
            "Todos (control total)"});
        this.cboModoPermisos.Location = new System.Drawing.Point(130, 24);
        this.cboModoPermisos.Name = "cboModoPermisos";
        this.cboModoPermisos.Size = new System.Drawing.Size(280, 23);
        this.cboModoPermisos.TabIndex = 1;
        this.cboModoPermisos.SelectedIndexChanged += new System.EventHandler(this.cboModoPermisos_SelectedIndexChanged);

        this.lblModoPermisos.AutoSize = true;
        this.lblModoPermisos.Location = new System.Drawing.Point(12, 28);
        this.lblModoPermisos.Name = "lblModoPermisos";
        this.lblModoPermisos.Size = new System.Drawing.Size(100, 15);
        this.lblModoPermisos.TabIndex = 0;
        this.lblModoPermisos.Text = "Permisos carpeta:";

        this.chkServicioPersistente.AutoSize = true;
        this.chkServicioPersistente.Dock = System.Windows.Forms.DockStyle.Top;
        this.chkServicioPersistente.Location = new System.Drawing.Point(8, 35);
        this.chkServicioPersistente.Name = "chkServicioPersistente";
        this.chkServicioPersistente.Padding = new System.Windows.Forms.Padding(4, 4, 0, 0);
        this.chkServicioPersistente.Size = new System.Drawing.Size(1197, 23);
        this.chkServicioPersistente.TabIndex = 2;
        this.chkServicioPersistente.Text = "Servicio persistente (reconecta túneles)";
        this.chkServicioPersistente.UseVisualStyleBackColor = true;
        this.chkServicioPersistente.CheckedChanged += new System.EventHandler(this.chkServicioPersistente_CheckedChanged);

        this.chkActualizarWireGuard.AutoSize = true;
        this.chkActualizarWireGuard.Dock = System.Windows.Forms.DockStyle.Top;
        this.chkActualizarWireGuard.Location = new System.Drawing.Point(8, 58);
        this.chkActualizarWireGuard.Name = "chkActualizarWireGuard";
        this.chkActualizarWireGuard.Padding = new System.Windows.Forms.Padding(4, 4, 0, 0);
        this.chkActualizarWireGuard.Size = new System.Drawing.Size(1197, 23);
        this.chkActualizarWireGuard.TabIndex = 5;
        this.chkActualizarWireGuard.Text = "Actualizar WireGuard automáticamente (corte breve de VPN al instalar)";
        this.chkActualizarWireGuard.UseVisualStyleBackColor = true;
        this.chkActualizarWireGuard.CheckedChanged += new System.EventHandler(this.chkActualizarWireGuard_CheckedChanged);

        this.chkIniciarConWindows.AutoSize = true;
        this.chkIniciarConWindows.Dock = System.Windows.Forms.DockStyle.Top;
        this.chkIniciarConWindows.Location = new System.Drawing.Point(8, 8);
        this.chkIniciarConWindows.Name = "chkIniciarConWindows";
        this.chkIniciarConWindows.Padding = new System.Windows.Forms.Padding(4, 8, 0, 0);
        this.chkIniciarConWindows.Size = new System.Drawing.Size(1197, 27);
        this.chkIniciarConWindows.TabIndex = 1;
        this.chkIniciarConWindows.Text = "Iniciar con Windows (minimizado)";
        this.chkIniciarConWindows.UseVisualStyleBackColor = true;
        this.chkIniciarConWindows.CheckedChanged += new System.EventHandler(this.chkIniciarConWindows_CheckedChanged);

        // statusBar
        this.statusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblEstadoCoordinador, this.lblEstadoClaveLocal, this.lblMensajeEstado, this.lblVersion});
        this.statusBar.Location = new System.Drawing.Point(0, 679);
        this.statusBar.Name = "statusBar";
        this.statusBar.Size = new System.Drawing.Size(1221, 22);
        this.statusBar.TabIndex = 2;
        this.lblEstadoCoordinador.Name = "lblEstadoCoordinador";
        this.lblEstadoCoordinador.Size = new System.Drawing.Size(131, 17);
        this.lblEstadoCoordinador.Text = "Coordinador: sin sesión";
        this.lblEstadoClaveLocal.Name = "lblEstadoClaveLocal";
        this.lblEstadoClaveLocal.Size = new System.Drawing.Size(105, 17);
        this.lblEstadoClaveLocal.Text = "Config: bloqueada";
        this.lblMensajeEstado.Name = "lblMensajeEstado";
        this.lblMensajeEstado.Size = new System.Drawing.Size(952, 17);
        this.lblMensajeEstado.Spring = true;
        this.lblMensajeEstado.Text = "Listo";
        this.lblMensajeEstado.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.lblVersion.Name = "lblVersion";
        this.lblVersion.Size = new System.Drawing.Size(18, 17);
        this.lblVersion.Text = "v?";

        // panelEncabezado
        this.panelEncabezado.BackColor = System.Drawing.Color.FromArgb(45, 108, 223);
        this.panelEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelEncabezado.Location = new System.Drawing.Point(0, 0);
        this.panelEncabezado.MaximumSize = new System.Drawing.Size(0, 64);
        this.panelEncabezado.MinimumSize = new System.Drawing.Size(0, 64);
        this.panelEncabezado.Name = "panelEncabezado";
        this.panelEncabezado.Padding = new System.Windows.Forms.Padding(16, 10, 16, 10);
        this.panelEncabezado.Size = new System.Drawing.Size(1221, 64);
        this.panelEncabezado.TabIndex = 0;

        // FormPrincipal
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1221, 701);
        this.Controls.Add(this.tabPrincipal);
        this.Controls.Add(this.statusBar);
        this.Controls.Add(this.panelEncabezado);
        this.MinimumSize = new System.Drawing.Size(900, 600);
        this.Name = "FormPrincipal";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "ZalraRa";
        this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormPrincipal_FormClosed);
        this.Load += new System.EventHandler(this.FormPrincipal_Load);
        this.Resize += new System.EventHandler(this.FormPrincipal_Resize);

        this.tabPrincipal.ResumeLayout(false);
        this.tabCoordinador.ResumeLayout(false);
        this.tabCoordinador.PerformLayout();
        this.pnlGridEquipos.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.dgvRedes)).EndInit();
        this.flpToolbarEquipos.ResumeLayout(false);
        this.flpToolbarEquipos.PerformLayout();
        this.flpTituloEquipos.ResumeLayout(false);
        this.flpTituloEquipos.PerformLayout();
        this.grpCredencialesVps.ResumeLayout(false);
        this.tlpCoordinador.ResumeLayout(false);
        this.flpFilaCoordinador.ResumeLayout(false);
        this.flpFilaCoordinador.PerformLayout();
        this.flpUrlVps.ResumeLayout(false);
        this.flpUrlVps.PerformLayout();
        this.flpUsuario.ResumeLayout(false);
        this.flpUsuario.PerformLayout();
        this.flpClave.ResumeLayout(false);
        this.flpClave.PerformLayout();
        this.flpBotonesCoordinador.ResumeLayout(false);
        this.flpBotonesCoordinador.PerformLayout();
        this.tabInicio.ResumeLayout(false);
        this.tabInicio.PerformLayout();
        this.flpConexion.ResumeLayout(false);
        this.flpConexion.PerformLayout();
        this.pnlEstadoTarjeta.ResumeLayout(false);
        this.pnlEstadoTarjeta.PerformLayout();
        this.tabSistema.ResumeLayout(false);
        this.tabSistema.PerformLayout();
        this.grpWireGuard.ResumeLayout(false);
        this.grpWireGuard.PerformLayout();
        this.flpBotonesRequisitosVpn.ResumeLayout(false);
        this.flpBotonesRequisitosVpn.PerformLayout();
        this.grpSeguridad.ResumeLayout(false);
        this.grpSeguridad.PerformLayout();
        this.statusBar.ResumeLayout(false);
        this.statusBar.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
