/*
 * Lets the user edit the database services of one station, held as FilaServicio rows in a
 * BindingList that is bound to the grid. The rows are loaded from GestorRedes once the form is
 * shown and edited through the grid and the template buttons. One row at a time can be tried with
 * ServicioPruebasBasesDatos, and all rows are validated and sent back when the dialog closes with
 * OK. Each row keeps three pieces of password state: the typed Clave, the ClaveEnMemoria received
 * on load and the TeniaClave flag. The grid handlers use these to mask the password, label it as
 * stored or drop it. Every request disables the buttons and restores them in a finally block.
 */
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;
using System.ComponentModel;

namespace ZalraRa.Bandeja;

/// <summary>
/// Servicios administrados por el coordinador (hasta 8 por estación).
/// </summary>
public partial class DialogoServiciosEstacion : Form
{
    /// <summary>
    /// Row bound to the grid, whose five columns read and write Etiqueta, TipoTexto, Puerto,
    /// Usuario and Clave through their DataPropertyName. Clave holds only what was typed in this
    /// dialog. ClaveEnMemoria and TeniaClave come from the load and are never displayed as text.
    /// </summary>
    private sealed class FilaServicio
    {
        /// <summary>
        /// Empty for rows added in the dialog; a loaded row keeps the Id it received, and saving
        /// passes it back unchanged.
        /// </summary>
        public string Id { get; set; } = "";
        public string Etiqueta { get; set; } = "";
        /// <summary>
        /// The defaults match the MySQL type and port, though every row the dialog creates sets
        /// both explicitly.
        /// </summary>
        public string TipoTexto { get; set; } = "mysql";
        public int Puerto { get; set; } = 3306;
        public string Usuario { get; set; } = "";
        public string Clave { get; set; } = "";
        /// <summary>
        /// True when the loaded service reported a password; cleared once the user starts editing
        /// an empty password cell.
        /// </summary>
        public bool TeniaClave { get; set; }
        /// <summary>Clave conocida en memoria aunque el texto del grid sea placeholder.</summary>
        public string ClaveEnMemoria { get; set; } = "";
    }

    /// <summary>
    /// Shown in the password cell when nothing was typed but a password is known or reported; it is
    /// display only and never written to Clave.
    /// </summary>
    private const string PlaceholderClaveGuardada = "(guardada)";
    /// <summary>
    /// Fixed-width mask for a typed password, so the cell does not reveal how long the password is.
    /// </summary>
    private const string MascaraClaveVisible = "••••••";

    /// <summary>
    /// Null only when the parameterless constructor is used alone; the Shown and FormClosing
    /// handlers then skip loading and saving.
    /// </summary>
    private ZalraRa.Nucleo.Servicios.GestorRedes? _gestor;
    private readonly BindingList<FilaServicio> _filas = new();
    private string _estacionId = "";
    private string _nombreEstacion = "";
    private string _ipEstacion = "";
    /// <summary>
    /// Set after a successful save so that the second Close issued from FormClosing passes through
    /// instead of saving again.
    /// </summary>
    private bool _guardadoConfirmado;

    /// <summary>
    /// Used alone, this leaves no gestor and adds no columns, so the grid stays empty and the
    /// dialog closes without saving.
    /// </summary>
    public DialogoServiciosEstacion()
    {
        InitializeComponent();
    }

    public DialogoServiciosEstacion(
        ZalraRa.Nucleo.Servicios.GestorRedes gestor,
        string estacionId,
        string nombreEstacion,
        string ipEstacion) : this()
    {
        _gestor = gestor;
        _estacionId = estacionId;
        _nombreEstacion = nombreEstacion;
        // The stored value is the host used for connection tests and shown in their messages.
        _ipEstacion = UtilidadesDireccionVpn.SoloHost(ipEstacion);
        Text = $"ZalraRa — Servicios: {nombreEstacion}";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();

        EstiloVisual.AplicarFormulario(this);
        EstiloVisual.AplicarEstiloGrid(dgvServicios, false);
        EstiloVisual.AplicarBotonPrimario(btnGuardar);
        EstiloVisual.AplicarBotonSecundario(btnAgregar);
        EstiloVisual.AplicarBotonSecundario(btnPlantillaMySql);
        EstiloVisual.AplicarBotonSecundario(btnPlantillaPg);
        EstiloVisual.AplicarBotonSecundario(btnPlantillaSql);
        EstiloVisual.AplicarBotonSecundario(btnEliminar);
        EstiloVisual.AplicarBotonSecundario(btnProbar);
        EstiloVisual.AplicarBotonSecundario(btnCancelar);

        // The designer turns AutoGenerateColumns off, so these explicit columns are the only ones
        // the bound rows appear in.
        ConfigurarColumnasGrid();
        dgvServicios.DataSource = _filas;
    }

