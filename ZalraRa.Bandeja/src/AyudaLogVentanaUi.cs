/*
 * Builds a "Ver log…" button that opens a window's own log in Notepad, and either places it by
 * hand in a footer panel or appends it to a flow layout row.
 */
using System.Drawing;
using System.Windows.Forms;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

internal static class AyudaLogVentanaUi
{
    /// <summary>Botón secundario que abre la bitácora de la misma ventana (no confundir con log de aplicación).</summary>
    public static Button CrearBotonVerLog(VentanaLogUi ventana)
    {
        var btn = new Button
        {
            Text = "Ver log…",
            AutoSize = true,
            MinimumSize = new Size(88, 28),
            TabIndex = 99,
        };
        // The lambda captures ventana, so every click opens the log of the window the button was
        // created for.
        btn.Click += (_, _) => RegistroLogVentana.AbrirEnBlocNotas(ventana);
        return btn;
    }

    public static void AgregarBotonVerLogEnPie(
        Panel panelPie,
        Button btnAnclaDerecha,
        VentanaLogUi ventana)
    {
        var btn = CrearBotonVerLog(ventana);
        EstiloVisual.AplicarBotonSecundario(btn);
        btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Placed 8 px to the left of the anchor button; with the anchor's Left at 400 and a
        // preferred width of 90, X is 302.
        btn.Location = new Point(
            btnAnclaDerecha.Left - btn.PreferredSize.Width - 8,
            btnAnclaDerecha.Top);
        panelPie.Controls.Add(btn);
    }

    public static void AgregarBotonVerLogEnFilaBotones(
        FlowLayoutPanel fila,
        VentanaLogUi ventana)
    {
        var btn = CrearBotonVerLog(ventana);
        EstiloVisual.AplicarBotonSecundario(btn);
        // The flow panel handles positioning, so no location is set here.
        fila.Controls.Add(btn);
    }
}
