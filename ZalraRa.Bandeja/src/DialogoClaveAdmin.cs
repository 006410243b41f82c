/*
 * Password prompt dialog: InitializeComponent builds the message, masked text box and OK/Cancel
 * buttons, whose DialogResult values close the form; the two-argument constructor then restyles,
 * resizes and recenters it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZalraRa.Bandeja
{
    public class DialogoClaveAdmin : Form
    {
        private TableLayoutPanel tlpPrincipal = null!;
        private Label lblMensaje = null!;
        private TextBox txtClave = null!;
        private FlowLayoutPanel flpBotones = null!;
        private Button btnAceptar = null!;
        private Button btnCancelar = null!;

        /// <summary>
        /// Reads the box live, so typed text is still returned after Cancel; check the dialog
        /// result first.
        /// </summary>
        public string ClaveIngresada => txtClave.Text;

        public DialogoClaveAdmin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to this() so the controls exist before styling touches them.
        /// </summary>
        public DialogoClaveAdmin(string titulo, string mensaje) : this()
        {
            EstiloVisual.AplicarFormulario(this);
            ClientSize = new Size(420, 220);
            EstiloVisual.AgregarEncabezado(this, "Clave de configuración local", titulo);
            EstiloVisual.AplicarBotonPrimario(btnAceptar);
            EstiloVisual.AplicarBotonSecundario(btnCancelar);

            StartPosition = FormStartPosition.CenterScreen;
            Text = titulo;
            lblMensaje.Text = mensaje;
            Icon = AyudaIconoBandeja.ObtenerIconoMarca();
        }

        private void InitializeComponent()
        {
            tlpPrincipal = new TableLayoutPanel();
            lblMensaje = new Label();
            txtClave = new TextBox();
            flpBotones = new FlowLayoutPanel();
            btnAceptar = new Button();
            btnCancelar = new Button();
            tlpPrincipal.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpPrincipal
            //
            tlpPrincipal.ColumnCount = 1;
            tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpPrincipal.Controls.Add(lblMensaje, 0, 0);
            tlpPrincipal.Controls.Add(txtClave, 0, 1);
            tlpPrincipal.Controls.Add(flpBotones, 0, 2);
            tlpPrincipal.Dock = DockStyle.Fill;
            tlpPrincipal.Location = new Point(0, 0);
            tlpPrincipal.Name = "tlpPrincipal";
            tlpPrincipal.Padding = new Padding(16, 12, 16, 12);
            tlpPrincipal.RowCount = 3;
            tlpPrincipal.RowStyles.Add(new RowStyle());
            tlpPrincipal.RowStyles.Add(new RowStyle());
            tlpPrincipal.RowStyles.Add(new RowStyle());
            tlpPrincipal.Size = new Size(380, 160);
            tlpPrincipal.TabIndex = 0;
            //
            // lblMensaje
            //
            lblMensaje.Dock = DockStyle.Fill;
            lblMensaje.Location = new Point(19, 15);
            lblMensaje.Margin = new Padding(3, 3, 3, 8);
            lblMensaje.MinimumSize = new Size(0, 44);
            lblMensaje.Name = "lblMensaje";
            lblMensaje.Size = new Size(342, 44);
            lblMensaje.TabIndex = 0;
            lblMensaje.Text = "Ingresa la clave de administrador para ver equipos de la red.";
            lblMensaje.TextAlign = ContentAlignment.MiddleCenter;
            //
            // txtClave
            //
            txtClave.Dock = DockStyle.Fill;
            txtClave.Location = new Point(43, 70);
            txtClave.Margin = new Padding(24, 3, 24, 8);
            txtClave.Name = "txtClave";
            txtClave.Size = new Size(294, 23);
            txtClave.TabIndex = 1;
            txtClave.UseSystemPasswordChar = true;
            //
            // flpBotones
            //
            flpBotones.Anchor = AnchorStyles.None;
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.FlowDirection = FlowDirection.LeftToRight;
            flpBotones.Controls.Add(btnAceptar);
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Location = new Point(101, 104);
            flpBotones.Margin = new Padding(3, 4, 3, 3);
            flpBotones.Name = "flpBotones";
            flpBotones.Size = new Size(178, 35);
            flpBotones.TabIndex = 2;
            flpBotones.WrapContents = false;
            //
            // btnAceptar
            //
            btnAceptar.AutoSize = true;
            btnAceptar.DialogResult = DialogResult.OK;
            btnAceptar.Location = new Point(3, 3);
            btnAceptar.MinimumSize = new Size(85, 29);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(85, 29);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.UseVisualStyleBackColor = true;
            //
            // btnCancelar
            //
            btnCancelar.AutoSize = true;
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(94, 3);
            btnCancelar.Margin = new Padding(6, 3, 3, 3);
            btnCancelar.MinimumSize = new Size(85, 29);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(85, 29);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            btnCancelar.UseVisualStyleBackColor = true;
            //
            // DialogoClaveAdmin
            //
            AcceptButton = btnAceptar;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new Size(380, 160);
            Controls.Add(tlpPrincipal);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DialogoClaveAdmin";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Administrador ZalraRa";
            tlpPrincipal.ResumeLayout(false);
            tlpPrincipal.PerformLayout();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
        }
    }
}