    private void ConfigurarColumnasGrid()
    {
        dgvServicios.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Etiqueta",
            DataPropertyName = "Etiqueta",
            FillWeight = 20,
        });

        var colTipo = new DataGridViewComboBoxColumn
        {
            HeaderText = "Tipo",
            DataPropertyName = "TipoTexto",
            FillWeight = 15,
        };
        // A bound value that is not in this list makes the grid raise its DataError event when the
        // cell is shown.
        colTipo.Items.AddRange(PlantillasServicioEstacion.TiposValidos);
        dgvServicios.Columns.Add(colTipo);

        dgvServicios.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Puerto",
            DataPropertyName = "Puerto",
            FillWeight = 10,
        });

        dgvServicios.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Usuario",
            DataPropertyName = "Usuario",
            FillWeight = 15,
        });

        var colClave = new DataGridViewTextBoxColumn
        {
            HeaderText = "Contraseña",
            DataPropertyName = "Clave",
            FillWeight = 20,
        };
        colClave.DefaultCellStyle.NullValue = "";
        dgvServicios.Columns.Add(colClave);
    }

    /// <summary>
    /// Runs after the form is on screen, so the wait cursor and disabled buttons are visible while
    /// the request runs.
    /// </summary>
    private async void DialogoServiciosEstacion_Shown(object? sender, EventArgs e)
    {
        if (_gestor == null)
            return;
        await CargarAsync();
    }

    /// <summary>
    /// Only closes that carry OK, with a gestor and no confirmed save, are intercepted; Cancel and
    /// Escape pass straight through.
    /// </summary>
    private async void DialogoServiciosEstacion_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_gestor == null || DialogResult != DialogResult.OK || _guardadoConfirmado)
            return;

        // The close is cancelled before the await, because the handler returns to the form at its
        // first await and the flag is read then. If the save fails, the dialog stays open with the
        // rows as edited.
        e.Cancel = true;
        if (await IntentarGuardarAsync())
        {
            _guardadoConfirmado = true;
            e.Cancel = false;
            // Cancelling the close of a modal form resets DialogResult to None, so OK is set again
            // for the caller and for the check above.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private void btnAgregar_Click(object? sender, EventArgs e) => AgregarFila();

    private void btnPlantillaMySql_Click(object? sender, EventArgs e) =>
        AgregarPlantilla(PlantillasServicioEstacion.MySql);

    private void btnPlantillaPg_Click(object? sender, EventArgs e) =>
        AgregarPlantilla(PlantillasServicioEstacion.Postgres);

    private void btnPlantillaSql_Click(object? sender, EventArgs e) =>
        AgregarPlantilla(PlantillasServicioEstacion.SqlServer);

    private void btnEliminar_Click(object? sender, EventArgs e) => EliminarFilaSeleccionada();

    private async void btnProbar_Click(object? sender, EventArgs e) => await ProbarConexionSeleccionadaAsync();

    private static void MostrarSinConexionCoordinador() =>
        MessageBox.Show(
            "No hay conexión con el coordinador.\n\nEn Equipos, cierre sesión e inicie sesión de nuevo.",
            "ZalraRa",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);

    /// <summary>
    /// Cancelar is not in this list, so the dialog can still be closed while a request runs.
    /// </summary>
    private void EstablecerBotonesHabilitados(bool habilitado)
    {
        btnAgregar.Enabled = habilitado;
        btnPlantillaMySql.Enabled = habilitado;
        btnPlantillaPg.Enabled = habilitado;
        btnPlantillaSql.Enabled = habilitado;
        btnEliminar.Enabled = habilitado;
        btnProbar.Enabled = habilitado;
        btnGuardar.Enabled = habilitado;
    }

    /// <summary>
    /// Replaces all rows with the station's services from the coordinator. If the request fails,
    /// the existing rows stay as they were. An Unauthorized response gets its own message, and any
    /// other error shows its text.
    /// </summary>
    private async Task CargarAsync()
    {
        EstablecerBotonesHabilitados(false);
        Cursor = Cursors.WaitCursor;
        try
        {
            var lista = await _gestor!.ListarServiciosEstacionAsync(_estacionId, true);
            _filas.Clear();
            foreach (var s in lista)
            {
                // The received password goes only to ClaveEnMemoria and Clave stays empty, so the
                // cell shows the placeholder rather than the mask.
                _filas.Add(new FilaServicio
                {
                    Id = s.Id,
                    Etiqueta = s.Etiqueta,
                    TipoTexto = s.Tipo,
                    Puerto = s.Puerto,
                    Usuario = s.Usuario,
                    ClaveEnMemoria = s.Clave,
                    TeniaClave = s.TieneClave,
                });
            }
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            MostrarSinConexionCoordinador();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudieron cargar servicios.\n\n{ex.Message}", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            Cursor = Cursors.Default;
            EstablecerBotonesHabilitados(true);
        }
    }

    private void AgregarFila()
    {
        // EndEdit commits the cell being edited to its row before the list changes.
        dgvServicios.EndEdit();
        // Uses the MySQL template's type and port with the generic label "Servicio".
        _filas.Add(new FilaServicio
        {
            Etiqueta = "Servicio",
            TipoTexto = PlantillasServicioEstacion.MySql.Tipo,
            Puerto = PlantillasServicioEstacion.MySql.Puerto,
        });
    }

    /// <summary>
    /// The three template buttons pass their tuple here; the new row has no Id, user or password
    /// until they are filled in.
    /// </summary>
    private void AgregarPlantilla((string Etiqueta, string Tipo, int Puerto) plantilla)
    {
        dgvServicios.EndEdit();
        _filas.Add(new FilaServicio
        {
            Etiqueta = plantilla.Etiqueta,
            TipoTexto = plantilla.Tipo,
            Puerto = plantilla.Puerto,
        });
    }

    /// <summary>
    /// Uses the grid's current row rather than the whole selection, so each click removes one row.
    /// </summary>
    private void EliminarFilaSeleccionada()
    {
        if (dgvServicios.CurrentRow?.DataBoundItem is not FilaServicio fila)
        {
            MessageBox.Show("Seleccione una fila para eliminar.", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        dgvServicios.EndEdit();
        _filas.Remove(fila);
    }

    /// <summary>
    /// Checks the current row for type, port and user as saving does, and also requires a password.
    /// It then connects directly to the station's host and the row's port. The result only produces
    /// a message and changes no row.
    /// </summary>
    private async Task ProbarConexionSeleccionadaAsync()
    {
        // Comes first so that a value still being typed is the one tested.
        dgvServicios.EndEdit();
        if (dgvServicios.CurrentRow?.DataBoundItem is not FilaServicio fila)
        {
            MessageBox.Show("Seleccione una fila para probar.", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(_ipEstacion))
        {
            MessageBox.Show("La estación no tiene IP VPN asignada.", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!PlantillasServicioEstacion.EsTipoValido(fila.TipoTexto))
        {
            MessageBox.Show("Tipo de servicio inválido.", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (fila.Puerto < 1 || fila.Puerto > 65535)
        {
            MessageBox.Show("Puerto inválido (1-65535).", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(fila.Usuario))
        {
            MessageBox.Show("Indique usuario para probar la conexión.", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A password typed in the grid takes precedence over the one received on load.
        var clave = ObtenerClaveEfectiva(fila);
        if (string.IsNullOrWhiteSpace(clave))
        {
            MessageBox.Show("Indique contraseña para probar la conexión.", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A temporary ServicioEstacionHub is built only to reuse its conversion of the type text
        // to the enum.
        var tipo = new ServicioEstacionHub { Tipo = fila.TipoTexto }.ObtenerTipoEnum();

        EstablecerBotonesHabilitados(false);
        Cursor = Cursors.WaitCursor;
        try
        {
            var (exito, error) = await ServicioPruebasBasesDatos.ProbarServicioAsync(
                tipo,
                _ipEstacion,
                fila.Puerto,
                fila.Usuario.Trim(),
                clave);

            if (exito)
            {
                MessageBox.Show(
                    $"Conexión OK a {_ipEstacion}:{fila.Puerto} ({fila.Etiqueta}).",
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(
                    $"No se pudo conectar a {_ipEstacion}:{fila.Puerto}.\n\n{error}",
                    "ZalraRa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            Cursor = Cursors.Default;
            EstablecerBotonesHabilitados(true);
        }
    }

    /// <summary>
    /// Validates every row and sends them all in one request. It returns false, leaving the dialog
    /// open, on the first rule that fails or on any request error.
    /// </summary>
    private async Task<bool> IntentarGuardarAsync()
    {
        dgvServicios.EndEdit();

        // The grid lets any number of rows be added, so the limit is applied here; for example, a
        // ninth row added with Agregar is rejected only on save.
        if (_filas.Count > 8)
        {
            MessageBox.Show("Máximo 8 servicios por estación.", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var entradas = new List<ServicioEstacionInput>();
        // Stops at the first invalid row and names it by its label; nothing is sent unless every
        // row passes.
        for (var i = 0; i < _filas.Count; i++)
        {
            var fila = _filas[i];
            if (string.IsNullOrWhiteSpace(fila.Etiqueta))
            {
                MessageBox.Show("Cada servicio necesita etiqueta.", "ZalraRa",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!PlantillasServicioEstacion.EsTipoValido(fila.TipoTexto))
            {
                MessageBox.Show($"Tipo inválido en «{fila.Etiqueta}».", "ZalraRa",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (fila.Puerto < 1 || fila.Puerto > 65535)
            {
                MessageBox.Show($"Puerto inválido en «{fila.Etiqueta}» (1-65535).", "ZalraRa",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(fila.Usuario))
            {
                MessageBox.Show($"Indique usuario en «{fila.Etiqueta}».", "ZalraRa",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Orden is the grid position, so the saved order follows the rows as listed. Clave is
            // sent untrimmed and only as typed in this dialog, so a password known only from the
            // load goes out as an empty Clave.
            entradas.Add(new ServicioEstacionInput
            {
                Id = fila.Id,
                Etiqueta = fila.Etiqueta.Trim(),
                Tipo = fila.TipoTexto.Trim().ToLowerInvariant(),
                Puerto = fila.Puerto,
                Usuario = fila.Usuario.Trim(),
                Clave = fila.Clave,
                Orden = i,
            });
        }

        EstablecerBotonesHabilitados(false);
        Cursor = Cursors.WaitCursor;
        try
        {
            await _gestor!.GuardarServiciosEstacionAsync(_estacionId, entradas);
            RegistroLogZalraRa.Info("Hub", $"Servicios guardados estacion={_nombreEstacion} count={entradas.Count}");
            return true;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            MostrarSinConexionCoordinador();
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al guardar: {ex.Message}", "ZalraRa",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            Cursor = Cursors.Default;
            EstablecerBotonesHabilitados(true);
        }
    }

    /// <summary>
    /// Changes only what the password cell displays; the bound Clave keeps the real text. For
    /// example, a loaded row with TeniaClave true shows "(guardada)", and after typing "abc" it
    /// shows the six-dot mask.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;

        var columna = dgvServicios.Columns[e.ColumnIndex].DataPropertyName;
        if (columna != nameof(FilaServicio.Clave))
            return;

        if (dgvServicios.Rows[e.RowIndex].DataBoundItem is not FilaServicio fila)
            return;

        if (!string.IsNullOrEmpty(fila.Clave))
        {
            e.Value = MascaraClaveVisible;
            // Marks the value as final, so the grid does not format it any further.
            e.FormattingApplied = true;
            return;
        }

        if (fila.TeniaClave || !string.IsNullOrEmpty(fila.ClaveEnMemoria))
        {
            e.Value = PlaceholderClaveGuardada;
            e.FormattingApplied = true;
        }
    }

    /// <summary>
    /// When editing starts on a password cell with nothing typed, the remembered password and the
    /// flag are dropped and the editor starts empty. If the cell is left empty, it then shows blank
    /// and a test asks for a password. A typed Clave is kept and edited normally.
    /// </summary>
    private void Grid_CellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;

        var columna = dgvServicios.Columns[e.ColumnIndex].DataPropertyName;
        if (columna != nameof(FilaServicio.Clave))
            return;

        if (dgvServicios.Rows[e.RowIndex].DataBoundItem is not FilaServicio fila)
            return;

        if (string.IsNullOrEmpty(fila.Clave))
        {
            if (fila.TeniaClave || !string.IsNullOrEmpty(fila.ClaveEnMemoria))
            {
                fila.ClaveEnMemoria = "";
                fila.TeniaClave = false;
            }
        }
    }

    /// <summary>
    /// Text made only of whitespace counts as nothing typed here, although saving still sends it
    /// exactly as typed.
    /// </summary>
    private static string ObtenerClaveEfectiva(FilaServicio fila)
    {
        if (!string.IsNullOrWhiteSpace(fila.Clave))
            return fila.Clave;
        return fila.ClaveEnMemoria;
    }

    private void Grid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // Hides the characters only while the password cell is being edited; the grid reuses the
        // same text box for the other columns, so they turn masking off. The formatted display
        // is handled by Grid_CellFormatting.
        if (e.Control is TextBox tb)
            tb.UseSystemPasswordChar = dgvServicios.CurrentCell?.OwningColumn?.DataPropertyName == nameof(FilaServicio.Clave);
    }
}
