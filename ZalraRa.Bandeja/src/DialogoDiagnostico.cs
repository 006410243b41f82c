/*
 * Runs VPN connectivity checks through GestorDiagnostico, shows each result as a colored row in a
 * list, and offers a two-step repair in a Windows Forms dialog. Only the constructor that takes a
 * GestorRedes and a key callback creates the diagnostics service, and every handler returns early
 * when those fields are null. A standard run starts on Load, and "Repetir", "Todas las pruebas"
 * and "Arreglar…" each disable the three action buttons while their async work runs, then
 * re-enable them in finally. Each run replaces _ultimosResultados, writes it to the list and the
 * window log, and summarizes it in lblResumen by counting errors and warnings.
 */
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public class DialogoDiagnostico : Form
{
    private readonly GestorRedes? _gestor;
    /// <summary>
    /// Null when the parameterless constructor is used; every entry point checks it before doing
    /// anything.
    /// </summary>
    private readonly GestorDiagnostico? _diagnostico;
    /// <summary>
    /// Called at the start of each check or repair rather than read once, so a key that changes
    /// after the dialog opens is used by the next run.
    /// </summary>
    private readonly Func<string>? _obtenerClaveCoordinador;
    /// <summary>
    /// Replaced as a whole by each run and never merged; starts empty, so nothing is listed or
    /// counted before the first run finishes.
    /// </summary>
    private List<ResultadoDiagnosticoItem> _ultimosResultados = new();

    /// <summary>
    /// Builds only the controls and leaves the service fields null, so Load and every button
    /// handler exit without work.
    /// </summary>
    public DialogoDiagnostico()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the designer controls exist before the styling calls below reference
    /// them.
    /// </summary>
    public DialogoDiagnostico(GestorRedes gestor, Func<string> obtenerClaveCoordinador)
        : this()
    {
        _gestor = gestor;
        _diagnostico = new GestorDiagnostico(gestor);
        _obtenerClaveCoordinador = obtenerClaveCoordinador;

        EstiloVisual.ConfigurarListaConPie(
            this,
            lstResultados,
            lblResumen,
            btnCerrar,
            btnArreglar,
            btnEjecutar,
            btnEjecutarTodasPruebas);
        EstiloVisual.AplicarFormulario(this);
        EstiloVisual.AgregarEncabezado(this, "ZalraRa — Diagnóstico", "Comprueba y repara la conectividad VPN");
        EstiloVisual.AplicarBotonPrimario(btnArreglar);
        EstiloVisual.AplicarBotonSecundario(btnEjecutarTodasPruebas);
        EstiloVisual.AplicarBotonSecundario(btnEjecutar);
        EstiloVisual.AplicarBotonSecundario(btnCerrar);
        this.Text = "ZalraRa — Diagnóstico";
        this.Icon = AyudaIconoBandeja.ObtenerIconoMarca();
        this.StartPosition = FormStartPosition.CenterParent;
        // The four columns are filled in the order status text, name, message, suggested action,
        // matching the SubItems order used when rows are added.
        lstResultados.FullRowSelect = true;
        lstResultados.View = View.Details;
        lstResultados.Columns.Add("Estado", 70);
        lstResultados.Columns.Add("Prueba", 160);
        lstResultados.Columns.Add("Detalle", 340);
        lstResultados.Columns.Add("Acción", 200);

        // Runs after the styling calls because it searches for a control named "panelPieDialogo",
        // and no designer control has that name, so only a panel added by the EstiloVisual calls
        // can match.
        AgregarBotonVerLog();
    }

    /// <summary>
    /// Prefers a FlowLayoutPanel row inside the footer, found by the same name or else as the
    /// footer's first FlowLayoutPanel child, and adds the log button there; otherwise it places the
    /// button in the footer beside btnCerrar; with no footer found, no button is added.
    /// </summary>
    private void AgregarBotonVerLog()
    {
        var piePanel = Controls.Find("panelPieDialogo", true).FirstOrDefault() as Panel;
        var fila = piePanel?.Controls.Find("panelPieDialogo", false).FirstOrDefault()
            ?? piePanel?.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();

        if (fila is FlowLayoutPanel acciones)
        {
            AyudaLogVentanaUi.AgregarBotonVerLogEnFilaBotones(acciones, VentanaLogUi.Diagnostico);
            return;
        }

        if (piePanel is not null)
        {
            AyudaLogVentanaUi.AgregarBotonVerLogEnPie(
                piePanel,
                btnCerrar,
                VentanaLogUi.Diagnostico);
        }
    }

    /// <summary>
    /// Writes the session-close entry on every close, including the Close call made from
    /// btnArreglar_Click.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        RegistroLogVentana.Sesion(VentanaLogUi.Diagnostico, "Ventana cerrada");

        base.OnFormClosed(e);
    }

    /// <summary>
    /// An async void event handler; EjecutarDiagnosticoAsync catches its own exceptions, so a
    /// failing first run shows in lblResumen instead of escaping. With the designer constructor
    /// nothing is logged.
    /// </summary>
    private async void DialogoDiagnostico_Load(object? sender, EventArgs e)
    {
        if (_diagnostico is null)
            return;

        RegistroLogVentana.Sesion(VentanaLogUi.Diagnostico, "Ventana abierta");
        RegistroLogVentana.Info(VentanaLogUi.Diagnostico, $"Log: {RegistroLogVentana.RutaArchivo(VentanaLogUi.Diagnostico)}");
        await EjecutarDiagnosticoAsync();
    }

    /// <summary>
    /// Passes probarReinicioServicio: true, unlike the standard run, so this path also restarts the
    /// service. All three action buttons stay disabled until the finally block, which prevents a
    /// second run from overlapping this one.
    /// </summary>
    private async void btnEjecutarTodasPruebas_Click(object? sender, EventArgs e)
    {
        // The key callback is checked too because it is invoked below.
        if (_diagnostico is null || _obtenerClaveCoordinador is null)
            return;

        btnEjecutarTodasPruebas.Enabled = false;
        btnEjecutar.Enabled = false;
        btnArreglar.Enabled = false;
        lblResumen.Text = "Ejecutando todas las pruebas…";
        lblResumen.ForeColor = EstiloVisual.Texto;
        lstResultados.Items.Clear();
        RegistroLogVentana.Info(VentanaLogUi.Diagnostico, "Inicio: todas las pruebas (con reinicio servicio)");

        try
        {
            _ultimosResultados = await _diagnostico.EjecutarTodasPruebasAsync(_obtenerClaveCoordinador(), probarReinicioServicio: true);

            foreach (var r in _ultimosResultados)
            {
                var item = new ListViewItem(TextoEstado(r.Estado));
                item.SubItems.Add(r.Nombre);
                item.SubItems.Add(r.Mensaje);
                item.SubItems.Add(r.AccionSugerida);
                item.ForeColor = EstiloVisual.ColorDiagnostico(r.Estado);
                lstResultados.Items.Add(item);
            }

            RegistrarResultadosEnLog(_ultimosResultados, "Todas las pruebas");

            var errores = _ultimosResultados.Count(i => i.Estado == EstadoDiagnostico.Error);
            var avisos = _ultimosResultados.Count(i => i.Estado == EstadoDiagnostico.Aviso);
            lblResumen.Text = errores > 0
                ? $"Pruebas: {errores} error(es), {avisos} aviso(s)"
                : avisos > 0
                    ? $"Pruebas: OK con {avisos} aviso(s)"
                    : "Pruebas: todo correcto";

            RegistroLogVentana.Info(VentanaLogUi.Diagnostico, $"Fin todas las pruebas: {lblResumen.Text}");
        }
        catch (Exception ex)
        {
            // The list keeps whatever rows were added before the failure, which may be none since
            // it was cleared at the start.
            lblResumen.Text = $"Error en pruebas: {ex.Message}";
            // The next run sets the label color back to EstiloVisual.Texto when it starts.
            lblResumen.ForeColor = EstiloVisual.Error;
            RegistroLogVentana.Excepcion(VentanaLogUi.Diagnostico, ex, "Todas las pruebas");
        }
        finally
        {
            btnEjecutarTodasPruebas.Enabled = true;
            btnEjecutar.Enabled = true;
            btnEjecutarTodasPruebas.Enabled = true;
            btnArreglar.Enabled = true;
        }
    }

    private async void btnEjecutar_Click(object? sender, EventArgs e)
    {
        if (_diagnostico is null)
            return;
        await EjecutarDiagnosticoAsync();
    }

    /// <summary>
    /// Asks the service for planned actions with aplicar false, shows them for confirmation, then
    /// calls it again with aplicar true and reruns the standard check.
    /// </summary>
    private async void btnArreglar_Click(object? sender, EventArgs e)
    {
        if (_diagnostico is null || _obtenerClaveCoordinador is null)
            return;

        // On refusal the buttons were never disabled, so nothing needs restoring; the dialog
        // closes only when a restart is already in progress.
        if (!AyudaAdministradorWindows.ConfirmarPermisos(this, "Diagnóstico → Arreglar"))
        {
            if (AyudaAdministradorWindows.ReinicioEnCurso)
                Close();
            return;
        }

        btnArreglar.Enabled = false;
        btnEjecutar.Enabled = false;
        btnEjecutarTodasPruebas.Enabled = false;
        RegistroLogVentana.Info(VentanaLogUi.Diagnostico, "Inicio: Arreglar…");

        try
        {
            // Stays false when there are no foreign tunnels or the user answers No, in which case
            // the repair runs without stopping them.
            var forzarAjenos = false;
            var ajenos = GestorTunelWireGuard.ListarTunelesAjenosActivos();
            if (ajenos.Count > 0)
            {
                var confirmar = MessageBox.Show(
                    $"Hay túneles WireGuard ajenos activos:\n{string.Join(", ", ajenos)}\n\n¿Detenerlos?",
                    "ZalraRa",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);

                // Returning here, inside try, still runs finally, so the buttons come back enabled
                // and nothing is logged.
                if (confirmar == DialogResult.Cancel)
                    return;

                forzarAjenos = confirmar == DialogResult.Yes;
            }

            // Both calls pass the same forzarAjenos value, so the plan the user confirms is built
            // with the options the second call applies.
            var revision = await _diagnostico.AplicarReparacionesAsync(
                aplicar: false,
                forzarTunelesAjenos: forzarAjenos,
                claveCoordinador: _obtenerClaveCoordinador());

            // One bulleted line per action; with an empty action list the prompt still appears,
            // just with no bullets.
            var detalle = string.Join(Environment.NewLine, revision.Acciones.Select(a => $"• {a}"));
            var confirmarArreglo = MessageBox.Show(
                $"Se aplicarán estas acciones:\n\n{detalle}\n\n¿Continuar?",
                "Arreglar problemas",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirmarArreglo != DialogResult.Yes)
            {
                RegistroLogVentana.Info(VentanaLogUi.Diagnostico, "Arreglar cancelado por el usuario");
                return;
            }

            RegistroLogVentana.Info(VentanaLogUi.Diagnostico,
                $"Aplicando reparación ({revision.Acciones.Count} acciones): {string.Join("; ", revision.Acciones)}");

            var resultado = await _diagnostico.AplicarReparacionesAsync(
                aplicar: true,
                forzarTunelesAjenos: forzarAjenos,
                claveCoordinador: _obtenerClaveCoordinador());

            // This text is logged just below and then overwritten when the rerun starts and sets
            // its own summary.
            lblResumen.Text = resultado.Aplicado
                ? $"Reparación aplicada ({resultado.Acciones.Count} acciones)"
                : "Sin cambios";

            RegistroLogVentana.Info(VentanaLogUi.Diagnostico, $"Fin arreglar: {lblResumen.Text}");
            // Reruns the standard check so the list shows the state after the repair. Its finally
            // block re-enables every button.
            await EjecutarDiagnosticoAsync();
        }
        catch (Exception ex)
        {
            lblResumen.Text = $"Error al arreglar: {ex.Message}";
            lblResumen.ForeColor = EstiloVisual.Error;
            RegistroLogVentana.Excepcion(VentanaLogUi.Diagnostico, ex, "Arreglar");
        }
        finally
        {
            btnArreglar.Enabled = true;
            btnEjecutar.Enabled = true;
            btnEjecutarTodasPruebas.Enabled = true;
        }
    }

    /// <summary>
    /// Shared by Load, "Repetir" and the end of a repair; unlike the full test run it calls
    /// EjecutarAsync, with no service-restart option.
    /// </summary>
    private async Task EjecutarDiagnosticoAsync()
    {
        if (_diagnostico is null || _obtenerClaveCoordinador is null)
            return;

        btnEjecutar.Enabled = false;
        btnEjecutarTodasPruebas.Enabled = false;
        btnArreglar.Enabled = false;
        lblResumen.Text = "Ejecutando diagnóstico…";
        lblResumen.ForeColor = EstiloVisual.Texto;
        lstResultados.Items.Clear();
        RegistroLogVentana.Info(VentanaLogUi.Diagnostico, "Inicio: diagnóstico estándar");

        try
        {
            // The key is read at call time through the callback, so each run uses the current
            // value.
            _ultimosResultados = await _diagnostico.EjecutarAsync(_obtenerClaveCoordinador());

            foreach (var r in _ultimosResultados)
            {
                var item = new ListViewItem(TextoEstado(r.Estado));
                item.SubItems.Add(r.Nombre);
                item.SubItems.Add(r.Mensaje);
                item.SubItems.Add(r.AccionSugerida);
                item.ForeColor = EstiloVisual.ColorDiagnostico(r.Estado);
                lstResultados.Items.Add(item);
            }

            RegistrarResultadosEnLog(_ultimosResultados, "Diagnóstico");

            // Same precedence as the full run: 1 error and 0 warnings give "Diagnóstico: 1
            // error(es), 0 aviso(s)".
            var errores = _ultimosResultados.Count(i => i.Estado == EstadoDiagnostico.Error);
            var avisos = _ultimosResultados.Count(i => i.Estado == EstadoDiagnostico.Aviso);
            lblResumen.Text = errores > 0
                ? $"Diagnóstico: {errores} error(es), {avisos} aviso(s)"
                : avisos > 0
                    ? $"Diagnóstico: OK con {avisos} aviso(s)"
                    : "Diagnóstico: todo correcto";

            RegistroLogVentana.Info(VentanaLogUi.Diagnostico, $"Fin diagnóstico: {lblResumen.Text}");
        }
        catch (Exception ex)
        {
            lblResumen.Text = $"Error en diagnóstico: {ex.Message}";
            lblResumen.ForeColor = EstiloVisual.Error;
            RegistroLogVentana.Excepcion(VentanaLogUi.Diagnostico, ex, "Diagnóstico");
        }
        finally
        {
            btnEjecutar.Enabled = true;
            btnEjecutarTodasPruebas.Enabled = true;
            btnArreglar.Enabled = true;
        }
    }

    /// <summary>
    /// Writes a titled header line and then one entry per result, in list order; touches no
    /// controls, so it is static.
    /// </summary>
    private static void RegistrarResultadosEnLog(IEnumerable<ResultadoDiagnosticoItem> resultados, string titulo)
    {
        RegistroLogVentana.Info(VentanaLogUi.Diagnostico, $"── Resultados: {titulo} ──");
        foreach (var r in resultados)
        {
            RegistroLogVentana.ResultadoPrueba(
                VentanaLogUi.Diagnostico,
                r.Nombre,
                r.Estado,
                r.Mensaje,
                r.AccionSugerida);
        }
    }

    /// <summary>
    /// Any value other than Ok or Aviso, Error included, is shown as "ERROR".
    /// </summary>
    private static string TextoEstado(EstadoDiagnostico estado) =>
        estado switch
        {
            EstadoDiagnostico.Ok => "OK",
            EstadoDiagnostico.Aviso => "AVISO",
            _ => "ERROR"
        };

    /// <summary>
    /// Disposes the designer container when present before the base form releases its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

