/*
 * Writes coloured status messages to an optional status-bar label and shows yes/no confirmation
 * boxes with the ZalraRa caption.
 */
using System.Windows.Forms;

namespace ZalraRa.Bandeja;

/// <summary>Mensajes de estado y diálogos con estilo ZalraRa compartido.</summary>
public static class AyudaNotificacionUi
{
    public static void MostrarInfo(ToolStripStatusLabel? etiqueta, string mensaje) =>
        Mostrar(etiqueta, mensaje, TipoMensajeEstado.Info);

    public static void MostrarOk(ToolStripStatusLabel? etiqueta, string mensaje) =>
        Mostrar(etiqueta, mensaje, TipoMensajeEstado.Ok);

    public static void MostrarAviso(ToolStripStatusLabel? etiqueta, string mensaje) =>
        Mostrar(etiqueta, mensaje, TipoMensajeEstado.Aviso);

    public static void MostrarError(ToolStripStatusLabel? etiqueta, string mensaje) =>
        Mostrar(etiqueta, mensaje, TipoMensajeEstado.Error);

    public static void Mostrar(ToolStripStatusLabel? etiqueta, string mensaje, TipoMensajeEstado tipo)
    {
        // A null label does nothing, so forms without a status bar can call these helpers safely.
        if (etiqueta == null)
            return;
        etiqueta.Text = mensaje;
        // The colour comes from EstiloVisual for the message type, so all windows share the same
        // colours.
        etiqueta.ForeColor = EstiloVisual.ColorEstado(tipo);
    }

    /// <summary>
    /// The box is modal to <paramref name="padre"/>.
    /// </summary>
    public static bool Confirmar(
        IWin32Window padre,
        string mensaje,
        MessageBoxIcon icono = MessageBoxIcon.Question) =>
        MessageBox.Show(
            padre,
            mensaje,
            "ZalraRa",
            MessageBoxButtons.YesNo,
            icono) == DialogResult.Yes;

    /// <summary>
    /// Returns true only when the user answers Yes; the box shows a warning icon instead of a
    /// question mark.
    /// </summary>
    public static bool ConfirmarAdvertencia(IWin32Window padre, string mensaje) =>
        Confirmar(padre, mensaje, MessageBoxIcon.Warning);
}
