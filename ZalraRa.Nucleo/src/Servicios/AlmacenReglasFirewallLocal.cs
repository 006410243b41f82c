/*
 * Keeps a JSON record of the firewall rules the app created, matched by internal name without
 * regard to case. Cargar and Guardar read and write the whole list. RegistrarCreada,
 * MarcarEliminada and ImportarSiFalta each load the list, change it and save it while holding the
 * same lock. Removal only flags a rule and stamps a UTC time. A later RegistrarCreada with the
 * same internal name therefore revives that entry instead of adding a second one.
 */
using System.IO;
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Registro local de reglas de firewall creadas por ZalraRa (nombre, protocolo, puerto y marca de baja).
/// </summary>
public static class AlmacenReglasFirewallLocal
{
    /// <summary>
    /// Each Cargar or Guardar takes this lock, and the read-change-write methods below hold it
    /// around the whole sequence (the lock is reentrant), so no save overwrites another.
    /// </summary>
    private static readonly object Candado = new();
    /// <summary>
    /// The wrapper object gives the file a top-level Reglas property instead of a bare JSON array.
    /// </summary>
    private sealed class ArchivoReglasFirewall
    {
        public List<ReglaFirewallLocalRegistro> Reglas { get; set; } = [];
    }

    private const string NombreArchivo = "firewall-local.json";

    private static string RutaArchivo() => Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivo);

    public static List<ReglaFirewallLocalRegistro> Cargar()
    {
        lock (Candado)
        {
            var ruta = RutaArchivo();
            if (!File.Exists(ruta))
                return [];
            try
            {
                // A JSON null or a missing Reglas list gives an empty list. Unreadable or
                // malformed files also read as empty instead of throwing.
                return JsonSerializer.Deserialize<ArchivoReglasFirewall>(File.ReadAllText(ruta))?.Reglas ?? [];
            }
            catch
            {
                return [];
            }
        }
    }

    public static void Guardar(IReadOnlyList<ReglaFirewallLocalRegistro> reglas)
    {
        lock (Candado)
        {
            Directory.CreateDirectory(AlmacenConfiguracion.CarpetaDatos());
            // The spread copies the caller's list into a new one before it is written with
            // indentation.
            var json = JsonSerializer.Serialize(new ArchivoReglasFirewall { Reglas = [.. reglas] }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(RutaArchivo(), json);
        }
    }

    public static void RegistrarCreada(ReglaFirewallLocalRegistro registro)
    {
        lock (Candado)
        {
            var reglas = Cargar();
            // Only the first match is updated if the file somehow holds several entries whose
            // names differ only in case.
            var existente = reglas.FirstOrDefault(r => string.Equals(r.NombreInterno, registro.NombreInterno, StringComparison.OrdinalIgnoreCase));
            if (existente is not null)
            {
                existente.NombreVisible = registro.NombreVisible;
                existente.Protocolo = registro.Protocolo;
                existente.Puerto = registro.Puerto;
                existente.SubredRemota = registro.SubredRemota;
                existente.Eliminada = false;
                existente.EliminadaUtc = null;
                // An existing entry keeps its first creation time and takes the new one only when
                // none was recorded. All other fields are replaced and the deletion mark is
                // cleared.
                if (existente.CreadaUtc == default)
                    existente.CreadaUtc = registro.CreadaUtc;
            }
            else
                reglas.Add(registro);

            Guardar(reglas);
        }
    }

    public static void MarcarEliminada(string nombreInterno)
    {
        lock (Candado)
        {
            var reglas = Cargar();
            var r = reglas.FirstOrDefault(x => string.Equals(x.NombreInterno, nombreInterno, StringComparison.OrdinalIgnoreCase));
            // An unknown name is ignored and the file is not rewritten.
            if (r is null)
                return;
            r.Eliminada = true;
            r.EliminadaUtc = DateTime.UtcNow;
            Guardar(reglas);
        }
    }

    public static void ImportarSiFalta(ReglaFirewallLocalRegistro registro)
    {
        lock (Candado)
        {
            var reglas = Cargar();
            // Unlike RegistrarCreada, this leaves an existing entry untouched, even one marked as
            // deleted.
            if (reglas.Any(r => string.Equals(r.NombreInterno, registro.NombreInterno, StringComparison.OrdinalIgnoreCase)))
                return;
            reglas.Add(registro);
            Guardar(reglas);
        }
    }
}