#region Windows Form Designer generated code

    /// <summary>
    /// InitializeComponent never assigns this, so the Dispose check finds it null.
    /// </summary>
    private System.ComponentModel.IContainer? components = null;
    private System.Windows.Forms.ListView lstResultados = null!;
    private System.Windows.Forms.Label lblResumen = null!;
    private System.Windows.Forms.Button btnEjecutar = null!;
    private System.Windows.Forms.Button btnEjecutarTodasPruebas = null!;
    private System.Windows.Forms.Button btnArreglar = null!;
    private System.Windows.Forms.Button btnCerrar = null!;

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.lstResultados = new System.Windows.Forms.ListView();
        this.lblResumen = new System.Windows.Forms.Label();
        this.btnEjecutar = new System.Windows.Forms.Button();
        this.btnEjecutarTodasPruebas = new System.Windows.Forms.Button();
        this.btnArreglar = new System.Windows.Forms.Button();
        this.btnCerrar = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // lstResultados
        // 
        this.lstResultados.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.lstResultados.Location = new System.Drawing.Point(12, 12);
        this.lstResultados.Name = "lstResultados";
        this.lstResultados.Size = new System.Drawing.Size(760, 380);
        this.lstResultados.TabIndex = 0;
        this.lstResultados.UseCompatibleStateImageBehavior = false;
        // 
        // lblResumen
        // 
        this.lblResumen.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.lblResumen.Location = new System.Drawing.Point(12, 400);
        this.lblResumen.Name = "lblResumen";
        this.lblResumen.Size = new System.Drawing.Size(560, 23);
        this.lblResumen.TabIndex = 1;
        this.lblResumen.Text = "Listo";
        this.lblResumen.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // btnEjecutarTodasPruebas
        // 
        this.btnEjecutarTodasPruebas.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnEjecutarTodasPruebas.Location = new System.Drawing.Point(312, 430);
        this.btnEjecutarTodasPruebas.Name = "btnEjecutarTodasPruebas";
        this.btnEjecutarTodasPruebas.Size = new System.Drawing.Size(130, 28);
        this.btnEjecutarTodasPruebas.TabIndex = 5;
        this.btnEjecutarTodasPruebas.Text = "Todas las pruebas";
        this.btnEjecutarTodasPruebas.UseVisualStyleBackColor = true;
        this.btnEjecutarTodasPruebas.Click += new System.EventHandler(this.btnEjecutarTodasPruebas_Click);
        // 
        // btnEjecutar
        // 
        this.btnEjecutar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnEjecutar.Location = new System.Drawing.Point(452, 430);
        this.btnEjecutar.Name = "btnEjecutar";
        this.btnEjecutar.Size = new System.Drawing.Size(100, 28);
        this.btnEjecutar.TabIndex = 2;
        this.btnEjecutar.Text = "Repetir";
        this.btnEjecutar.UseVisualStyleBackColor = true;
        this.btnEjecutar.Click += new System.EventHandler(this.btnEjecutar_Click);
        // 
        // btnArreglar
        // 
        this.btnArreglar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnArreglar.Location = new System.Drawing.Point(562, 430);
        this.btnArreglar.Name = "btnArreglar";
        this.btnArreglar.Size = new System.Drawing.Size(100, 28);
        this.btnArreglar.TabIndex = 3;
        this.btnArreglar.Text = "Arreglar…";
        this.btnArreglar.UseVisualStyleBackColor = true;
        this.btnArreglar.Click += new System.EventHandler(this.btnArreglar_Click);
        // 
        // btnCerrar
        // 
        this.btnCerrar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.btnCerrar.Location = new System.Drawing.Point(672, 430);
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new System.Drawing.Size(100, 28);
        this.btnCerrar.TabIndex = 4;
        this.btnCerrar.Text = "Cerrar";
        this.btnCerrar.UseVisualStyleBackColor = true;
        // 
        // DialogoDiagnostico
        // 
        this.AcceptButton = this.btnCerrar;
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(784, 471);
        this.Controls.Add(this.btnEjecutarTodasPruebas);
        this.Controls.Add(this.btnCerrar);
        this.Controls.Add(this.btnArreglar);
        this.Controls.Add(this.btnEjecutar);
        this.Controls.Add(this.lblResumen);
        this.Controls.Add(this.lstResultados);
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(600, 400);
        this.Name = "DialogoDiagnostico";
        this.ShowInTaskbar = false;
        this.Text = "Diagnóstico";
        this.Load += new System.EventHandler(this.DialogoDiagnostico_Load);
        this.ResumeLayout(false);
    }

#endregion
}
