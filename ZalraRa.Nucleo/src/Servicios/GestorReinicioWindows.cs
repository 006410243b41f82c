namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Reinicio automático tras mantenimiento, con cuenta regresiva de shutdown.exe.
/// </summary>
public static class GestorReinicioWindows
{
    public const int SegundosPorDefecto = 30;

    public static void IniciarReinicioProgramado(string motivo, int segundos = SegundosPorDefecto)
    {
        // Negative delays are clamped to 0, which restarts immediately and shows no comment.
        if (segundos < 0) segundos = 0;
        // Double quotes become single quotes so the message cannot end the /c argument early. A
        // null motivo gives an empty message.
        var texto = (motivo ?? "").Replace('"', '\'');

        // /c = comentario visible en el aviso de reinicio; /t = cuenta regresiva en segundos
        var shutdownArgs = segundos == 0
            ? "/r /t 0"
            : $"/r /t {segundos} /c \"{texto}\"";

        try
        {
            AyudaProcesoSilencioso.Ejecutar(
                "shutdown.exe",
                shutdownArgs,
                TimeSpan.FromSeconds(10));
            RegistroLogZalraRa.Info("Reinicio",
                $"Programado en {segundos}s: {texto}");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Reinicio", "No se pudo programar: " + ex.Message);
        }
    }

    public static void CancelarReinicioProgramado()
    {
        try
        {
            // /a aborts a pending restart. Any exception is ignored.
            AyudaProcesoSilencioso.Ejecutar("shutdown.exe", "/a", TimeSpan.FromSeconds(10));
        }
        catch
        {
            // nada que cancelar
        }
    }
}
