/*
 * A WinForms dialog fills host, user and password boxes from a GestorRedes and its stored
 * credential, then hands the three values back to that GestorRedes when Guardar is pressed. The
 * parameterless constructor only builds the controls and leaves the form with no GestorRedes.
 */
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

/// <summary>
/// Fallback opcional: alta de peers por SSH cuando el coordinador no puede ejecutar sudo.
/// </summary>
public partial class DialogoConfiguracionSshVps : Form
{
    private GestorRedes? _gestor;

    public DialogoConfiguracionSshVps()
    {
        InitializeComponent();
    }

    public DialogoConfiguracionSshVps(GestorRedes gestor) : this()
    {
        _gestor = gestor;
        Text = "ZalraRa — SSH VPS (fallback)";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();

        txtHost.Text = gestor.Configuracion.SshVpsHost;
        // A blank configured user shows as "root".
        txtUsuario.Text = string.IsNullOrWhiteSpace(gestor.Configuracion.SshVpsUsuario) ? "root" : gestor.Configuracion.SshVpsUsuario;
        var clave = AlmacenCredencialesSshVps.IntentarCargarClave();
        // A missing or empty stored password leaves the box empty.
        if (!string.IsNullOrEmpty(clave))
        {
            txtClave.Text = clave;
        }

        EstiloVisual.AplicarBotonPrimario(btnOk);
        EstiloVisual.AplicarBotonSecundario(btnCancel);
    }

    private void btnOk_Click(object? sender, EventArgs e) => Guardar();

    private void Guardar()
    {
        // With no GestorRedes there is nowhere to save.
        if (_gestor is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(txtHost.Text) || string.IsNullOrWhiteSpace(txtUsuario.Text))
        {
            MessageBox.Show(
                "Host y usuario son obligatorios.",
                "ZalraRa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            // btnOk carries DialogResult.OK, so resetting to None keeps the dialog open after the
            // warning.
            DialogResult = DialogResult.None;
            return;
        }

        _gestor.GuardarSshVps(txtHost.Text, txtUsuario.Text, txtClave.Text);
        // Only the trimmed host is logged, never the user or password.
        RegistroLogZalraRa.Info("SSH", $"Credencial VPS guardada host={txtHost.Text.Trim()}");
    }
}
