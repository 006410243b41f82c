using System.IO;


namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Evita actualizar o sustituir un ZalraRa.exe copiado por fuera del instalador.
/// </summary>
public static class GestorEjecucionLocal
{
    private const string ArgumentoSinActualizaciones = "--sin-actualizaciones";

    /// <summary>
    /// Las copias que residen fuera de Program Files\ZalraRa solo pueden usarse como ejecutable local.
    /// </summary>
    public static bool EsEjecutableFueraDeInstalador()
    {
        string? basePath = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(basePath))
        {
            // A base directory that cannot be resolved counts as the installed copy.
            return false;
        }

        // BaseDirectory ends with a separator, so the trailing backslash in the patterns also
        // matches the ZalraRa folder itself.
        string fullPath = Path.GetFullPath(basePath);
        // The match is a substring on any drive and at any depth. X:\a\Program Files\ZalraRa\ also
        // counts as the installer folder.
        bool estaEnInstalador = fullPath.Contains(
            "\\Program Files\\ZalraRa\\",
            StringComparison.OrdinalIgnoreCase)
            || fullPath.Contains(
                "\\Program Files (x86)\\ZalraRa\\",
                StringComparison.OrdinalIgnoreCase);

        return !estaEnInstalador;
    }

    /// <summary>
    /// Omite comprobación MSI y descargas cuando se pidió explícitamente o el .exe no es el del instalador.
    /// </summary>
    public static bool OmitirActualizacionesSilenciosas(string[] args)
    {
        // The flag is checked first and case-insensitively. If it is present, the path is never
        // inspected.
        if (args.Any(a => a.Equals(ArgumentoSinActualizaciones, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return EsEjecutableFueraDeInstalador();
    }

    public static string FlagSinActualizaciones => ArgumentoSinActualizaciones;
}
