/*
 * Lets the user edit one station's alias: the two-argument constructor fills in the name and
 * current alias, and the caller reads the trimmed result from AliasResultado after closing.
 */
namespace ZalraRa.Bandeja;

/// <summary>
/// Editor fino para el alias asignado a una estación observada.
/// </summary>
public partial class DialogoEditarAliasEstacion : Form {
    public DialogoEditarAliasEstacion() {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the controls exist before being filled.
    /// </summary>
    public DialogoEditarAliasEstacion(string nombreEstacion, string aliasActual) : this() {
        Text = "ZalraRa — Alias estación";
        Icon = AyudaIconoBandeja.ObtenerIconoMarca();
        lblNombreEquipo.Text = nombreEstacion;
        txtAlias.Text = aliasActual;
        EstiloVisual.AplicarBotonPrimario(btnOk);
        EstiloVisual.AplicarBotonSecundario(btnCancel);
    }

    /// <summary>
    /// Strips outer spaces, so " Sala 2 " yields "Sala 2".
    /// </summary>
    public string AliasResultado => txtAlias.Text.Trim();
}
