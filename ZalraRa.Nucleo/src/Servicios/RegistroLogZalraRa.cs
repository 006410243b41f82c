/*
 * Writes the general application log as two parallel files in the data folder: a readable logs.txt
 * and a logs.forensic.jsonl holding one JSON event per line. Every logging entry point ends in
 * Escribir. Escribir sanitizes the message and prefixes the operation that IniciarOperacion made
 * current in the async flow. It then rotates both files by size and appends both lines under one
 * lock, falling back to logs.fallback.txt on failure. Before each write, a purge check runs at
 * most once per 24 hours in memory and deletes the log files once a marker file shows at least 10
 * days since the last purge. Marca also raises ConsolaMarca for the UI console.
 */
using ZalraRa.Nucleo.Modelos;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Log general ZalraRa: diagnóstico estructurado, rotación y purga periódica.</summary>
public static class RegistroLogZalraRa
{
    private const string NombreArchivo = "logs.txt";
    private const string NombreArchivoAnterior = "logs.old.txt";
    /// <summary>
    /// Each write adds one JSON object to this file alongside the text line in logs.txt; the two
    /// rotate independently.
    /// </summary>
    private const string NombreArchivoForense = "logs.forensic.jsonl";
    private const string NombreArchivoForenseAnterior = "logs.forensic.old.jsonl";
    /// <summary>
    /// Receives one line per event only when writing the main pair of files fails.
    /// </summary>
    private const string NombreArchivoFallback = "logs.fallback.txt";
    /// <summary>
    /// Holds the round-trip UTC timestamp of the last purge, and is excluded from deletion.
    /// </summary>
    private const string NombreMarcadorLimpieza = "logs.cleanup.marker";
    /// <summary>
    /// Minimum days between purges, measured from the marker; a purge removes every log file it
    /// finds, not only those older than this.
    /// </summary>
    private const int DiasRetencionLogs = 10;
    /// <summary>
    /// In-memory gate so the marker file is read at most once a day per process.
    /// </summary>
    private static readonly TimeSpan IntervaloComprobacionLimpieza = TimeSpan.FromHours(24);
    /// <summary>
    /// logs.txt rotates at 2 MiB and the forensic file at 10 MiB.
    /// </summary>
    private const long TamanoMaximoBytes = 2 * 1024 * 1024;
    private const long TamanoMaximoForenseBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Guards rotation and appends of logs.txt and the forensic file; purging uses CandadoLimpieza
    /// instead.
    /// </summary>
    private static readonly object Candado = new();
    private static readonly object CandadoLimpieza = new();
    /// <summary>
    /// MinValue lets the first write in a process pass the 24-hour gate and consult the marker.
    /// </summary>
    private static DateTime _ultimaComprobacionLimpiezaUtc = DateTime.MinValue;
    private static readonly UTF8Encoding Codificacion = new(false);
    /// <summary>
    /// Indentation off keeps each serialized event on one line, which the .jsonl layout needs.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new() { WriteIndented = false };
    /// <summary>
    /// AsyncLocal gives each async flow its own current operation. It flows into awaited
    /// continuations and started tasks, and a value set inside a called async method does not leak
    /// back to the caller.
    /// </summary>
    private static readonly AsyncLocal<ContextoOperacion?> ContextoActual = new();

    /// <summary>
    /// Identity of the operation whose id and name are attached to every line written while it is
    /// current.
    /// </summary>
    private sealed class ContextoOperacion
    {
        public string OperationId { get; init; } = string.Empty;
        public string OperationName { get; init; } = string.Empty;
        public DateTime StartUtc { get; init; }
    }

    /// <summary>
    /// Returned by IniciarOperacion; disposing it writes the FIN line with the elapsed time and
    /// restores the operation that was current before.
    /// </summary>
    private sealed class AlcanceOperacion : IDisposable
    {
        private readonly string _categoria;
        private readonly ContextoOperacion _contexto;
        private readonly ContextoOperacion? _previo;
        private int _dispuesto;

