using System.Drawing;
using System.Windows.Forms;

namespace ZalraRa.Bandeja;

partial class DialogoServiciosEstacion
{
    private System.ComponentModel.IContainer components = null;
    private DataGridView dgvServicios;
    private TableLayoutPanel panelBotones;
    private FlowLayoutPanel filaPlantillas;
    private Button btnAgregar;
    private Button btnPlantillaMySql;
    private Button btnPlantillaPg;
    private Button btnPlantillaSql;
    private FlowLayoutPanel filaAcciones;
    private Button btnEliminar;
    private Button btnProbar;
    private Button btnGuardar;
    private Button btnCancelar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        dgvServicios = new DataGridView();
        panelBotones = new TableLayoutPanel();
        filaPlantillas = new FlowLayoutPanel();
        btnAgregar = new Button();
        btnPlantillaMySql = new Button();
        btnPlantillaPg = new Button();
        btnPlantillaSql = new Button();
        filaAcciones = new FlowLayoutPanel();
        btnEliminar = new Button();
        btnProbar = new Button();
        btnGuardar = new Button();
        btnCancelar = new Button();
        ((System.ComponentModel.ISupportInitialize)dgvServicios).BeginInit();
        panelBotones.SuspendLayout();
        filaPlantillas.SuspendLayout();
        filaAcciones.SuspendLayout();
        SuspendLayout();
        // 
        // dgvServicios
        // 
        dgvServicios.AllowUserToAddRows = false;
        dgvServicios.AutoGenerateColumns = false;
        dgvServicios.Dock = DockStyle.Fill;
        dgvServicios.Location = new Point(0, 0);
        dgvServicios.Name = "dgvServicios";
        dgvServicios.RowHeadersVisible = false;
        dgvServicios.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvServicios.Size = new Size(864, 372);
        dgvServicios.TabIndex = 0;
        dgvServicios.CellBeginEdit += Grid_CellBeginEdit;
        dgvServicios.CellFormatting += Grid_CellFormatting;
        dgvServicios.EditingControlShowing += Grid_EditingControlShowing;
        // 
        // panelBotones
        // 
        panelBotones.AutoScroll = true;
        panelBotones.AutoSize = true;
        panelBotones.ColumnCount = 1;
        panelBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panelBotones.Controls.Add(filaPlantillas, 0, 0);
        panelBotones.Controls.Add(filaAcciones, 0, 1);
        panelBotones.Dock = DockStyle.Bottom;
        panelBotones.Location = new Point(0, 372);
        panelBotones.Name = "panelBotones";
        panelBotones.Padding = new Padding(8);
        panelBotones.RowCount = 2;
        panelBotones.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panelBotones.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panelBotones.Size = new Size(864, 88);
        panelBotones.TabIndex = 1;
        // 
        // filaPlantillas
        // 
        filaPlantillas.AutoSize = true;
        filaPlantillas.Controls.Add(btnAgregar);
        filaPlantillas.Controls.Add(btnPlantillaMySql);
        filaPlantillas.Controls.Add(btnPlantillaPg);
        filaPlantillas.Controls.Add(btnPlantillaSql);
        filaPlantillas.Dock = DockStyle.Fill;
        filaPlantillas.Location = new Point(11, 11);
        filaPlantillas.Name = "filaPlantillas";
        filaPlantillas.Size = new Size(842, 34);
        filaPlantillas.TabIndex = 0;
        filaPlantillas.WrapContents = false;
        // 
        // btnAgregar
        // 
        btnAgregar.AutoSize = true;
        btnAgregar.Location = new Point(3, 3);
        btnAgregar.Margin = new Padding(3, 3, 6, 3);
        btnAgregar.MinimumSize = new Size(90, 28);
        btnAgregar.Name = "btnAgregar";
        btnAgregar.Size = new Size(90, 28);
        btnAgregar.TabIndex = 0;
        btnAgregar.Text = "Agregar";
        btnAgregar.UseVisualStyleBackColor = true;
        btnAgregar.Click += btnAgregar_Click;
        // 
        // btnPlantillaMySql
        // 
        btnPlantillaMySql.AutoSize = true;
        btnPlantillaMySql.Location = new Point(102, 3);
        btnPlantillaMySql.Margin = new Padding(3, 3, 6, 3);
        btnPlantillaMySql.MinimumSize = new Size(120, 28);
        btnPlantillaMySql.Name = "btnPlantillaMySql";
        btnPlantillaMySql.Size = new Size(120, 28);
        btnPlantillaMySql.TabIndex = 1;
        btnPlantillaMySql.Text = "Plantilla MySQL";
        btnPlantillaMySql.UseVisualStyleBackColor = true;
        btnPlantillaMySql.Click += btnPlantillaMySql_Click;
        // 
        // btnPlantillaPg
        // 
        btnPlantillaPg.AutoSize = true;
        btnPlantillaPg.Location = new Point(231, 3);
        btnPlantillaPg.Margin = new Padding(3, 3, 6, 3);
        btnPlantillaPg.MinimumSize = new Size(130, 28);
        btnPlantillaPg.Name = "btnPlantillaPg";
        btnPlantillaPg.Size = new Size(130, 28);
        btnPlantillaPg.TabIndex = 2;
        btnPlantillaPg.Text = "Plantilla Postgres";
        btnPlantillaPg.UseVisualStyleBackColor = true;
        btnPlantillaPg.Click += btnPlantillaPg_Click;
        // 
        // btnPlantillaSql
        // 
        btnPlantillaSql.AutoSize = true;
        btnPlantillaSql.Location = new Point(370, 3);
        btnPlantillaSql.Margin = new Padding(3, 3, 6, 3);
        btnPlantillaSql.MinimumSize = new Size(140, 28);
        btnPlantillaSql.Name = "btnPlantillaSql";
        btnPlantillaSql.Size = new Size(140, 28);
        btnPlantillaSql.TabIndex = 3;
        btnPlantillaSql.Text = "Plantilla SQL Server";
        btnPlantillaSql.UseVisualStyleBackColor = true;
        btnPlantillaSql.Click += btnPlantillaSql_Click;
        // 
        // filaAcciones
        // 
        filaAcciones.AutoSize = true;
        filaAcciones.Controls.Add(btnEliminar);
        filaAcciones.Controls.Add(btnProbar);
        filaAcciones.Controls.Add(btnGuardar);
        filaAcciones.Controls.Add(btnCancelar);
        filaAcciones.Dock = DockStyle.Fill;
        filaAcciones.Location = new Point(11, 51);
        filaAcciones.Name = "filaAcciones";
        filaAcciones.Padding = new Padding(0, 4, 0, 0);
        filaAcciones.Size = new Size(842, 36);
        filaAcciones.TabIndex = 1;
        filaAcciones.WrapContents = false;
        // 
        // btnEliminar
        // 
        btnEliminar.AutoSize = true;
        btnEliminar.Location = new Point(3, 7);
        btnEliminar.Margin = new Padding(3, 3, 6, 3);
        btnEliminar.MinimumSize = new Size(100, 28);
        btnEliminar.Name = "btnEliminar";
        btnEliminar.Size = new Size(100, 28);
        btnEliminar.TabIndex = 0;
        btnEliminar.Text = "Eliminar fila";
        btnEliminar.UseVisualStyleBackColor = true;
        btnEliminar.Click += btnEliminar_Click;
        // 
        // btnProbar
        // 
        btnProbar.AutoSize = true;
        btnProbar.Location = new Point(112, 7);
        btnProbar.Margin = new Padding(3, 3, 6, 3);
        btnProbar.MinimumSize = new Size(120, 28);
        btnProbar.Name = "btnProbar";
        btnProbar.Size = new Size(120, 28);
        btnProbar.TabIndex = 1;
        btnProbar.Text = "Probar conexión";
        btnProbar.UseVisualStyleBackColor = true;
        btnProbar.Click += btnProbar_Click;
        // 
        // btnGuardar
        // 
        btnGuardar.AutoSize = true;
        btnGuardar.DialogResult = DialogResult.OK;
        btnGuardar.Location = new Point(241, 7);
        btnGuardar.Margin = new Padding(3, 3, 6, 3);
        btnGuardar.MinimumSize = new Size(90, 28);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(90, 28);
        btnGuardar.TabIndex = 2;
        btnGuardar.Text = "Guardar";
        btnGuardar.UseVisualStyleBackColor = true;
        // 
        // btnCancelar
        // 
        btnCancelar.AutoSize = true;
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Location = new Point(340, 7);
        btnCancelar.Margin = new Padding(3, 3, 6, 3);
        btnCancelar.MinimumSize = new Size(90, 28);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(90, 28);
        btnCancelar.TabIndex = 3;
        btnCancelar.Text = "Cancelar";
        btnCancelar.UseVisualStyleBackColor = true;
        // 
        // DialogoServiciosEstacion
        // 
        AcceptButton = btnGuardar;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new Size(864, 460);
        Controls.Add(dgvServicios);
        Controls.Add(panelBotones);
        MinimumSize = new Size(860, 440);
        Name = "DialogoServiciosEstacion";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Servicios estación";
        FormClosing += DialogoServiciosEstacion_FormClosing;
        Shown += DialogoServiciosEstacion_Shown;
        ((System.ComponentModel.ISupportInitialize)dgvServicios).EndInit();
        panelBotones.ResumeLayout(false);
        panelBotones.PerformLayout();
        filaPlantillas.ResumeLayout(false);
        filaPlantillas.PerformLayout();
        filaAcciones.ResumeLayout(false);
        filaAcciones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
