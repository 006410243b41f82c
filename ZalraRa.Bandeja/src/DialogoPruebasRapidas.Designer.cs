using System.Drawing;
using System.Windows.Forms;

namespace ZalraRa.Bandeja
{
    partial class DialogoPruebasRapidas
    {
        private System.ComponentModel.IContainer? components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            lstResultados = new ListView();
            lblResumen = new Label();
            btnEjecutar = new Button();
            btnCerrar = new Button();
            SuspendLayout();
            lstResultados.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstResultados.Location = new Point(12, 12);
            lstResultados.Name = "lstResultados";
            lstResultados.Size = new Size(560, 280);
            lstResultados.TabIndex = 0;
            lstResultados.UseCompatibleStateImageBehavior = false;
            lblResumen.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblResumen.Location = new Point(12, 300);
            lblResumen.Name = "lblResumen";
            lblResumen.Size = new Size(560, 23);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Listo";
            lblResumen.TextAlign = ContentAlignment.MiddleLeft;
            btnEjecutar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnEjecutar.Location = new Point(362, 330);
            btnEjecutar.Name = "btnEjecutar";
            btnEjecutar.Size = new Size(100, 28);
            btnEjecutar.TabIndex = 2;
            btnEjecutar.Text = "Ejecutar";
            btnEjecutar.UseVisualStyleBackColor = true;
            btnEjecutar.Click += btnEjecutar_Click;
            btnCerrar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCerrar.DialogResult = DialogResult.OK;
            btnCerrar.Location = new Point(472, 330);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 28);
            btnCerrar.TabIndex = 3;
            btnCerrar.Text = "Cerrar";
            btnCerrar.UseVisualStyleBackColor = true;
            AcceptButton = btnCerrar;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(584, 371);
            Controls.Add(btnCerrar);
            Controls.Add(btnEjecutar);
            Controls.Add(lblResumen);
            Controls.Add(lstResultados);
            MinimizeBox = false;
            MinimumSize = new Size(500, 320);
            Name = "DialogoPruebasRapidas";
            ShowInTaskbar = false;
            Text = "Pruebas rápidas";
            Load += DialogoPruebasRapidas_Load;
            ResumeLayout(false);
        }

        #endregion

        private ListView lstResultados;
        private Label lblResumen;
        private Button btnEjecutar;
        private Button btnCerrar;
    }
}
