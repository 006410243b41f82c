namespace ZalraRa.Nucleo.Servicios;

/// <summary>Un log del programa tal como lo muestra el menú «Logs ▾» de la bandeja.</summary>
public sealed class EntradaLogZalraRa
{
    public string Titulo { get; init; } = "";

    public string Ruta { get; init; } = "";
}

/// <summary>
/// Logs que escribe ZalraRa (RegistroLogZalraRa y RegistroLogVentana). La bandeja solo abre rutas
/// de este catálogo.
/// </summary>
public static class CatalogoLogsZalraRa
{
    /// <summary>
    /// Folder holding every log: the general logs sit in it and the per-window logs in its "logs"
    /// subfolder.
    /// </summary>
    public static string Carpeta() => AlmacenConfiguracion.CarpetaDatos();

    /// <summary>Logs conocidos, existan o no todavía; la bandeja deshabilita los que no tienen archivo.</summary>
    public static IEnumerable<EntradaLogZalraRa> Listar()
    {
        return new List<EntradaLogZalraRa>
        {
            new() { Titulo = "Log general", Ruta = RegistroLogZalraRa.RutaArchivoLog() },
            new() { Titulo = "Log general (anterior)", Ruta = RegistroLogZalraRa.RutaArchivoLogAnterior() },
            new() { Titulo = "Log forense (JSONL)", Ruta = RegistroLogZalraRa.RutaArchivoLogForense() },
            new() { Titulo = "Log de respaldo", Ruta = RegistroLogZalraRa.RutaArchivoLogFallback() },
            new() { Titulo = "Ventana Firewall local", Ruta = RegistroLogVentana.RutaArchivo(VentanaLogUi.FirewallLocal) },
            new() { Titulo = "Ventana Diagnóstico", Ruta = RegistroLogVentana.RutaArchivo(VentanaLogUi.Diagnostico) },
            new() { Titulo = "Ventana Pruebas rápidas", Ruta = RegistroLogVentana.RutaArchivo(VentanaLogUi.PruebasRapidas) },
        };
    }

    /// <summary>True solo si la ruta completa coincide con un log del catálogo.</summary>
    public static bool EsRutaPermitida(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
            return false;

        string completa;
        try
        {
            completa = Path.GetFullPath(ruta);
        }
        catch (Exception)
        {
            // Invalid characters or an unsupported format are simply not a catalogued log.
            return false;
        }

        return Listar().Any(e =>
            string.Equals(Path.GetFullPath(e.Ruta), completa, StringComparison.OrdinalIgnoreCase));
    }
}
