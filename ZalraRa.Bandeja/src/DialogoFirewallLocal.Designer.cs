namespace ZalraRa.Bandeja
{
    partial class DialogoFirewallLocal
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.dgvReglas = new System.Windows.Forms.DataGridView();
            this.panelBotones = new System.Windows.Forms.TableLayoutPanel();
            this.filaAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAgregarIcmp = new System.Windows.Forms.Button();
            this.btnMySql3306 = new System.Windows.Forms.Button();
            this.lblPuerto = new System.Windows.Forms.Label();
            this.nudPuerto = new System.Windows.Forms.NumericUpDown();
            this.btnAgregarPuerto = new System.Windows.Forms.Button();
            this.btnEliminar = new System.Windows.Forms.Button();
            this.btnActualizar = new System.Windows.Forms.Button();
            this.panelPie = new System.Windows.Forms.Panel();
            this.lblResumen = new System.Windows.Forms.Label();
            this.btnCerrar = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)this.dgvReglas).BeginInit();
            this.panelBotones.SuspendLayout();
            this.filaAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.nudPuerto).BeginInit();
            this.panelPie.SuspendLayout();
            this.SuspendLayout();
            // 
            // dgvReglas
            // 
            this.dgvReglas.AllowUserToAddRows = false;
            this.dgvReglas.AllowUserToDeleteRows = false;
            this.dgvReglas.AutoGenerateColumns = false;
            this.dgvReglas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvReglas.Location = new System.Drawing.Point(0, 0);
            this.dgvReglas.MultiSelect = false;
            this.dgvReglas.Name = "dgvReglas";
            this.dgvReglas.ReadOnly = true;
            this.dgvReglas.RowHeadersVisible = false;
            this.dgvReglas.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvReglas.Size = new System.Drawing.Size(884, 340);
            this.dgvReglas.TabIndex = 0;
            // 
            // panelBotones
            // 
            this.panelBotones.AutoSize = true;
            this.panelBotones.ColumnCount = 1;
            this.panelBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.panelBotones.Controls.Add(this.filaAcciones, 0, 0);
            this.panelBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBotones.Location = new System.Drawing.Point(0, 340);
            this.panelBotones.Name = "panelBotones";
            this.panelBotones.Padding = new System.Windows.Forms.Padding(8);
            this.panelBotones.RowCount = 1;
            this.panelBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.panelBotones.Size = new System.Drawing.Size(884, 58);
            this.panelBotones.TabIndex = 1;
            // 
            // filaAcciones
            // 
            this.filaAcciones.AutoSize = true;
            this.filaAcciones.Controls.Add(this.btnAgregarIcmp);
            this.filaAcciones.Controls.Add(this.btnMySql3306);
            this.filaAcciones.Controls.Add(this.lblPuerto);
            this.filaAcciones.Controls.Add(this.nudPuerto);
            this.filaAcciones.Controls.Add(this.btnAgregarPuerto);
            this.filaAcciones.Controls.Add(this.btnEliminar);
            this.filaAcciones.Controls.Add(this.btnActualizar);
            this.filaAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.filaAcciones.Location = new System.Drawing.Point(11, 11);
            this.filaAcciones.Name = "filaAcciones";
            this.filaAcciones.Size = new System.Drawing.Size(862, 34);
            this.filaAcciones.TabIndex = 0;
            this.filaAcciones.WrapContents = true;
            // 
            // btnAgregarIcmp
            // 
            this.btnAgregarIcmp.AutoSize = true;
            this.btnAgregarIcmp.Location = new System.Drawing.Point(3, 3);
            this.btnAgregarIcmp.MinimumSize = new System.Drawing.Size(150, 28);
            this.btnAgregarIcmp.Name = "btnAgregarIcmp";
            this.btnAgregarIcmp.Size = new System.Drawing.Size(168, 28);
            this.btnAgregarIcmp.TabIndex = 0;
            this.btnAgregarIcmp.Text = "Agregar ping VPN (ICMP)";
            this.btnAgregarIcmp.UseVisualStyleBackColor = true;
            this.btnAgregarIcmp.Click += new System.EventHandler(this.btnAgregarIcmp_Click);
            // 
            // btnMySql3306
            // 
            this.btnMySql3306.AutoSize = true;
            this.btnMySql3306.Location = new System.Drawing.Point(177, 3);
            this.btnMySql3306.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
            this.btnMySql3306.MinimumSize = new System.Drawing.Size(120, 28);
            this.btnMySql3306.Name = "btnMySql3306";
            this.btnMySql3306.Size = new System.Drawing.Size(120, 28);
            this.btnMySql3306.TabIndex = 1;
            this.btnMySql3306.Text = "MySQL 3306 (TCP)";
            this.btnMySql3306.UseVisualStyleBackColor = true;
            this.btnMySql3306.Click += new System.EventHandler(this.btnMySql3306_Click);
            // 
            // lblPuerto
            // 
            this.lblPuerto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblPuerto.AutoSize = true;
            this.lblPuerto.Location = new System.Drawing.Point(306, 8);
            this.lblPuerto.Margin = new System.Windows.Forms.Padding(6, 0, 3, 0);
            this.lblPuerto.Name = "lblPuerto";
            this.lblPuerto.Size = new System.Drawing.Size(42, 15);
            this.lblPuerto.TabIndex = 2;
            this.lblPuerto.Text = "Puerto:";
            // 
            // nudPuerto
            // 
            this.nudPuerto.Location = new System.Drawing.Point(354, 3);
            this.nudPuerto.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
            this.nudPuerto.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.nudPuerto.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudPuerto.Name = "nudPuerto";
            this.nudPuerto.Size = new System.Drawing.Size(72, 23);
            this.nudPuerto.TabIndex = 3;
            this.nudPuerto.Value = new decimal(new int[] { 3306, 0, 0, 0 });
            // 
            // btnAgregarPuerto
            // 
            this.btnAgregarPuerto.AutoSize = true;
            this.btnAgregarPuerto.Location = new System.Drawing.Point(435, 3);
            this.btnAgregarPuerto.MinimumSize = new System.Drawing.Size(130, 28);
            this.btnAgregarPuerto.Name = "btnAgregarPuerto";
            this.btnAgregarPuerto.Size = new System.Drawing.Size(130, 28);
            this.btnAgregarPuerto.TabIndex = 4;
            this.btnAgregarPuerto.Text = "Agregar puerto TCP";
            this.btnAgregarPuerto.UseVisualStyleBackColor = true;
            this.btnAgregarPuerto.Click += new System.EventHandler(this.btnAgregarPuerto_Click);
            // 
            // btnEliminar
            // 
            this.btnEliminar.AutoSize = true;
            this.btnEliminar.Location = new System.Drawing.Point(571, 3);
            this.btnEliminar.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
            this.btnEliminar.MinimumSize = new System.Drawing.Size(130, 28);
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.Size = new System.Drawing.Size(130, 28);
            this.btnEliminar.TabIndex = 5;
            this.btnEliminar.Text = "Eliminar seleccionada";
            this.btnEliminar.UseVisualStyleBackColor = true;
            this.btnEliminar.Click += new System.EventHandler(this.btnEliminar_Click);
            // 
            // btnActualizar
            // 
            this.btnActualizar.AutoSize = true;
            this.btnActualizar.Location = new System.Drawing.Point(710, 3);
            this.btnActualizar.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
            this.btnActualizar.MinimumSize = new System.Drawing.Size(90, 28);
            this.btnActualizar.Name = "btnActualizar";
            this.btnActualizar.Size = new System.Drawing.Size(90, 28);
            this.btnActualizar.TabIndex = 6;
            this.btnActualizar.Text = "Actualizar";
            this.btnActualizar.UseVisualStyleBackColor = true;
            this.btnActualizar.Click += new System.EventHandler(this.btnActualizar_Click);
            // 
            // panelPie
            // 
            this.panelPie.Controls.Add(this.lblResumen);
            this.panelPie.Controls.Add(this.btnCerrar);
            this.panelPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelPie.Location = new System.Drawing.Point(0, 398);
            this.panelPie.Name = "panelPie";
            this.panelPie.Padding = new System.Windows.Forms.Padding(12, 4, 12, 8);
            this.panelPie.Size = new System.Drawing.Size(884, 44);
            this.panelPie.TabIndex = 2;
            // 
            // lblResumen
            // 
            this.lblResumen.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.lblResumen.Location = new System.Drawing.Point(12, 8);
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Size = new System.Drawing.Size(700, 28);
            this.lblResumen.TabIndex = 0;
            this.lblResumen.Text = "Listo";
            this.lblResumen.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnCerrar
            // 
            this.btnCerrar.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.btnCerrar.Location = new System.Drawing.Point(792, 8);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(80, 28);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.UseVisualStyleBackColor = true;
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // DialogoFirewallLocal
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(884, 442);
            this.Controls.Add(this.dgvReglas);
            this.Controls.Add(this.panelBotones);
            this.Controls.Add(this.panelPie);
            this.MinimumSize = new System.Drawing.Size(720, 420);
            this.Name = "DialogoFirewallLocal";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Firewall local";
            this.Load += new System.EventHandler(this.DialogoFirewallLocal_Load);
            ((System.ComponentModel.ISupportInitialize)this.dgvReglas).EndInit();
            this.panelBotones.ResumeLayout(false);
            this.panelBotones.PerformLayout();
            this.filaAcciones.ResumeLayout(false);
            this.filaAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.nudPuerto).EndInit();
            this.panelPie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.DataGridView dgvReglas;
        private System.Windows.Forms.TableLayoutPanel panelBotones;
        private System.Windows.Forms.FlowLayoutPanel filaAcciones;
        private System.Windows.Forms.Button btnAgregarIcmp;
        private System.Windows.Forms.Button btnMySql3306;
        private System.Windows.Forms.Label lblPuerto;
        private System.Windows.Forms.NumericUpDown nudPuerto;
        private System.Windows.Forms.Button btnAgregarPuerto;
        private System.Windows.Forms.Button btnEliminar;
        private System.Windows.Forms.Button btnActualizar;
        private System.Windows.Forms.Panel panelPie;
        private System.Windows.Forms.Label lblResumen;
        private System.Windows.Forms.Button btnCerrar;
    }
}
