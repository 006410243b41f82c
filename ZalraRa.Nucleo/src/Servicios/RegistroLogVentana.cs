/*
 * Writes one log file per diagnostic window under the logs subfolder of the data folder, one
 * timestamped line per message. The public helpers format sessions, test results, firewall results
 * and exceptions, and all of them funnel into Escribir. Escribir appends under a static lock after
 * rotating any file past 1 MiB. AVISO and ERROR lines are then copied to the general
 * RegistroLogZalraRa log under a UI category, and a failed file write is reported there instead.
 * AbrirEnBlocNotas hands the window's file to the shell.
 */
using System.Diagnostics;
using System.Text;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Log en archivo por ventana de diagnóstico; errores críticos copiados al log general.</summary>
public static class RegistroLogVentana
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes); a window file at or above this size is renamed to its .old.txt copy
    /// before the next write.
    /// </summary>
    private const long TamanoMaximoBytes = 1 * 1024 * 1024;
    /// <summary>
    /// Serializes rotation and appends across threads for every window's file; the general log uses
    /// its own separate lock.
    /// </summary>
    private static readonly object Candado = new();
    /// <summary>
    /// UTF-8 without a byte-order mark, so appends never insert one.
    /// </summary>
    private static readonly UTF8Encoding Codificacion = new(false);

    public static string CarpetaLogs() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), "logs");

    public static string RutaArchivo(VentanaLogUi ventana) =>
        Path.Combine(CarpetaLogs(), NombreArchivo(ventana));

    /// <summary>
    /// Logged at INFO, so session banners stay in the window file and are not copied to the general
    /// log.
    /// </summary>
    public static void Sesion(VentanaLogUi ventana, string evento) =>
        Info(ventana, $"════ {evento} ════ equipo={Environment.MachineName} usuario={Environment.UserName}");

    public static void Info(VentanaLogUi ventana, string mensaje) => Escribir("INFO", ventana, mensaje);
    public static void Aviso(VentanaLogUi ventana, string mensaje) => Escribir("AVISO", ventana, mensaje);
    public static void Error(VentanaLogUi ventana, string mensaje) => Escribir("ERROR", ventana, mensaje);

    /// <summary>Tipo, mensaje y stack trace (también en log general vía AVISO/ERROR).</summary>
    public static void Excepcion(VentanaLogUi ventana, Exception ex, string? contexto = null)
    {
        // With context "guardar" and an InvalidOperationException, the line reads "guardar —
        // InvalidOperationException: <message>".
        var detalle = string.IsNullOrWhiteSpace(contexto)
            ? ex.GetType().Name + ": " + ex.Message
            : $"{contexto} — {ex.GetType().Name}: {ex.Message}";
        Escribir("ERROR", ventana, detalle);
        // The stack trace becomes a second ERROR line, flattened onto one line. In the window file
        // nothing is masked; only the copy sent to the general log goes through that log's text
        // sanitizing.
        if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            Escribir("ERROR", ventana, ex.StackTrace.Replace('\r', ' ').Replace('\n', ' '));
    }

    public static void ResultadoPrueba(
        VentanaLogUi ventana,
        string nombrePrueba,
        EstadoDiagnostico estado,
        string detalle,
        string? accion = null)
    {
        // The level decides replication: Aviso and Error are copied to the general log, and every
        // other state is written as INFO and stays local.
        var nivel = estado switch
        {
            EstadoDiagnostico.Aviso => "AVISO",
            EstadoDiagnostico.Error => "ERROR",
            _ => "INFO",
        };
        // The tag shown in the line differs from the level only in the default case, which reads
        // OK; for example an Aviso with an action gives "[AVISO] <test>: <detail> |
        // acción=<action>".
        var resultado = estado switch
        {
            EstadoDiagnostico.Aviso => "AVISO",
            EstadoDiagnostico.Error => "ERROR",
            _ => "OK",
        };
        var texto = string.IsNullOrWhiteSpace(accion)
            ? $"[{resultado}] {nombrePrueba}: {detalle}"
            : $"[{resultado}] {nombrePrueba}: {detalle} | acción={accion}";
        Escribir(nivel, ventana, texto);
    }

    public static void ResultadoFirewall(
        VentanaLogUi ventana,
        string operacion,
        GestorFirewallVpn.ResultadoReglaFirewall resultado,
        string? detalle = null)
    {
        // RequiereAdmin and AntivirusPosible count as AVISO so they reach the general log, and
        // results other than Error are INFO. The enum name is written as is, e.g. "Firewall
        // <operation> → Error — <detail>".
        var nivel = resultado switch
        {
            GestorFirewallVpn.ResultadoReglaFirewall.Error => "ERROR",
            GestorFirewallVpn.ResultadoReglaFirewall.RequiereAdmin => "AVISO",
            GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible => "AVISO",
            _ => "INFO",
        };
        var extra = string.IsNullOrWhiteSpace(detalle) ? "" : " — " + detalle;
        Escribir(nivel, ventana, $"Firewall {operacion} → {resultado}{extra}");
    }

    /// <summary>Abre el log de la ventana con la aplicación asociada.</summary>
    public static void AbrirEnBlocNotas(VentanaLogUi ventana)
    {
        var ruta = RutaArchivo(ventana);
        try
        {
            Directory.CreateDirectory(CarpetaLogs());
            // A missing file is created with one INFO line so the shell has a file to open; this
            // write does not take Candado.
            if (!File.Exists(ruta))
                File.WriteAllText(ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [INFO] Log creado al abrir.{Environment.NewLine}", Codificacion);
            // UseShellExecute makes the system open the path with the application associated with
            // its extension.
            Process.Start(new ProcessStartInfo { FileName = ruta, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures to create or open the file are logged as AVISO in the general log under the
            // window's category.
            RegistroLogZalraRa.Aviso(CategoriaUi(ventana), "No se pudo abrir log: " + ex.Message);
        }
    }

    /// <summary>
    /// Any value outside the three known windows shares ventana-desconocida.txt.
    /// </summary>
    private static string NombreArchivo(VentanaLogUi ventana) => ventana switch
    {
        VentanaLogUi.FirewallLocal => "ventana-firewall-local.txt",
        VentanaLogUi.Diagnostico => "ventana-diagnostico.txt",
        VentanaLogUi.PruebasRapidas => "ventana-pruebas-rapidas.txt",
        _ => "ventana-desconocida.txt",
    };

    /// <summary>
    /// Category used for messages copied to the general log; unknown windows fall back to
    /// UI.Ventana.
    /// </summary>
    private static string CategoriaUi(VentanaLogUi ventana) => ventana switch
    {
        VentanaLogUi.FirewallLocal => "UI.Firewall",
        VentanaLogUi.Diagnostico => "UI.Diagnostico",
        VentanaLogUi.PruebasRapidas => "UI.PruebasRapidas",
        _ => "UI.Ventana",
    };

    private static void Escribir(string nivel, VentanaLogUi ventana, string mensaje)
    {
        // Blank messages are dropped before any file or lock is touched.
        if (string.IsNullOrWhiteSpace(mensaje)) return;
        var ahora = DateTime.Now;
        // Line breaks become spaces so each message takes exactly one line, e.g. "a\r\nb" becomes
        // "a  b".
        var texto = mensaje.Replace('\r', ' ').Replace('\n', ' ').Trim();
        var linea = $"{ahora:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] " + texto;
        var categoria = CategoriaUi(ventana);

        // Rotation and append happen under the same lock, so no thread appends to a file that
        // another thread is renaming.
        lock (Candado)
        {
            try
            {
                Directory.CreateDirectory(CarpetaLogs());
                var ruta = RutaArchivo(ventana);
                RotarSiNecesario(ruta);
                AppendLineCompartido(ruta, linea + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // On failure the text goes to the general log as AVISO, and the return skips
                // replication so it is not copied a second time.
                RegistroLogZalraRa.Aviso(categoria, "Fallo log ventana (" + ex.Message + "): " + texto);
                return;
            }
        }

        // Replication runs after the window lock is released, so the general log's own lock is not
        // taken while Candado is held.
        if (!DebeReplicarEnLogGeneral(nivel)) return;
        if (nivel == "ERROR")
            RegistroLogZalraRa.Error(categoria, texto);
        else
            RegistroLogZalraRa.Aviso(categoria, texto);
    }

    private static bool DebeReplicarEnLogGeneral(string nivel) =>
        nivel is "AVISO" or "ERROR";

    private static void RotarSiNecesario(string ruta)
    {
        // Missing files and files under the limit are left alone; 1,048,576 bytes is the first
        // size that rotates.
        if (!File.Exists(ruta)) return;
        var fi = new FileInfo(ruta);
        if (fi.Length < TamanoMaximoBytes) return;
        var dir = fi.DirectoryName!;
        var baseSinExt = Path.GetFileNameWithoutExtension(ruta);
        // Only one older generation is kept: ventana-diagnostico.txt moves to
        // ventana-diagnostico.old.txt, replacing the previous copy.
        var anterior = Path.Combine(dir, baseSinExt + ".old.txt");
        // If delete or move fails, the error is swallowed and the append continues on the
        // oversized file.
        try
        {
            if (File.Exists(anterior)) File.Delete(anterior);
            File.Move(ruta, anterior);
        }
        catch { }
    }

    private static void AppendLineCompartido(string ruta, string contenido)
    {
        // OpenOrCreate plus a seek to the end behaves as an append, while FileShare.ReadWrite lets
        // other handles keep the file open for reading or writing.
        using var fs = new FileStream(
            ruta,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.ReadWrite);
        fs.Seek(0, SeekOrigin.End);
        using var sw = new StreamWriter(fs, Codificacion);
        sw.Write(contenido);
        sw.Flush();
    }
}