        public AlcanceOperacion(string categoria, ContextoOperacion contexto, ContextoOperacion? previo)
        {
            _categoria = categoria;
            _contexto = contexto;
            _previo = previo;
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose log; repeated or concurrent calls return
            // immediately.
            if (Interlocked.Exchange(ref _dispuesto, 1) != 0) return;
            // Elapsed wall time, clamped at zero if the clock moved back; started at 10:00:00.000
            // and disposed at 10:00:01.250 gives duracion_ms=1250.
            var duracionMs = Math.Max(0, (long)(DateTime.UtcNow - _contexto.StartUtc).TotalMilliseconds);
            // This scope's own context is made current just for the FIN line, so that line carries
            // this operation's id even if an inner operation was current. The previous operation
            // is restored afterwards.
            ContextoActual.Value = _contexto;
            RegistroLogZalraRa.Escribir("INFO", _categoria, $"FIN {_contexto.OperationName} - duracion_ms={duracionMs}");
            ContextoActual.Value = _previo;
        }
    }

    /// <summary>
    /// Shape of one forensic JSON line; property names are serialized as declared because no naming
    /// policy is set.
    /// </summary>
    private sealed class EventoForense
    {
        public string TimestampUtc { get; init; } = string.Empty;
        public string TimestampLocal { get; init; } = string.Empty;
        public string Level { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public string OperationId { get; init; } = string.Empty;
        public string OperationName { get; init; } = string.Empty;
        public string Machine { get; init; } = string.Empty;
        public string User { get; init; } = string.Empty;
        public string Process { get; init; } = string.Empty;
        public int ProcessId { get; init; }
        public int ThreadId { get; init; }
    }
    /// <summary>Línea «Marca» en log y en ventana Consola UI.</summary>
    public static event Action<string, string>? ConsolaMarca;

    /// <summary>
    /// Paths are rebuilt from CarpetaDatos on every call, so they follow whatever that method
    /// returns at the time.
    /// </summary>
    public static string RutaArchivoLog() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivo);

