using System.Drawing;
using System.Windows.Forms;

namespace ZalraRa.Bandeja;

partial class PanelEncabezado
{
    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    private void InitializeComponent()
    {
        this.picIcono = new System.Windows.Forms.PictureBox();
        this.lblTitulo = new System.Windows.Forms.Label();
        this.lblSubtitulo = new System.Windows.Forms.Label();
        ((System.ComponentModel.ISupportInitialize)(this.picIcono)).BeginInit();
        this.SuspendLayout();
        // 
        // picIcono
        // 
        this.picIcono.BackColor = System.Drawing.Color.Transparent;
        this.picIcono.Location = new System.Drawing.Point(16, 14);
        this.picIcono.Name = "picIcono";
        this.picIcono.Size = new System.Drawing.Size(36, 36);
        this.picIcono.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
        this.picIcono.TabIndex = 0;
        this.picIcono.TabStop = false;
        // 
        // lblTitulo
        // 
        this.lblTitulo.BackColor = System.Drawing.Color.Transparent;
        this.lblTitulo.Location = new System.Drawing.Point(60, 12);
        this.lblTitulo.Name = "lblTitulo";
        this.lblTitulo.Size = new System.Drawing.Size(600, 22);
        this.lblTitulo.TabIndex = 1;
        this.lblTitulo.Text = "ZalraRa";
        // 
        // lblSubtitulo
        // 
        this.lblSubtitulo.BackColor = System.Drawing.Color.Transparent;
        this.lblSubtitulo.ForeColor = System.Drawing.Color.FromArgb(220, 230, 255);
        this.lblSubtitulo.Location = new System.Drawing.Point(60, 36);
        this.lblSubtitulo.Name = "lblSubtitulo";
        this.lblSubtitulo.Size = new System.Drawing.Size(800, 18);
        this.lblSubtitulo.TabIndex = 2;
        this.lblSubtitulo.Text = "Panel de control";
        // 
        // PanelEncabezado
        // 
        this.BackColor = System.Drawing.Color.FromArgb(45, 108, 223);
        this.Controls.Add(this.lblSubtitulo);
        this.Controls.Add(this.lblTitulo);
        this.Controls.Add(this.picIcono);
        this.Name = "PanelEncabezado";
        this.Padding = new System.Windows.Forms.Padding(16, 10, 16, 10);
        this.Size = new System.Drawing.Size(800, 64);
        this.Resize += new System.EventHandler(this.PanelEncabezado_Resize);
        ((System.ComponentModel.ISupportInitialize)(this.picIcono)).EndInit();
        this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.PictureBox picIcono;
    private System.Windows.Forms.Label lblTitulo;
    private System.Windows.Forms.Label lblSubtitulo;
}
