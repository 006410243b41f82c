/*
 * Keeps the client configuration as indented JSON in a ZalraRa folder under the machine-wide
 * application data folder, so the GUI and the persistent service read the same file. Every
 * construction first runs PrepararAlmacenamiento, and only then fixes the file path. That step
 * does permission repair, a one-time migration from the per-user roaming folder, and a backup
 * restore. Cargar never throws and falls back to a default configuration. Guardar writes a sibling
 * .tmp file and swaps it into place, turning access and I/O failures into
 * ExcepcionPersistenciaConfig with guidance text.
 */
using System.Security.Principal;
using System.Text.Json;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Fallo de I/O o permisos al escribir config.json (usuario estándar sin grupo Usuarios en ProgramData).</summary>
public sealed class ExcepcionPersistenciaConfig : Exception
{
    public ExcepcionPersistenciaConfig(string mensaje, Exception? causa = null) : base(mensaje, causa)
    {
    }
}

public class AlmacenConfiguracion
{
    private const string NombreArchivoConfig = "config.json";
    private readonly string _ruta;
    /// <summary>
    /// The same options serve reading and writing; WriteIndented only changes output, so compact
    /// files still load.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    /// <summary>
    /// Configuración compartida entre usuario estándar (GUI) y servicio persistente.
    /// No usar %LOCALAPPDATA%: cada usuario tendría su propio token y redes VPN.
    /// </summary>
    public static string CarpetaDatos()
    {
        var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraRa");
        // CreateDirectory does nothing when the folder exists, so every caller of these path
        // helpers gets an existing folder without checking first.
        Directory.CreateDirectory(ruta);
        return ruta;
    }

    public static string RutaArchivoConfig() =>
        Path.Combine(CarpetaDatos(), NombreArchivoConfig);

    public static string CarpetaTuneles()
    {
        var dir = Path.Combine(CarpetaDatos(), "tuneles");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Order is fixed: permissions first, then migration, then backup restore, and it runs on every
    /// construction, not just the first.
    /// </summary>
    public static void PrepararAlmacenamiento()
    {
        AsegurarPermisosCarpetaDatos();
        MigrarDesdeAppDataSiNecesario();
        GestorRespaldoConfiguracion.RestaurarSiNecesario();
    }

    public AlmacenConfiguracion()
    {
        PrepararAlmacenamiento();
        // The path is resolved only after preparation, so it points at the possibly migrated or
        // restored file.
        _ruta = RutaArchivoConfig();
    }

    public Modelos.ConfiguracionCliente Cargar()
    {
        if (!File.Exists(_ruta)) return new Modelos.ConfiguracionCliente();
        try
        {
            var texto = File.ReadAllText(_ruta);
            // An empty or whitespace-only file is treated like a missing one rather than handed to
            // the parser, which would reject it.
            if (string.IsNullOrWhiteSpace(texto)) return new Modelos.ConfiguracionCliente();
            return JsonSerializer.Deserialize<Modelos.ConfiguracionCliente>(texto, _json)
                   ?? new Modelos.ConfiguracionCliente();
        }
        catch
        {
            // Any read or parse failure yields defaults instead of an exception, so a damaged file
            // looks like a fresh install until the next Guardar overwrites it.
            return new Modelos.ConfiguracionCliente();
        }
    }

    public void Guardar(Modelos.ConfiguracionCliente config)
    {
        var texto = JsonSerializer.Serialize(config, _json);
        // The temp file sits next to config.json so the final move stays within the same folder.
        var tmp = _ruta + ".tmp";
        File.WriteAllText(tmp, texto);
        try
        {
            ReemplazarArchivoAtomico(tmp, _ruta);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Temp cleanup is best-effort; a failure here must not replace the original error,
            // which is kept as the inner exception.
            try { File.Delete(tmp); } catch { /* ignorado */ }
            throw new ExcepcionPersistenciaConfig(
                $"No se pudo guardar la configuración en {_ruta}. " +
                $"Conceda permisos de modificación al grupo Usuarios en {CarpetaDatos()} " +
                "o vuelva a ejecutar el instalador como administrador.",
                ex);
        }
    }

    /// <summary>Reemplaza config.json sin depender del borrado de propietario heredado.</summary>
    private static void ReemplazarArchivoAtomico(string origen, string destino)
    {
        // Attributes such as ReadOnly are cleared first because they would block the overwrite;
        // access denial on this step is ignored and the replace is still attempted.
        if (File.Exists(destino))
        {
            try { File.SetAttributes(destino, FileAttributes.Normal); } catch (UnauthorizedAccessException) { /* ignorado */ }
        }

        try
        {
            // A successful move returns at once; only access-denied failures fall through to the
            // copy path below, and other I/O errors propagate.
            File.Move(origen, destino, overwrite: true);
            return;
        }
        catch (UnauthorizedAccessException) { /* acceso denegado al reemplazar */ }
        catch (IOException ex) when (ex.HResult == unchecked((int)0x80070005))
        {
            /* código de error: acceso denegado */
        }

        // El usuario estándar a veces puede sobrescribir el archivo pero no crear/borrar en ProgramData.
        File.Copy(origen, destino, overwrite: true);
        // Copy-then-delete is two steps, so an interruption between them leaves both config.json
        // and the .tmp file.
        File.Delete(origen);
    }

    private static void AsegurarPermisosCarpetaDatos()
    {
        GestorPermisosProgramData.AplicarPermisosBestEffort();
        GestorPermisosProgramData.RepararEscrituraConfigJson();
    }

    /// <summary>
    /// Migrates config.json from the per-user roaming folder. If the shared file is missing it is
    /// copied in; if both exist, the old one wins only when its UTC last-write time is later. For
    /// example, an old file written at 10:05 replaces a shared one from 09:00. The old file is then
    /// renamed to config.json.migrado so later starts return early at the existence check.
    /// </summary>
    private static void MigrarDesdeAppDataSiNecesario()
    {
        var antigua = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZalraRa",
            NombreArchivoConfig);

        if (!File.Exists(antigua)) return;

        var nueva = RutaArchivoConfig();
        if (!File.Exists(nueva))
        {
            Directory.CreateDirectory(CarpetaDatos());
            File.Copy(antigua, nueva);
        }
        else
        {
            var fechaAntigua = new FileInfo(antigua).LastWriteTimeUtc;
            var fechaNueva = new FileInfo(nueva).LastWriteTimeUtc;
            if (fechaAntigua > fechaNueva)
                File.Copy(antigua, nueva, overwrite: true);
        }

        try
        {
            var destino = Path.Combine(
                Path.GetDirectoryName(antigua)!,
                "config.json.migrado");
            // A previous .migrado file is removed because File.Move without overwrite fails when
            // the destination exists.
            if (File.Exists(destino)) File.Delete(destino);
            // If this rename fails, the old file stays and the date comparison runs again on the
            // next start.
            File.Move(antigua, destino);
        }
        catch
        {
            /* ignorado */
        }
    }
}
