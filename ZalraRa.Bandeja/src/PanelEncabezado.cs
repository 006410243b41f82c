/*
 * Header bar docked to the top at a fixed height, showing a brand icon, a title and a subtitle;
 * EstiloVisual styling is applied over the designer layout, and resizing widens both labels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZalraRa.Bandeja;

public partial class PanelEncabezado : UserControl
{
    public PanelEncabezado()
    {
        InitializeComponent();
        Dock = DockStyle.Top;
        Height = EstiloVisual.AlturaEncabezado;
        // Equal minimum and maximum heights stop docking from stretching the bar.
        MinimumSize = new Size(0, EstiloVisual.AlturaEncabezado);
        MaximumSize = new Size(0, EstiloVisual.AlturaEncabezado);
        BackColor = EstiloVisual.Primario;
        lblTitulo.ForeColor = EstiloVisual.TextoClaro;
        lblTitulo.Font = EstiloVisual.FuenteTitulo;
        lblSubtitulo.Font = EstiloVisual.FuenteSubtitulo;
        lblTitulo.Text = "ZalraRa";
        try
        {
            // If the icon cannot be loaded, the header shows without an image.
            using var ico = AyudaIconoBandeja.ObtenerIconoMarca();
            picIcono.Image = ico.ToBitmap();
        }
        catch
        {
        }
    }

    private void PanelEncabezado_Resize(object? sender, EventArgs e)
    {
        AjustarAnchoEtiquetas();
    }

    public void Configurar(string titulo, string subtitulo)
    {
        lblTitulo.Text = titulo;
        lblSubtitulo.Text = subtitulo;
    }

    public void ActualizarSubtitulo(string subtitulo)
    {
        lblSubtitulo.Text = subtitulo;
    }

    private void AjustarAnchoEtiquetas()
    {
        // Labels start at x=60 and keep a 16-pixel right margin, so an 800-wide panel gives 724,
        // never under 200.
        int ancho = Math.Max(200, ClientSize.Width - 76);
        lblTitulo.Width = ancho;
        lblSubtitulo.Width = ancho;
    }
}
