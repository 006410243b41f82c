/*
 * Collects a station name, an optional alias and an optional VPN IP, asks the injected
 * GestorInventarioHub to create the hub station, then swaps the entry panel for a result panel
 * with the activation key, the [Interface] and [Peer] blocks and a VPS command. The result panel
 * starts hidden and is shown only after a successful creation. The returned answer is kept in
 * _resultado, which every copy and save handler reads and AltaResultado exposes.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

/// <summary>Alta de estación hub: salida .conf + Interface + bloque [Peer] para WG global.</summary>
public partial class DialogoAltaEstacionHub : Form
{
    /// <summary>
    /// Null when the parameterless constructor is used, in which case CrearEstacionAsync returns at
    /// once and nothing is created.
    /// </summary>
    private GestorInventarioHub? _inventario;
    /// <summary>
    /// Stays null until a creation call returns, so the copy and save handlers report that there is
    /// nothing to copy or save.
    /// </summary>
    private RespuestaAltaEstacionHub? _resultado;

    public RespuestaAltaEstacionHub? AltaResultado => _resultado;

    public DialogoAltaEstacionHub()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the designer controls exist before the alias box is filled and the
    /// buttons are styled.
    /// </summary>
    public DialogoAltaEstacionHub(GestorInventarioHub inventario, string aliasSugerido = "") : this()
    {
        _inventario = inventario;
        txtAlias.Text = aliasSugerido?.Trim() ?? "";
        Text = "ZalraRa — Nueva estación hub";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();
        EstiloVisual.AplicarBotonPrimario(btnCrear);
        EstiloVisual.AplicarBotonSecundario(btnCancelEntrada);
        EstiloVisual.AplicarBotonPrimario(btnCerrarResultado);
        EstiloVisual.AplicarBotonPrimario(btnGuardarConf);

        pnlResultado.Visible = false;
    }

    private async void btnCrear_Click(object sender, EventArgs e)
    {
        // The creation call and the screen updates after it run inside CrearEstacionAsync's own
        // try/catch, which reports failures in lblEstado.
        await CrearEstacionAsync();
    }

    private void btnCopiarClaveActivacion_Click(object sender, EventArgs e) => CopiarTexto(_resultado?.ClaveActivacion);

    private void btnCopiarConf_Click(object sender, EventArgs e) => CopiarTexto(_resultado?.ConfCliente);

    private void btnCopiarInterface_Click(object sender, EventArgs e) => CopiarTexto(_resultado?.BloqueInterface);

    private void btnCopiarPeer_Click(object sender, EventArgs e) => CopiarTexto(_resultado?.BloquePeer);

    private void btnCopiarComandoVps_Click(object sender, EventArgs e) => CopiarTexto(_resultado?.ComandoVps);

    private void btnGuardarConf_Click(object sender, EventArgs e) => GuardarConfResultado();

    private static void CopiarTexto(string? texto)
    {
        // Null, empty or whitespace-only text shows a notice and leaves the clipboard untouched.
        if (string.IsNullOrWhiteSpace(texto))
        {
            MessageBox.Show("No hay texto para copiar.", "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Clipboard.SetText(texto);
        MessageBox.Show("Copiado al portapapeles.", "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void GuardarConfResultado()
    {
        if (_resultado == null || string.IsNullOrWhiteSpace(_resultado.ConfCliente))
        {
            MessageBox.Show("No hay configuración para guardar.", "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every character that is invalid in a file name becomes '_', so a station named "Caja/1"
        // is offered as "Caja_1.conf".
        var baseName = _resultado.Estacion.Nombre.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(c, '_');

        // A name left empty after trimming falls back to "estacion-hub.conf".
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "estacion-hub";

        using var saveFile = new SaveFileDialog
        {
            Filter = "WireGuard (*.conf)|*.conf|Todos (*.*)|*.*",
            FileName = baseName + ".conf",
            Title = "Guardar configuración WireGuard"
        };

        if (saveFile.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            File.WriteAllText(saveFile.FileName, _resultado.ConfCliente);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("No se pudo guardar:\n" + ex.Message, "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        MessageBox.Show($"Guardado:\n{saveFile.FileName}", "ZalraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task CrearEstacionAsync()
    {
        if (_inventario == null)
            return;

        // The name is checked before the alias; either failure shows a red message and makes no
        // call to the inventory.
        var nombre = txtNombre.Text.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            lblEstado.Text = "Escribe el nombre de la estación.";
            lblEstado.ForeColor = Color.FromArgb(180, 50, 40);
            return;
        }

        var alias = txtAlias.Text.Trim();
        if (!UtilidadesNombrePeer.EsAliasValido(alias))
        {
            lblEstado.Text = "Alias inválido: evita paréntesis y barras (máx. 40 caracteres).";
            lblEstado.ForeColor = Color.FromArgb(180, 50, 40);
            return;
        }

        // Disabled while the await is pending so a second click cannot start another creation; the
        // finally block re-enables it.
        btnCrear.Enabled = false;
        lblEstado.Text = "Creando estación en el coordinador…";
        lblEstado.ForeColor = Color.FromArgb(80, 90, 110);

        try
        {
            _resultado = await _inventario.CrearEstacionAsync(nombre, txtIp.Text.Trim(), alias);

            txtClaveActivacion.Text = _resultado.ClaveActivacion;
            txtInterface.Text = _resultado.BloqueInterface;
            txtPeer.Text = _resultado.BloquePeer;
            txtComando.Text = _resultado.ComandoVps;
            // The copy-command button is shown only when the answer carries a command.
            btnCopiarComandoVps.Visible = !string.IsNullOrWhiteSpace(_resultado.ComandoVps);

            // The status text and its colour depend on RegistradoVps: green when the peer was
            // registered, amber with ErrorVps otherwise.
            var estadoVps = _resultado.RegistradoVps
                ? "Peer registrado en VPS."
                : "VPS: " + _resultado.ErrorVps;

            RegistroLogZalraRa.Info("Hub", $"Alta estación {nombre} ip={_resultado.Estacion.IpVpn} vps={_resultado.RegistradoVps}");

            lblEstado.Text = $"{estadoVps} Lleve .conf + clave activación por canales separados al PC nuevo.";
            lblEstado.ForeColor = _resultado.RegistradoVps
                ? Color.FromArgb(30, 140, 60)
                : Color.FromArgb(200, 120, 20);

            pnlEntrada.Visible = false;
            pnlResultado.Visible = true;
            // The client area grows from 540x360 to 540x540 to fit the taller result layout.
            ClientSize = new Size(540, 540);
        }
        catch (Exception ex)
        {
            lblEstado.Text = ex.Message;
            lblEstado.ForeColor = Color.FromArgb(180, 50, 40);
            RegistroLogZalraRa.Excepcion("Hub", ex, "Alta estación");
        }
        finally
        {
            btnCrear.Enabled = true;
        }
    }
}