    public static string RutaArchivoLogForense() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivoForense);

    public static string RutaArchivoLogAnterior() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivoAnterior);

    public static string RutaArchivoLogFallback() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivoFallback);

    public static void Info(string categoria, string mensaje) =>
        Escribir("INFO", categoria, mensaje);

    public static void Aviso(string categoria, string mensaje) =>
        Escribir("AVISO", categoria, mensaje);

    public static void Error(string categoria, string mensaje) =>
        Escribir("ERROR", categoria, mensaje);

    /// <summary>Registra excepción con tipo, mensaje y stack trace (saneados y en una línea).</summary>
    public static void Excepcion(string categoria, Exception ex, string? contexto = null)
    {
        // Message and stack trace are sanitized here, and Escribir sanitizes the result again.
        // Repeating is harmless because "clave=[oculto]" masks to itself.
        var detalle = string.IsNullOrWhiteSpace(contexto)
            ? $"{ex.GetType().Name}: {SanearTexto(ex.Message)}"
            : $"{contexto} — {ex.GetType().Name}: {SanearTexto(ex.Message)}";
        Escribir("ERROR", categoria, detalle);
        // The stack trace is a second ERROR line, so one exception yields two entries in each
        // file.
        if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            Escribir("ERROR", categoria, SanearTexto(ex.StackTrace));
    }

    /// <summary>Marca visible en el log y en ventana Consola UI.</summary>
    public static void Marca(string categoria, string mensaje)
    {
        // Blank text raises nothing. Otherwise the log gets the text prefixed with "ZalraRa: ",
        // while subscribers receive the trimmed text without the prefix.
        if (string.IsNullOrWhiteSpace(mensaje)) return;
        var t = mensaje.Trim();
        Info(categoria, "ZalraRa: " + t);
        // Subscriber exceptions are swallowed so an exception in a UI handler does not reach the
        // caller.
        try { ConsolaMarca?.Invoke(categoria, t); } catch { }
    }

    public static void Arranque(string componente)
    {
        // Runs the purge check before the banner, so after a purge the startup line starts the
        // fresh file; the later write inside Marca finds the 24-hour gate already closed.
        LimpiarLogsAntiguosSiCorresponde();
        // Installer cleanup failures are ignored so the startup line is still written.
        try { GestorInstalacionElevada.LimpiarInstaladoresObsoletos(); } catch { }
        var ver = ObtenerVersionProductoLocal();
        // An empty version leaves the tag out, giving "Arranque <component> — equipo …" instead of
        // "Arranque <component> v<version> — …".
        var verTag = string.IsNullOrWhiteSpace(ver) ? "" : $" v{ver}";
        Marca("Sistema", $"Arranque {componente}{verTag} — equipo {Environment.MachineName}, usuario {Environment.UserName}");
    }

    private static string ObtenerVersionProductoLocal()
    {
        // Any failure reading the version yields an empty string instead of an exception.
        try { return GestorActualizaciones.ObtenerVersionLocal(); } catch { return ""; }
    }

    public static IDisposable IniciarOperacion(
        string categoria,
        string operacion,
        string? detalle = null)
    {
        // The previous operation is kept so a nested operation restores its parent when disposed.
        var previo = ContextoActual.Value;
        // The id is a 32-character hex string without dashes (format N), shared by both files.
        var contexto = new ContextoOperacion
        {
            OperationId = Guid.NewGuid().ToString("N"),
            OperationName = operacion,
            StartUtc = DateTime.UtcNow,
        };
        // The new context is set before the INICIO line is written, so that line already carries
        // the new op id. The FIN line and the restore happen in whichever flow disposes the
        // returned object.
        ContextoActual.Value = contexto;
        var detalleInicio = string.IsNullOrWhiteSpace(detalle)
            ? $"INICIO {operacion}"
            : $"INICIO {operacion} - {detalle}";
        Escribir("INFO", categoria, detalleInicio);
        return new AlcanceOperacion(categoria, contexto, previo);
    }

    private static void Escribir(string nivel, string categoria, string mensaje)
    {
        // Blank messages are dropped before the purge check or any file work.
        if (string.IsNullOrWhiteSpace(mensaje)) return;
        // Purging runs outside Candado and may delete logs.txt just before this write recreates
        // it.
        LimpiarLogsAntiguosSiCorresponde();
        var ahoraLocal = DateTime.Now;
        var ahoraUtc = DateTime.UtcNow;
        var current = ContextoActual.Value;
        var mensajeSaneado = SanearTexto(mensaje);
        // Inside an operation a line looks like "… [INFO] [<category>] [op=<32 hex>][act=<name>]
        // message"; outside one, the prefix is empty.
        var prefijoOp = current is null
            ? string.Empty
            : $"[op={current.OperationId}][act={current.OperationName}] ";
        var linea = $"{ahoraLocal:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] [{categoria}] {prefijoOp}{mensajeSaneado}";
        // Both timestamps are taken before the lock, so under contention lines can be appended
        // slightly out of time order.
        lock (Candado)
        {
            try
            {
                var carpeta = AlmacenConfiguracion.CarpetaDatos();
                var ruta = Path.Combine(carpeta, NombreArchivo);
                var rutaForense = Path.Combine(carpeta, NombreArchivoForense);
                Directory.CreateDirectory(carpeta);
                // Rotation is checked before every append; a file at or past its limit is moved to
                // its .old name, replacing the earlier one.
                RotarSiNecesario(ruta, NombreArchivoAnterior, TamanoMaximoBytes);
                RotarSiNecesario(rutaForense, NombreArchivoForenseAnterior, TamanoMaximoForenseBytes);
                // The text line is appended first; if that succeeds and the forensic append then
                // fails, the event ends up in both logs.txt and the fallback file.
                AppendLineCompartido(ruta, linea + Environment.NewLine);
                var evento = new EventoForense
                {
                    TimestampUtc = ahoraUtc.ToString("O"),
                    TimestampLocal = ahoraLocal.ToString("O"),
                    Level = nivel,
                    Category = categoria,
                    Message = mensajeSaneado,
                    OperationId = current?.OperationId ?? string.Empty,
                    OperationName = current?.OperationName ?? string.Empty,
                    Machine = Environment.MachineName,
                    User = Environment.UserName,
                    Process = Process.GetCurrentProcess().ProcessName,
                    ProcessId = Environment.ProcessId,
                    ThreadId = Environment.CurrentManagedThreadId,
                };
                var jsonLinea = JsonSerializer.Serialize(evento, OpcionesJson);
                AppendLineCompartido(rutaForense, jsonLinea + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // No perder el evento original: guardar una copia mínima de emergencia.
                EscribirFallback(ahoraLocal, nivel, categoria, mensajeSaneado, ex.Message);
            }
        }
    }

    private static void AppendLineCompartido(string ruta, string contenido)
    {
        // OpenOrCreate and a seek to the end act as an append, while FileShare.ReadWrite lets
        // other processes and readers keep the file open.
        using var fs = new FileStream(
            ruta,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.ReadWrite);
        fs.Seek(0, SeekOrigin.End);
        // The encoding has no byte-order mark, so none is written into the middle of an existing
        // file.
        using var sw = new StreamWriter(fs, Codificacion);
        sw.Write(contenido);
        sw.Flush();
    }

    private static void RotarSiNecesario(string ruta, string nombreAnterior, long maxBytes)
    {
        if (!File.Exists(ruta)) return;
        var fi = new FileInfo(ruta);
        // A missing file, or one below maxBytes, is kept; with 2 MiB, a 2,097,152-byte logs.txt is
        // the first size to rotate.
        if (fi.Length < maxBytes) return;
        var anterior = Path.Combine(fi.DirectoryName!, nombreAnterior);
        try
        {
            if (File.Exists(anterior)) File.Delete(anterior);
            File.Move(ruta, anterior);
        }
        catch { /* sin bloquear escritura */ }
    }

    private static void LimpiarLogsAntiguosSiCorresponde()
    {
        var ahoraUtc = DateTime.UtcNow;
        // Cheap in-memory check first: within 24 hours of the last check nothing is read from
        // disk.
        if (ahoraUtc - _ultimaComprobacionLimpiezaUtc < IntervaloComprobacionLimpieza)
            return;

        // The timestamp is updated before the lock, so a skipped or failing purge is not retried
        // until the next 24-hour window.
        _ultimaComprobacionLimpiezaUtc = ahoraUtc;
        lock (CandadoLimpieza)
        {
            // The marker decides whether 10 days have passed; the in-memory gate only limits how
            // often the marker is read.
            if (!DebeEjecutarLimpiezaProgramada(ahoraUtc))
                return;
            EjecutarLimpiezaLogs(ahoraUtc);
        }
    }

    private static bool DebeEjecutarLimpiezaProgramada(DateTime ahoraUtc)
    {
        var ruta = RutaMarcadorLimpieza();
        // With no marker, the first check only records the current time, so the first purge comes
        // at least 10 days after the marker is created.
        if (!File.Exists(ruta))
        {
            try
            {
                Directory.CreateDirectory(AlmacenConfiguracion.CarpetaDatos());
                File.WriteAllText(ruta, ahoraUtc.ToString("O"), Codificacion);
            }
            catch { /* sin bloquear escritura */ }
            return false;
        }

        try
        {
            var texto = File.ReadAllText(ruta, Codificacion).Trim();
            // An unparseable timestamp counts as due and triggers a purge, which rewrites the
            // marker.
            if (!DateTime.TryParse(texto, out var ultimaLimpiezaUtc))
                return true;
            // The parsed value is normalized to UTC before comparing; a marker from exactly 10
            // days earlier qualifies.
            return ahoraUtc - ultimaLimpiezaUtc.ToUniversalTime() >= TimeSpan.FromDays(DiasRetencionLogs);
        }
        catch
        {
            // A read failure also counts as due.
            return true;
        }
    }

    private static void EjecutarLimpiezaLogs(DateTime ahoraUtc)
    {
        var purgados = 0;
        // Every returned file that exists is deleted, including the current logs.txt and forensic
        // file; files that cannot be deleted are skipped and not counted.
        foreach (var ruta in EnumerarArchivosLogParaPurgar())
        {
            if (!File.Exists(ruta)) continue;
            try
            {
                File.Delete(ruta);
                purgados++;
            }
            catch { /* archivo en uso */ }
        }

        try
        {
            Directory.CreateDirectory(AlmacenConfiguracion.CarpetaDatos());
            // The marker is rewritten even when some deletions failed, which starts the next
            // 10-day period.
            File.WriteAllText(RutaMarcadorLimpieza(), ahoraUtc.ToString("O"), Codificacion);
        }
        catch { /* sin bloquear escritura */ }

        if (purgados > 0)
        {
            // The purge note is appended directly to logs.txt, bypassing Escribir, so it gets no
            // forensic JSON line and does not take Candado.
            var linea =
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [INFO] [Sistema] {MarcaApp.Nombre}: " +
                $"Logs purgados ({purgados} archivos, retención {DiasRetencionLogs} días)";
            try
            {
                AppendLineCompartido(Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivo), linea + Environment.NewLine);
            }
            catch { }
        }

        try
        {
            // Installer cleanup also runs here, so it happens on each purge as well as at startup.
            GestorInstalacionElevada.LimpiarInstaladoresObsoletos();
        }
        catch { /* sin bloquear escritura */ }
    }

    private static string RutaMarcadorLimpieza() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreMarcadorLimpieza);

    private static IEnumerable<string> EnumerarArchivosLogConocidos()
    {
        var carpeta = AlmacenConfiguracion.CarpetaDatos();
        // Known names are returned whether or not they exist; the caller checks existence.
        yield return Path.Combine(carpeta, NombreArchivo);
        yield return Path.Combine(carpeta, NombreArchivoAnterior);
        yield return Path.Combine(carpeta, NombreArchivoForense);
        yield return Path.Combine(carpeta, NombreArchivoForenseAnterior);
        yield return Path.Combine(carpeta, NombreArchivoFallback);
    }

    private static IEnumerable<string> EnumerarArchivosLogParaPurgar()
    {
        // Case-insensitive set, so a path yielded by one source is not returned again by a later
        // source.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ruta in EnumerarArchivosLogConocidos())
        {
            if (vistos.Add(ruta))
                yield return ruta;
        }

        var carpeta = AlmacenConfiguracion.CarpetaDatos();
        if (!Directory.Exists(carpeta))
            yield break;

        // The logs* pattern catches rotated and other logs-prefixed files, but it also matches the
        // marker, which is skipped so the purge timing survives.
        foreach (var ruta in Directory.EnumerateFiles(carpeta, "logs*"))
        {
            if (string.Equals(Path.GetFileName(ruta), NombreMarcadorLimpieza, StringComparison.OrdinalIgnoreCase))
                continue;
            if (vistos.Add(ruta))
                yield return ruta;
        }

        // Any .log file in the data folder is purged too, whatever its name.
        foreach (var ruta in Directory.EnumerateFiles(carpeta, "*.log"))
        {
            if (vistos.Add(ruta))
                yield return ruta;
        }
    }

    private static string SanearTexto(string? texto)
    {
        // Null and empty give an empty string; other text is flattened onto one line and then
        // masked.
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        // Evita escribir tokens/clave y rompe cortes de línea dentro del log.
        var s = texto.Replace('\r', ' ').Replace('\n', ' ');
        // Each mask cuts the text at the first case-insensitive match and replaces the rest, e.g.
        // "conectar clave=abc usuario=x" becomes "conectar clave=[oculto]". A Bearer or clave=
        // that follows an earlier match is already gone when its own mask runs.
        s = OcultarPatron(s, "PrivateKey", "PrivateKey=[oculto]");
        s = OcultarPatron(s, "Bearer ", "Bearer [oculto]");
        s = OcultarPatron(s, "clave=", "clave=[oculto]");
        return s.Trim();
    }

    private static string OcultarPatron(string texto, string patron, string reemplazo)
    {
        // Only the first occurrence matters because everything after it is dropped; the
        // replacement uses the fixed casing given here, not the casing found.
        var idx = texto.IndexOf(patron, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return texto;
        return texto[..idx] + reemplazo;
    }

    private static void EscribirFallback(DateTime tsLocal, string nivel, string categoria, string mensaje, string error)
    {
        try
        {
            var ruta = Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreArchivoFallback);
            // The fallback line keeps the sanitized message and adds the sanitized write error
            // after LOG_WRITE_FAIL=.
            var linea = $"{tsLocal:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] [{categoria}] {mensaje} | LOG_WRITE_FAIL={SanearTexto(error)}";
            // Any failure here is swallowed, so a failed fallback write does not throw out of
            // Escribir's catch block.
            File.AppendAllText(ruta, linea + Environment.NewLine, Codificacion);
        }
        catch { }
    }
}
