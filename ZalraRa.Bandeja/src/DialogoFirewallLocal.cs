/*
 * Shows the inbound firewall rules that the rule manager reports, and lets the user add an ICMP
 * rule, a TCP 3306 rule or a TCP rule for a chosen port, or delete the selected rule. Each button
 * goes through EjecutarAccionAsync, which checks permissions, runs the operation on a worker
 * thread, logs the result, reloads the grid through RefrescarGridAsync and then shows the result.
 * RefrescarGridAsync refills the shared _filas list, which is the grid's data source, so the grid
 * never holds rows of its own. EstablecerUiOcupada locks the action controls while any of this
 * work is running.
 */
using System.ComponentModel;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public partial class DialogoFirewallLocal : Form
{
    /// <summary>
    /// Bound to the grid as its DataSource, so clearing and refilling this list during a refresh
    /// updates the grid through the list's change notifications.
    /// </summary>
    private readonly BindingList<FilaReglaFirewallLocal> _filas = new();

    public DialogoFirewallLocal()
    {
        InitializeComponent();
        // Must run after InitializeComponent because it styles and binds controls that are created
        // there.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Text = "ZalraRa — Firewall local";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();
        StartPosition = FormStartPosition.CenterParent;
        EstiloVisual.AplicarFormulario(this);
        EstiloVisual.AgregarEncabezado(this, "ZalraRa — Firewall local", "Reglas entrantes desde 10.50.1.0/24 (ping ICMP y puertos TCP)");
        EstiloVisual.AplicarEstiloGrid(dgvReglas);
        EstiloVisual.AplicarBotonSecundario(btnAgregarIcmp);
        EstiloVisual.AplicarBotonSecundario(btnMySql3306);
        EstiloVisual.AplicarBotonSecundario(btnAgregarPuerto);
        EstiloVisual.AplicarBotonSecundario(btnEliminar);
        EstiloVisual.AplicarBotonSecundario(btnActualizar);
        EstiloVisual.AplicarBotonSecundario(btnCerrar);
        // The columns are added before the DataSource is set. Because the designer turns off
        // AutoGenerateColumns, only these columns appear, each bound to a row property through
        // DataPropertyName.
        ConfigurarColumnasGrid();
        dgvReglas.DataSource = _filas;
        // Adds a log button to the footer next to the close button for this window's log.
        AyudaLogVentanaUi.AgregarBotonVerLogEnPie(panelPie, btnCerrar, VentanaLogUi.FirewallLocal);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Writes a session line when the window closes, matching the "Ventana abierta" line
        // written in the Load handler.
        RegistroLogVentana.Sesion(VentanaLogUi.FirewallLocal, "Ventana cerrada");
        base.OnFormClosed(e);
    }

    public static void Mostrar(IWin32Window? propietario)
    {
        // The using statement disposes the form once the modal ShowDialog returns.
        using var form = new DialogoFirewallLocal();
        form.ShowDialog(propietario);
    }

    private void ConfigurarColumnasGrid()
    {
        // With Fill mode, each visible column's width is set by its FillWeight relative to the
        // others. The weights add up to 94, so "Nombre" gets about 22/94, or roughly 23 percent,
        // of the width.
        dgvReglas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvReglas.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Estado",
            DataPropertyName = nameof(FilaReglaFirewallLocal.EstadoTexto),
            FillWeight = 12
        });
        dgvReglas.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Nombre",
            DataPropertyName = nameof(FilaReglaFirewallLocal.NombreVisible),
            FillWeight = 22
        });
        dgvReglas.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Protocolo",
            DataPropertyName = nameof(FilaReglaFirewallLocal.ProtocoloTexto),
            FillWeight = 10
        });
        dgvReglas.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Puerto",
            DataPropertyName = nameof(FilaReglaFirewallLocal.PuertoTexto),
            FillWeight = 8
        });
        dgvReglas.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Origen remoto",
            DataPropertyName = nameof(FilaReglaFirewallLocal.SubredRemota),
            FillWeight = 14
        });
        dgvReglas.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "En Windows",
            DataPropertyName = nameof(FilaReglaFirewallLocal.EnWindowsTexto),
            FillWeight = 12
        });
        dgvReglas.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Fecha",
            DataPropertyName = nameof(FilaReglaFirewallLocal.FechaTexto),
            FillWeight = 16
        });

        // Columna oculta con el nombre interno para operaciones
        var colInterno = new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FilaReglaFirewallLocal.NombreInterno),
            Visible = false
        };
        // This column is hidden, so it takes no width but still holds the internal rule name in
        // each row.
        dgvReglas.Columns.Add(colInterno);
    }

    private async void DialogoFirewallLocal_Load(object? sender, EventArgs e)
    {
        RegistroLogVentana.Sesion(VentanaLogUi.FirewallLocal, "Ventana abierta");
        RegistroLogVentana.Info(VentanaLogUi.FirewallLocal, $"Log: {RegistroLogVentana.RutaArchivo(VentanaLogUi.FirewallLocal)}");
        // Logs whether the service is running and whether the process is elevated before the first
        // load, which gives context for any later failures.
        RegistroLogVentana.Info(VentanaLogUi.FirewallLocal,
            $"servicio={GestorServicioWindows.EstaEnEjecucion()} elevado={GestorTunelElevado.ProcesoTieneTokenElevado()}");
        // The handler is async void. It does not fail here because RefrescarGridAsync catches its
        // own exceptions.
        await RefrescarGridAsync();
    }

    private async void btnActualizar_Click(object? sender, EventArgs e) =>
        await RefrescarGridAsync();

    private async void btnAgregarIcmp_Click(object? sender, EventArgs e) =>
        await EjecutarAccionAsync(
            () => GestorReglasFirewallLocal.AsegurarReglaIcmp(permitirElevacionUac: true),
            "regla de ping VPN");

    private async void btnMySql3306_Click(object? sender, EventArgs e) =>
        await EjecutarAccionAsync(
            () => GestorReglasFirewallLocal.AsegurarReglaMySql3306(permitirElevacionUac: true),
            "regla MySQL 3306");

    private async void btnAgregarPuerto_Click(object? sender, EventArgs e)
    {
        // The control's range of 1 to 65535 keeps this a valid TCP port. The value is read on the
        // UI thread before the worker lambda captures it.
        var puerto = (int)nudPuerto.Value;
        await EjecutarAccionAsync(
            () => GestorReglasFirewallLocal.AsegurarReglaTcpPuerto(puerto, true),
            $"regla TCP {puerto}");
    }

    private async void btnEliminar_Click(object? sender, EventArgs e)
    {
        // CurrentRow is null when the grid is empty or nothing is selected. In that case the
        // pattern match fails and the user is told to select a rule.
        if (dgvReglas.CurrentRow?.DataBoundItem is not FilaReglaFirewallLocal fila)
        {
            MessageBox.Show(
                "Seleccione una regla en la lista.",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Rows whose PuedeEliminar is false are refused before any confirmation or permission
        // prompt.
        if (!fila.PuedeEliminar)
        {
            MessageBox.Show(
                "Solo puede eliminar reglas activas o deshabilitadas (no las ya eliminadas del historial).",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var confirmar = MessageBox.Show(
            $"¿Eliminar la regla «{fila.NombreVisible}» del firewall de Windows?\n\n" +
            "Permanecerá en el historial como eliminada.",
            "ZalraRa",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (confirmar != DialogResult.Yes)
            return;

        await EjecutarAccionAsync(
            () => GestorReglasFirewallLocal.EliminarRegla(fila.NombreInterno, permitirElevacionUac: true),
            "eliminar regla");
    }

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    private async Task RefrescarGridAsync()
    {
        EstablecerUiOcupada(true);
        lblResumen.Text = "Cargando reglas…";
        RegistroLogVentana.Info(VentanaLogUi.FirewallLocal, "Refrescando lista de reglas…");
        try
        {
            // Listing runs on a worker thread. The code after the await runs back on the UI
            // thread, so _filas and the label can be changed safely there.
            var lista = await Task.Run(() => GestorReglasFirewallLocal.ListarParaUi());

            _filas.Clear();
            foreach (var fila in lista)
                _filas.Add(fila);

            // For example, 3 rows with 2 Activa and 1 Eliminada give "2 activa(s), 1 eliminada(s)
            // en historial — 3 total". Rows in any other state count only toward the total.
            var activas = lista.Count(f => f.Estado == EstadoReglaFirewallUi.Activa);
            var eliminadas = lista.Count(f => f.Estado == EstadoReglaFirewallUi.Eliminada);
            lblResumen.Text = lista.Count == 0
                ? "Sin reglas registradas. Use los botones para agregar ping ICMP o puertos TCP."
                : $"{activas} activa(s), {eliminadas} eliminada(s) en historial — {lista.Count} total";
            lblResumen.ForeColor = EstiloVisual.Texto;
            RegistroLogVentana.Info(VentanaLogUi.FirewallLocal, $"Lista cargada: {lista.Count} regla(s), {activas} activa(s)");
        }
        catch (Exception ex)
        {
            // The error is shown and logged but not rethrown, so a caller awaiting this method
            // carries on normally.
            lblResumen.Text = "Error al cargar: " + ex.Message;
            lblResumen.ForeColor = EstiloVisual.Error;
            RegistroLogVentana.Excepcion(VentanaLogUi.FirewallLocal, ex, "Refrescar lista");
        }
        finally
        {
            EstablecerUiOcupada(false);
        }
    }

    private async Task EjecutarAccionAsync(
        Func<GestorFirewallVpn.ResultadoReglaFirewall> accion,
        string descripcionAccion)
    {
        // When permission is not confirmed, nothing runs and the UI stays unlocked. If a restart
        // has already been started, the dialog closes.
        if (!AyudaAdministradorWindows.ConfirmarPermisos(this, $"Firewall: {descripcionAccion}"))
        {
            RegistroLogVentana.Info(VentanaLogUi.FirewallLocal, $"Acción no iniciada (permisos): {descripcionAccion}");
            if (AyudaAdministradorWindows.ReinicioEnCurso)
                Close();
            return;
        }

        EstablecerUiOcupada(true);
        lblResumen.Text = $"Procesando {descripcionAccion}…";
        RegistroLogVentana.Info(VentanaLogUi.FirewallLocal, $"Inicio acción: {descripcionAccion}");
        try
        {
            // Task.Run(Func<T>) runs the firewall operation off the UI thread and returns its enum
            // result, so the window stays responsive during prompts or slow system calls.
            var resultado = await Task.Run(accion);
            RegistroLogVentana.ResultadoFirewall(VentanaLogUi.FirewallLocal, descripcionAccion, resultado);
            // The refresh also sets the UI busy and then not busy in its own finally, so the
            // buttons may be enabled briefly before this method's finally runs. The result is
            // shown after it, so the refresh summary does not overwrite it.
            await RefrescarGridAsync();
            // This runs even when the refresh failed, because the refresh swallows its own errors.
            // The result text then replaces the load error in the label.
            MostrarResultadoAccion(resultado, descripcionAccion);
        }
        catch (Exception ex)
        {
            // Only exceptions thrown by the operation itself reach this handler. Results such as
            // RequiereAdmin arrive as values and are handled in MostrarResultadoAccion.
            lblResumen.Text = "Error: " + ex.Message;
            lblResumen.ForeColor = EstiloVisual.Error;
            RegistroLogVentana.Excepcion(VentanaLogUi.FirewallLocal, ex, descripcionAccion);
        }
        finally
        {
            EstablecerUiOcupada(false);
        }
    }

    private void MostrarResultadoAccion(GestorFirewallVpn.ResultadoReglaFirewall resultado, string descripcionAccion)
    {
        switch (resultado)
        {
            case GestorFirewallVpn.ResultadoReglaFirewall.Ok:
                // Capitalizes the first letter of the description, so "regla TCP 8080" becomes
                // "Regla TCP 8080 aplicada.". An empty description would fail here, but every
                // caller passes a non-empty text.
                lblResumen.Text = $"{char.ToUpper(descripcionAccion[0])}{descripcionAccion[1..]} aplicada.";
                lblResumen.ForeColor = EstiloVisual.Ok;
                break;
            case GestorFirewallVpn.ResultadoReglaFirewall.YaExistia:
                lblResumen.Text = "La regla ya estaba activa.";
                lblResumen.ForeColor = EstiloVisual.Ok;
                break;
            // The operation counts as applied in this case. The dialog and the warning colour
            // point the user to a possible third-party firewall as the next thing to check.
            case GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible:
                MessageBox.Show(
                    "Operación aplicada en Windows.\n\n" +
                    "Si usa antivirus con firewall propio (Kaspersky, ESET, Avast…), añada excepción ICMP para wireguard.exe, interfaz RH_Hub o subred 10.50.1.0/24; " +
                    "o desactive control de firewall del AV.",
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                lblResumen.Text = "Regla aplicada (revise antivirus si no funciona).";
                lblResumen.ForeColor = EstiloVisual.Aviso;
                break;
            case GestorFirewallVpn.ResultadoReglaFirewall.RequiereAdmin:
                MessageBox.Show(
                    "Se requieren permisos de administrador.\n\nAcepte el UAC o ejecute ZalraRa como administrador.",
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                lblResumen.Text = "Requiere administrador.";
                lblResumen.ForeColor = EstiloVisual.Aviso;
                break;
            // Any other result value, including ones added to the enum later, is treated as a
            // failure.
            default:
                MessageBox.Show(
                    $"No se pudo completar: {descripcionAccion}.\n\n" +
                    "Compruebe que ZalraRaServicio está en ejecución, use «Diagnóstico… → Arreglar…» o acepte el UAC si se solicita.",
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                lblResumen.Text = "No se pudo completar la operación.";
                lblResumen.ForeColor = EstiloVisual.Error;
                break;
        }
    }

    private void EstablecerUiOcupada(bool ocupado)
    {
        // The close button is left out, so the window can still be closed while work runs. The
        // wait cursor and the disabled controls are reset in the callers' finally blocks.
        UseWaitCursor = ocupado;
        btnAgregarIcmp.Enabled = !ocupado;
        btnMySql3306.Enabled = !ocupado;
        btnAgregarPuerto.Enabled = !ocupado;
        btnEliminar.Enabled = !ocupado;
        btnActualizar.Enabled = !ocupado;
        nudPuerto.Enabled = !ocupado;
    }
}
