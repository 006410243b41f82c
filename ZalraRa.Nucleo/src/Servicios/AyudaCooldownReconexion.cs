/*
 * Throttles reconnection using a marker file that stores, in round-trip format, the UTC time of
 * the last attempt.
 */
using System.IO;

namespace ZalraRa.Nucleo.Servicios;

public static class AyudaCooldownReconexion
{
    private const string NombreMarcador = "vigilancia-reconnect.marker";
    private static readonly TimeSpan CooldownReconexion = TimeSpan.FromSeconds(45);

    public static bool PuedeReconectar()
    {
        var marcador = RutaMarcador();
        if (!File.Exists(marcador))
            return true;
        try
        {
            var textoUtc = File.ReadAllText(marcador).Trim();
            if (!DateTime.TryParse(textoUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ultimoUtc))
                return true;
            var ahoraUtc = DateTime.UtcNow;
            // For example, a marker at 10:00:00Z gives false at 10:00:30Z, a 30-second gap, and
            // allows reconnecting again from 10:00:45Z.
            return (ahoraUtc - ultimoUtc.ToUniversalTime()) >= CooldownReconexion;
        }
        catch
        {
            // Read errors, like unparseable text above, lift the cooldown instead of blocking
            // reconnection.
            return true;
        }
    }

    public static void MarcarIntento()
    {
        try
        {
            var carpeta = Path.GetDirectoryName(RutaMarcador())!;
            Directory.CreateDirectory(carpeta);
            // If writing fails, the error is swallowed and the next check finds no cooldown.
            File.WriteAllText(RutaMarcador(), DateTime.UtcNow.ToString("O"));
        }
        catch { }
    }

    private static string RutaMarcador()
        => Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreMarcador);
}
