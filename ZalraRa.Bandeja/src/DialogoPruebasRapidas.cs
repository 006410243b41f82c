/*
 * Runs the quick connectivity tests from GestorPruebasRapidas against a GestorRedes, lists each
 * result with its state, name and detail, logs it, and shows a summary line. Tests run once when
 * the dialog loads and again on each click of the run button. The parameterless constructor only
 * builds the controls, so without a GestorRedes the load and click handlers do nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja
{
    public partial class DialogoPruebasRapidas : Form
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; every run path checks it and
        /// returns early.
        /// </summary>
        private GestorRedes _gestor;

        public DialogoPruebasRapidas()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to this() so the controls exist before they are styled and given columns; a null
        /// gestor throws ArgumentNullException.
        /// </summary>
        public DialogoPruebasRapidas(GestorRedes gestor)
            : this()
        {
            _gestor = gestor ?? throw new ArgumentNullException(nameof(gestor));

            EstiloVisual.ConfigurarListaConPie(this, lstResultados, lblResumen, btnCerrar, btnEjecutar);
            EstiloVisual.AplicarFormulario(this);
            EstiloVisual.AgregarEncabezado(this, "ZalraRa — Pruebas rápidas", "Servicio, túnel, IP y ping gateway");
            EstiloVisual.AplicarBotonPrimario(btnEjecutar);
            EstiloVisual.AplicarBotonSecundario(btnCerrar);

            Text = "ZalraRa — Pruebas rápidas";
            Icon = AyudaIconoBandeja.ObtenerIconoMarca();
            StartPosition = FormStartPosition.CenterScreen;

            lstResultados.FullRowSelect = true;
            lstResultados.View = View.Details;
            lstResultados.Columns.Add("Estado", 70);
            lstResultados.Columns.Add("Prueba", 160);
            lstResultados.Columns.Add("Detalle", 320);

            AgregarBotonVerLog();
        }

        /// <summary>
        /// Searches the whole control tree for a panel named "panelPieDialogo" and takes its first
        /// FlowLayoutPanel; if either is missing, the log button is skipped without error.
        /// </summary>
        private void AgregarBotonVerLog()
        {
            var pie = Controls.Find("panelPieDialogo", true).FirstOrDefault() as Panel;
            var fila = pie?.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
            if (fila is not null)
                AyudaLogVentanaUi.AgregarBotonVerLogEnFilaBotones(fila, VentanaLogUi.PruebasRapidas);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            RegistroLogVentana.Sesion(VentanaLogUi.PruebasRapidas, "Ventana cerrada");
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The log file path is written before the first run so it appears at the start of this
        /// window's session.
        /// </summary>
        private async void DialogoPruebasRapidas_Load(object sender, EventArgs e)
        {
            if (_gestor is null)
                return;

            RegistroLogVentana.Sesion(VentanaLogUi.PruebasRapidas, "Ventana abierta");
            RegistroLogVentana.Info(VentanaLogUi.PruebasRapidas, "Log: " + RegistroLogVentana.RutaArchivo(VentanaLogUi.PruebasRapidas));
            await EjecutarPruebasAsync();
        }

        private async void btnEjecutar_Click(object sender, EventArgs e)
        {
            if (_gestor is null)
                return;

            await EjecutarPruebasAsync();
        }

        private async Task EjecutarPruebasAsync()
        {
            if (_gestor is null)
                return;

            // Disabling the button stops a second click from starting an overlapping run while
            // awaiting; the finally block re-enables it even after an exception. Clearing the
            // items leaves only the current run's results.
            btnEjecutar.Enabled = false;
            lblResumen.Text = "Ejecutando pruebas…";
            lblResumen.ForeColor = EstiloVisual.Texto;
            lstResultados.Items.Clear();
            RegistroLogVentana.Info(VentanaLogUi.PruebasRapidas, "Inicio: pruebas rápidas");

            try
            {
                var resultados = await GestorPruebasRapidas.EjecutarAsync(_gestor);

                foreach (var r in resultados)
                {
                    var item = new ListViewItem(TextoEstado(r.Estado));
                    item.SubItems.Add(r.Nombre);
                    // With Mensaje "Sin respuesta" and Accion "Revise cable" the detail is "Sin
                    // respuesta — Revise cable"; a null or empty Accion shows the message alone.
                    item.SubItems.Add(string.IsNullOrEmpty(r.Accion) ? r.Mensaje : $"{r.Mensaje} — {r.Accion}");
                    item.ForeColor = EstiloVisual.ColorDiagnostico(r.Estado);
                    lstResultados.Items.Add(item);
                    RegistroLogVentana.ResultadoPrueba(VentanaLogUi.PruebasRapidas, r.Nombre, r.Estado, r.Mensaje, r.Accion);
                }

                // A result that is neither Error nor Aviso counts as neither, and an empty
                // result list shows "Conectividad correcta".
                var errores = resultados.Count(i => i.Estado == EstadoDiagnostico.Error);
                var avisos = resultados.Count(i => i.Estado == EstadoDiagnostico.Aviso);
                // Example: 2 errors and 1 warning give "2 error(es), 1 aviso(s)"; 0 errors and 3
                // warnings give "OK con 3 aviso(s)".
                lblResumen.Text = errores > 0
                    ? $"{errores} error(es), {avisos} aviso(s)"
                    : avisos > 0
                        ? $"OK con {avisos} aviso(s)"
                        : "Conectividad correcta";
                RegistroLogVentana.Info(VentanaLogUi.PruebasRapidas, "Fin: " + lblResumen.Text);
            }
            catch (Exception ex)
            {
                // Rows already added before the failure stay in the list; only the summary reports
                // the exception message.
                lblResumen.Text = $"Error en pruebas: {ex.Message}";
                // The next run sets the colour back to EstiloVisual.Texto when it starts.
                lblResumen.ForeColor = EstiloVisual.Error;
                RegistroLogVentana.Excepcion(VentanaLogUi.PruebasRapidas, ex, "Pruebas rápidas");
            }
            finally
            {
                btnEjecutar.Enabled = true;
            }
        }

        /// <summary>
        /// Any state other than Ok or Aviso is shown as "Error".
        /// </summary>
        private static string TextoEstado(EstadoDiagnostico estado) =>
            estado switch
            {
                EstadoDiagnostico.Ok => "OK",
                EstadoDiagnostico.Aviso => "Aviso",
                _ => "Error",
            };
    }
}
