namespace ZalraRa.Bandeja;

partial class DialogoEditarAliasEstacion {
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
    private System.Windows.Forms.Label lblEquipo;
    private System.Windows.Forms.Label lblNombreEquipo;
    private System.Windows.Forms.Label lblAlias;
    private System.Windows.Forms.TextBox txtAlias;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private System.Windows.Forms.Button btnOk;
    private System.Windows.Forms.Button btnCancel;

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
        lblEquipo = new System.Windows.Forms.Label();
        lblNombreEquipo = new System.Windows.Forms.Label();
        lblAlias = new System.Windows.Forms.Label();
        txtAlias = new System.Windows.Forms.TextBox();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnOk = new System.Windows.Forms.Button();
        btnCancel = new System.Windows.Forms.Button();
        tlpPrincipal.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // tlpPrincipal
        // 
        tlpPrincipal.ColumnCount = 2;
        tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
        tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpPrincipal.Controls.Add(lblEquipo, 0, 0);
        tlpPrincipal.Controls.Add(lblNombreEquipo, 1, 0);
        tlpPrincipal.Controls.Add(lblAlias, 0, 1);
        tlpPrincipal.Controls.Add(txtAlias, 1, 1);
        tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpPrincipal.Location = new System.Drawing.Point(0, 0);
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.Padding = new System.Windows.Forms.Padding(12);
        tlpPrincipal.RowCount = 2;
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.TabIndex = 0;
        tlpPrincipal.Size = new System.Drawing.Size(420, 132);
        // 
        // lblEquipo
        // 
        lblEquipo.AutoSize = true;
        lblEquipo.Location = new System.Drawing.Point(15, 15);
        lblEquipo.Name = "lblEquipo";
        lblEquipo.Size = new System.Drawing.Size(46, 15);
        lblEquipo.TabIndex = 0;
        lblEquipo.Text = "Equipo:";
        // 
        // lblNombreEquipo
        // 
        lblNombreEquipo.AutoSize = true;
        lblNombreEquipo.Location = new System.Drawing.Point(95, 15);
        lblNombreEquipo.MaximumSize = new System.Drawing.Size(300, 0);
        lblNombreEquipo.Name = "lblNombreEquipo";
        lblNombreEquipo.Size = new System.Drawing.Size(50, 15);
        lblNombreEquipo.TabIndex = 1;
        lblNombreEquipo.Text = "Equipo";
        // 
        // lblAlias
        // 
        lblAlias.AutoSize = true;
        lblAlias.Location = new System.Drawing.Point(15, 33);
        lblAlias.Name = "lblAlias";
        lblAlias.Size = new System.Drawing.Size(35, 15);
        lblAlias.TabIndex = 2;
        lblAlias.Text = "Alias:";
        // 
        // txtAlias
        // 
        txtAlias.Location = new System.Drawing.Point(95, 33);
        txtAlias.Name = "txtAlias";
        txtAlias.TabIndex = 3;
        txtAlias.Size = new System.Drawing.Size(280, 23);
        // 
        // flpBotones
        // 
        flpBotones.Controls.Add(btnOk);
        flpBotones.Controls.Add(btnCancel);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpBotones.Location = new System.Drawing.Point(0, 132);
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
        flpBotones.TabIndex = 1;
        flpBotones.Size = new System.Drawing.Size(420, 48);
        // 
        // btnOk
        // 
        btnOk.Location = new System.Drawing.Point(15, 11);
        btnOk.Name = "btnOk";
        btnOk.TabIndex = 0;
        btnOk.Text = "Guardar";
        btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Size = new System.Drawing.Size(100, 28);
        // 
        // btnCancel
        // 
        btnCancel.Location = new System.Drawing.Point(121, 11);
        btnCancel.Name = "btnCancel";
        btnCancel.TabIndex = 1;
        btnCancel.Text = "Cancelar";
        btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancel.UseVisualStyleBackColor = true;
        btnCancel.Size = new System.Drawing.Size(100, 28);
        // 
        // DialogoEditarAliasEstacion
        // 
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(420, 180);
        Controls.Add(tlpPrincipal);
        Controls.Add(flpBotones);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "DialogoEditarAliasEstacion";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Alias estación";
        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
