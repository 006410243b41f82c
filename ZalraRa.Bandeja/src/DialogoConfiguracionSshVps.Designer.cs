namespace ZalraRa.Bandeja;

partial class DialogoConfiguracionSshVps
{
    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel tlpPrincipal;
    private Label lblHost;
    private TextBox txtHost;
    private Label lblUsuario;
    private TextBox txtUsuario;
    private Label lblClave;
    private TextBox txtClave;
    private Label lblAyuda;
    private FlowLayoutPanel flpBotones;
    private Button btnOk;
    private Button btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpPrincipal = new TableLayoutPanel();
        lblHost = new Label();
        txtHost = new TextBox();
        lblUsuario = new Label();
        txtUsuario = new TextBox();
        lblClave = new Label();
        txtClave = new TextBox();
        lblAyuda = new Label();
        flpBotones = new FlowLayoutPanel();
        btnOk = new Button();
        btnCancel = new Button();
        tlpPrincipal.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();

        tlpPrincipal.ColumnCount = 2;
        tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
        tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpPrincipal.Controls.Add(lblHost, 0, 0);
        tlpPrincipal.Controls.Add(txtHost, 1, 0);
        tlpPrincipal.Controls.Add(lblUsuario, 0, 1);
        tlpPrincipal.Controls.Add(txtUsuario, 1, 1);
        tlpPrincipal.Controls.Add(lblClave, 0, 2);
        tlpPrincipal.Controls.Add(txtClave, 1, 2);
        tlpPrincipal.Controls.Add(lblAyuda, 0, 3);
        tlpPrincipal.Dock = DockStyle.Fill;
        tlpPrincipal.Location = new Point(0, 0);
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.Padding = new Padding(12);
        tlpPrincipal.RowCount = 4;
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpPrincipal.Size = new Size(440, 212);
        tlpPrincipal.TabIndex = 0;

        lblHost.Anchor = AnchorStyles.Left;
        lblHost.AutoSize = true;
        lblHost.Location = new Point(15, 15);
        lblHost.Name = "lblHost";
        lblHost.Size = new Size(35, 15);
        lblHost.TabIndex = 0;
        lblHost.Text = "Host:";

        txtHost.Location = new Point(115, 15);
        txtHost.Name = "txtHost";
        txtHost.Size = new Size(280, 23);
        txtHost.TabIndex = 1;

        lblUsuario.Anchor = AnchorStyles.Left;
        lblUsuario.AutoSize = true;
        lblUsuario.Location = new Point(15, 44);
        lblUsuario.Name = "lblUsuario";
        lblUsuario.Size = new Size(50, 15);
        lblUsuario.TabIndex = 2;
        lblUsuario.Text = "Usuario:";

        txtUsuario.Location = new Point(115, 44);
        txtUsuario.Name = "txtUsuario";
        txtUsuario.Size = new Size(280, 23);
        txtUsuario.TabIndex = 3;

        lblClave.Anchor = AnchorStyles.Left;
        lblClave.AutoSize = true;
        lblClave.Location = new Point(15, 73);
        lblClave.Name = "lblClave";
        lblClave.Size = new Size(70, 15);
        lblClave.TabIndex = 4;
        lblClave.Text = "Contraseña:";

        txtClave.Location = new Point(115, 73);
        txtClave.Name = "txtClave";
        txtClave.Size = new Size(280, 23);
        txtClave.TabIndex = 5;
        txtClave.UseSystemPasswordChar = true;

        lblAyuda.AutoSize = true;
        lblAyuda.ForeColor = Color.FromArgb(100, 110, 130);
        lblAyuda.Location = new Point(15, 102);
        lblAyuda.MaximumSize = new Size(400, 0);
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Size = new Size(380, 30);
        lblAyuda.TabIndex = 6;
        lblAyuda.Text = "Se usa si el coordinador no puede ejecutar agregar-peer-vps.sh (sudo).";
        tlpPrincipal.SetColumnSpan(lblAyuda, 2);

        flpBotones.Controls.Add(btnOk);
        flpBotones.Controls.Add(btnCancel);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.Location = new Point(0, 212);
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(12, 8, 12, 8);
        flpBotones.Size = new Size(440, 48);
        flpBotones.TabIndex = 1;

        btnOk.DialogResult = DialogResult.OK;
        btnOk.Location = new Point(15, 11);
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(100, 28);
        btnOk.TabIndex = 0;
        btnOk.Text = "Guardar";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += btnOk_Click;

        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(121, 11);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(100, 28);
        btnCancel.TabIndex = 1;
        btnCancel.Text = "Cancelar";
        btnCancel.UseVisualStyleBackColor = true;

        AcceptButton = btnOk;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new Size(440, 260);
        Controls.Add(tlpPrincipal);
        Controls.Add(flpBotones);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "DialogoConfiguracionSshVps";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "SSH VPS";

        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
