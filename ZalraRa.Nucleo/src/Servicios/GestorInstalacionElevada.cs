/*
 * Runs a file-based update queue in the shared Updates folder under CommonApplicationData. The
 * unelevated app writes pending.json and apply.request, then starts a hidden scheduled task that
 * runs actualizar-silencioso.cmd at the highest available run level. EjecutarInstalacionPendiente
 * takes apply.lock exclusively, accepts only an installer inside the Updates folder, runs it with
 * Inno Setup silent switches and waits up to 15 minutes. On success it clears the queue and
 * relaunches the tray. last-error.txt keeps the latest failure for status reporting, and
 * post-update-session.json carries window state across the restart for 15 minutes. Cleanup
 * routines remove stale queues, orphaned locks and old installers, but keep the pending, running
 * and newest ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ZalraRa.Nucleo.Servicios;

public static class GestorInstalacionElevada
{
    /// <summary>
    /// Case-insensitive prefix test against both prefixes. It is used for file names with extension
    /// and for process names without one, so "ZalraRa-Setup-2.4.1.exe" and the process
    /// "ZalraRa-Setup-2.4.1" both match.
    /// </summary>
    private static bool EsNombreInstalador(string nombre)
    {
        return PrefijosInstalador.Any(p => nombre.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every schtasks call in this class targets this task name, so renaming it leaves any task
    /// registered under the old name untouched.
    /// </summary>
    public const string NombreTareaActualizador = "ZalraRaActualizador";
    public const string ArgumentoAplicarPendiente = "--aplicar-actualizacion-pendiente";

    /// <summary>
    /// TryExtraerVersionDesdeNombreInstalador strips the first prefix that matches, so the order
    /// only matters if one prefix ever starts with another.
    /// </summary>
    private static readonly string[] PrefijosInstalador = { "ZalraRa-Setup-", "RedHamachi-Setup-" };

    /// <summary>
    /// pending.json holds the serialized request, which is the installer's full path plus a
    /// round-trip UTC timestamp. A queue counts as present only when this file and apply.request
    /// exist together.
    /// </summary>
    private const string NombrePending = "pending.json";
    /// <summary>
    /// A marker holding only a timestamp. It is recreated after a failed setup so that the queue
    /// stays complete for a retry.
    /// </summary>
    private const string NombreApplyRequest = "apply.request";
    /// <summary>
    /// Created with FileMode.CreateNew and FileShare.None for the duration of a setup run. Its
    /// last-write time is what the orphan check measures.
    /// </summary>
    private const string NombreBloqueo = "apply.lock";
    /// <summary>
    /// Only written while admin mode is active. It tells the relaunched tray whether to show its
    /// window or stay in the tray.
    /// </summary>
    private const string NombreEstadoPostActualizacion = "post-update-session.json";
    /// <summary>
    /// Plain UTF-8 text holding the most recent queue failure. Success paths delete it.
    /// </summary>
    private const string NombreUltimoError = "last-error.txt";

    /// <summary>
    /// Inno Setup switches: no UI, message boxes suppressed, no reboot, running applications
    /// closed, and the initial prompt skipped.
    /// </summary>
    public const string ArgumentosInnoSilenciosos =
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /SP-";

    /// <summary>
    /// State older than 15 minutes is deleted on read. Queues older than 24 hours are treated as
    /// stale. A lock younger than 2 minutes is never treated as orphaned, even when no setup
    /// process is visible.
    /// </summary>
    private static readonly TimeSpan TtlEstadoPostActualizacion = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan TtlColaObsoleta = TimeSpan.FromHours(24);
    private static readonly TimeSpan GraciaBloqueoInstalacion = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Shared by writing and reading, so property names round-trip in camelCase, for example
    /// "rutaInstalador" and "solicitadoUtc".
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public static string CarpetaActualizaciones()
    {
        // Directory.CreateDirectory is a no-op when the folder exists, and every Ruta* property
        // calls this method. Any path access therefore also recreates the folder.
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZalraRa",
            "Updates");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>
    /// Recomputed on each access rather than cached, so each use combines the path again and
    /// ensures the folder exists.
    /// </summary>
    private static string RutaPending => Path.Combine(CarpetaActualizaciones(), NombrePending);
    private static string RutaApplyRequest => Path.Combine(CarpetaActualizaciones(), NombreApplyRequest);
    private static string RutaBloqueo => Path.Combine(CarpetaActualizaciones(), NombreBloqueo);
    private static string RutaEstadoPostActualizacion =>
        Path.Combine(CarpetaActualizaciones(), NombreEstadoPostActualizacion);
    private static string RutaUltimoError =>
        Path.Combine(CarpetaActualizaciones(), NombreUltimoError);

    public static bool HaySolicitudPendiente()
    {
        // A lone pending.json or a lone apply.request reports no request. Producers write both
        // files and cleanup removes both.
        return File.Exists(RutaApplyRequest) && File.Exists(RutaPending);
    }

    public static bool HayInstalacionEnCurso()
    {
        // No lock file means no installation, without scanning processes.
        if (!File.Exists(RutaBloqueo))
            return false;

        // This call may delete the lock file. A lock that is at least two minutes old, with no
        // setup process running, reports false and is gone afterwards.
        if (IntentarLimpiarBloqueoHuerfano(out _))
            return false;

        return true;
    }

    public static string? ObtenerRutaInstaladorPendiente()
    {
        // Returns null for a missing file, unreadable or malformed JSON, or a blank path. It does
        // not check that the installer file still exists.
        if (!File.Exists(RutaPending))
            return null;

        try
        {
            var json = File.ReadAllText(RutaPending, Encoding.UTF8);
            var solicitud = JsonSerializer.Deserialize<SolicitudInstalacionPendiente>(json, OpcionesJson);
            return string.IsNullOrWhiteSpace(solicitud?.RutaInstalador)
                ? null
                : solicitud.RutaInstalador;
        }
        catch
        {
            return null;
        }
    }

    public static bool TareaActualizadorRegistrada()
    {
        // A query that exits 0 within 8 seconds counts as registered. Any nonzero exit, including
        // a missing task, counts as absent.
        var resultado = AyudaProcesoSilencioso.Ejecutar(
            "schtasks.exe",
            $"/Query /TN \"{NombreTareaActualizador}\"",
            TimeSpan.FromSeconds(8));
        return resultado.CodigoSalida == 0;
    }

    public static string? ResolverRutaScriptActualizador()
    {
        // The script must sit in the same directory as the tray executable. An unresolved tray
        // path or a missing script both yield null.
        var exe = GestorInicioWindows.ResolverRutaBandejaEjecutable();
        if (string.IsNullOrWhiteSpace(exe))
            return null;

        var dir = Path.GetDirectoryName(exe);
        if (string.IsNullOrWhiteSpace(dir))
            return null;

        var script = Path.Combine(dir, "actualizar-silencioso.cmd");
        return File.Exists(script) ? script : null;
    }

    /// <summary>
    /// Registra la tarea si falta, apunta a otro script o no está marcada como oculta.
    /// </summary>
    public static bool AsegurarTareaActualizador(string? rutaScriptCmd = null)
    {
        // When no path is passed, the script is looked up beside the tray executable. Without a
        // script on disk, no task is registered.
        rutaScriptCmd ??= ResolverRutaScriptActualizador();
        if (string.IsNullOrWhiteSpace(rutaScriptCmd) || !File.Exists(rutaScriptCmd))
        {
            RegistroLogZalraRa.Aviso("Actualizacion", "No se encontró actualizar-silencioso.cmd para registrar tarea");
            return false;
        }

        var esperado = Path.GetFullPath(rutaScriptCmd);
        // This is null when the query fails, for example when the task does not exist, and then
        // re-registration always follows.
        var verbose = ObtenerSalidaTareaActualizadorVerbose();
        // The existing task is kept only if the verbose listing contains the script's full path,
        // case-insensitively, and reports it as hidden. Any other state causes a
        // delete-and-create.
        if (!string.IsNullOrWhiteSpace(verbose)
            && RutaTareaCoincideEnSalida(verbose, esperado)
            && TareaMarcadaOcultaEnSalida(verbose))
        {
            return true;
        }

        try
        {
            RegistrarTareaActualizador(esperado);
            RegistroLogZalraRa.Marca("Actualizacion", "Tarea ZalraRaActualizador registrada: " + esperado);
            // The result comes from a fresh query after registration, because
            // RegistrarTareaActualizador does not inspect schtasks exit codes.
            return TareaActualizadorRegistrada();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Actualizacion", "No se pudo registrar tarea actualizador: " + ex.Message);
            return false;
        }
    }

    public static void LimpiarArchivosPendientesPublico()
    {
        // Public entry point for the same cleanup, which also triggers the obsolete-installer
        // sweep.
        LimpiarArchivosPendientes();
    }

    public static void LimpiarInstaladoresObsoletos()
    {
        var carpeta = CarpetaActualizaciones();
        if (!Directory.Exists(carpeta))
            return;

        // Paths are compared as full paths, ignoring case, so differently cased or relative forms
        // of the same file still count as protected.
        var protegidos = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The installer named in pending.json is kept, but only while that file still names it.
        var pendiente = ObtenerRutaInstaladorPendiente();
        if (!string.IsNullOrWhiteSpace(pendiente) && File.Exists(pendiente))
            protegidos.Add(Path.GetFullPath(pendiente));

        // Installers whose process is currently running are protected, so their executable is not
        // deleted mid-run.
        ProtegerInstaladoresEnEjecucion(protegidos);

        // The wildcard is wider than the prefixes. A file such as "Other-Setup-1.exe" passes the
        // glob but fails EsNombreInstalador and is ignored.
        var instaladores = Directory.GetFiles(carpeta, "*-Setup-*.exe")
            .Where(r => EsNombreInstalador(Path.GetFileName(r)))
            .ToArray();

        // The newest installer is kept even when nothing is queued, so one copy always remains
        // after a successful update.
        var rutaReciente = ResolverInstaladorMasReciente(instaladores);
        if (!string.IsNullOrWhiteSpace(rutaReciente))
            protegidos.Add(Path.GetFullPath(rutaReciente));

        var eliminados = 0;
        foreach (var ruta in instaladores)
        {
            if (protegidos.Contains(Path.GetFullPath(ruta)))
                continue;

            try
            {
                File.Delete(ruta);
                eliminados++;
            }
            catch
            {
                // En uso por setup u otro proceso: se reintenta en el siguiente ciclo.
            }
        }

        // Partial downloads are counted into the same total, so the log line reports both kinds of
        // removal.
        eliminados += LimpiarDescargasParcialesObsoletas(carpeta, protegidos);

        if (eliminados > 0)
            RegistroLogZalraRa.Info("Actualizacion", $"Instaladores obsoletos eliminados en Updates ({eliminados} archivos)");
    }

    public static string? ObtenerUltimoErrorCola()
    {
        if (!File.Exists(RutaUltimoError))
            return null;
        try
        {
            // Whitespace-only content is reported as no error, the same as a missing file.
            var txt = File.ReadAllText(RutaUltimoError, Encoding.UTF8).Trim();
            return string.IsNullOrWhiteSpace(txt) ? null : txt;
        }
        catch
        {
            return null;
        }
    }

    public static ResumenColaActualizacion ObtenerResumenColaActualizacion()
    {
        // HayCola needs both markers. The request details below are read from pending.json alone,
        // so the installer name and age can be filled while HayCola is false.
        var hay = HaySolicitudPendiente();
        var resumen = new ResumenColaActualizacion
        {
            HayCola = hay,
            InstalacionEnCurso = HayInstalacionEnCurso(),
            TareaRegistrada = TareaActualizadorRegistrada(),
            RutaScript = ResolverRutaScriptActualizador(),
            UltimoError = ObtenerUltimoErrorCola()
        };

        var solicitud = LeerSolicitudPendiente();
        if (solicitud != null)
        {
            resumen.NombreInstalador = string.IsNullOrWhiteSpace(solicitud.RutaInstalador)
                ? null
                : Path.GetFileName(solicitud.RutaInstalador);
            // If the timestamp does not parse, EdadCola and ColaObsoleta keep their defaults.
            if (DateTime.TryParse(solicitud.SolicitadoUtc, out var solicitadoUtc))
            {
                resumen.EdadCola = DateTime.UtcNow - solicitadoUtc.ToUniversalTime();
                // Strictly greater than 24 hours. A queue requested 25 hours ago is stale, and one
                // at 23 hours is not.
                resumen.ColaObsoleta = resumen.EdadCola > TtlColaObsoleta;
            }
        }

        return resumen;
    }

    /// <summary>
    /// Las colas más antiguas que el TTL se limpian para permitir un reintento.
    /// </summary>
    public static bool IntentarLimpiarColaObsoleta(out string? motivo)
    {
        // Needs a complete queue and a parseable timestamp. Any missing piece returns false and
        // leaves the files untouched.
        motivo = null;
        if (!HaySolicitudPendiente())
            return false;

        var solicitud = LeerSolicitudPendiente();
        if (solicitud == null || string.IsNullOrWhiteSpace(solicitud.SolicitadoUtc))
            return false;

        if (!DateTime.TryParse(solicitud.SolicitadoUtc, out var solicitadoUtc))
            return false;

        var edad = DateTime.UtcNow - solicitadoUtc.ToUniversalTime();
        // Same boundary as the summary: exactly 24 hours is not stale.
        if (edad <= TtlColaObsoleta)
            return false;

        // The hours are truncated by the cast, so an age of 30.9 hours is reported as "30 h".
        motivo = $"Cola obsoleta ({(int)edad.TotalHours} h) — limpiando para reintento";
        RegistroLogZalraRa.Aviso("Actualizacion", motivo);
        LimpiarArchivosPendientes();
        return true;
    }

    public static bool TryExtraerVersionDesdeNombreInstalador(string? rutaInstalador, out string version)
    {
        // Example: "C:\...\ZalraRa-Setup-2.4.1.exe" gives the name "ZalraRa-Setup-2.4.1", and
        // stripping the prefix leaves "2.4.1". "ZalraRa-Setup-.exe" leaves an empty version and
        // returns false.
        version = string.Empty;
        if (string.IsNullOrWhiteSpace(rutaInstalador))
            return false;
        var nombre = Path.GetFileNameWithoutExtension(rutaInstalador);
        if (string.IsNullOrWhiteSpace(nombre))
            return false;
        string? prefijo = PrefijosInstalador.FirstOrDefault(p => nombre.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        if (prefijo is null)
            return false;
        version = nombre[prefijo.Length..].Trim();
        return !string.IsNullOrWhiteSpace(version);
    }

    /// <summary>
    /// Limpia la cola si su versión ya está aplicada o si el manifiesto ofrece una versión más reciente.
    /// </summary>
    public static bool IntentarLimpiarColaRedundante(
        string? versionLocal,
        string? versionManifiesto,
        out string? motivo)
    {
        // Nothing is cleared while a setup holds the lock, so a running installation never loses
        // its queue files.
        motivo = null;
        if (!HaySolicitudPendiente())
            return false;
        if (HayInstalacionEnCurso())
            return false;

        // The queued version comes only from the installer's file name. An installer without a
        // recognized prefix or version leaves the queue alone.
        if (!TryExtraerVersionDesdeNombreInstalador(ObtenerRutaInstaladorPendiente(), out var versionCola))
            return false;

        // The queue is dropped when EsVersionRemotaMasReciente does not report the queued version
        // as newer than the local one. Example: local 2.4.1 and queue 2.4.1 are cleaned as already
        // applied.
        if (!GestorActualizaciones.EsVersionRemotaMasReciente(versionLocal, versionCola))
        {
            motivo =
                $"Cola v{versionCola} ya aplicada (local v{versionLocal}) — limpiando";
            RegistroLogZalraRa.Aviso("Actualizacion", motivo);
            LimpiarArchivosPendientes();
            return true;
        }

        // Second rule: the manifest names a different version that EsVersionRemotaMasReciente
        // reports as newer than the queued one. Example: queue 2.4.1 with manifest 2.5.0 is
        // cleaned as outdated, so the newer build can be queued.
        if (!string.IsNullOrWhiteSpace(versionManifiesto)
            && !string.Equals(versionCola.Trim(), versionManifiesto.Trim(), StringComparison.OrdinalIgnoreCase)
            && GestorActualizaciones.EsVersionRemotaMasReciente(versionCola, versionManifiesto))
        {
            motivo =
                $"Cola v{versionCola} desactualizada (manifiesto v{versionManifiesto}) — limpiando";
            RegistroLogZalraRa.Aviso("Actualizacion", motivo);
            LimpiarArchivosPendientes();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Retira la cola de instalación pendiente si existe.
    /// </summary>
    public static void LimpiarColaTrasSetupExitoso()
    {
        // Only a complete queue is cleared. A lone pending.json or apply.request stays.
        if (!HaySolicitudPendiente())
            return;

        RegistroLogZalraRa.Info("Instalacion", "Cola de actualización limpiada tras setup");
        LimpiarArchivosPendientes();
    }

    public static void GuardarEstadoPostActualizacion(bool adminActivo, bool ventanaVisible)
    {
        // When admin mode is off, any earlier state is removed instead, so the relaunch does not
        // restore stale settings.
        if (!adminActivo)
        {
            EliminarEstadoPostActualizacion();
            return;
        }
        var estado = new EstadoPostActualizacion
        {
            RestaurarAdminLocal = true,
            MostrarVentana = ventanaVisible,
            SolicitadoUtc = DateTime.UtcNow.ToString("O")
        };
        // Write failures are not caught here and reach the caller.
        File.WriteAllText(RutaEstadoPostActualizacion, JsonSerializer.Serialize(estado, OpcionesJson), Encoding.UTF8);
        RegistroLogZalraRa.Marca("Actualizacion",
            "Estado post-actualización guardado (ventana=" + (ventanaVisible ? "visible" : "bandeja") + ")");
    }

    public static EstadoPostActualizacion? ConsultarEstadoPostActualizacion()
        => LeerEstadoPostActualizacion(consumir: false);

    public static EstadoPostActualizacion? IntentarConsumirEstadoPostActualizacion()
        => LeerEstadoPostActualizacion(consumir: true);

    public static bool RelanzarMinimizadoSegunEstadoGuardado()
    {
        // Uses the non-consuming read, so the state file remains for a later
        // IntentarConsumirEstadoPostActualizacion.
        var estado = ConsultarEstadoPostActualizacion();
        // With no saved state, the tray is relaunched minimized. With state, it is minimized
        // unless MostrarVentana is true.
        if (estado is null)
            return true;
        return !estado.MostrarVentana;
    }

    /// <summary>
    /// Encola la instalación silenciosa y la dispara mediante la tarea programada con privilegios máximos.
    /// </summary>
    public static bool SolicitarInstalacion(string? rutaInstalador)
    {
        // Each early failure records a reason in last-error.txt, so status reporting can show why
        // nothing was queued.
        if (string.IsNullOrWhiteSpace(rutaInstalador) || !File.Exists(rutaInstalador))
        {
            GuardarUltimoErrorCola("Instalador inválido o no encontrado");
            return false;
        }

        if (!AsegurarTareaActualizador())
        {
            // Distinguishes a missing script beside the tray from a task that could not be
            // registered or confirmed.
            var motivo = ResolverRutaScriptActualizador() is null
                ? "Falta actualizar-silencioso.cmd junto a la bandeja"
                : "Tarea ZalraRaActualizador no disponible";
            GuardarUltimoErrorCola(motivo);
            RegistroLogZalraRa.Aviso("Actualizacion", motivo);
            return false;
        }

        var rutaCompleta = Path.GetFullPath(rutaInstalador);
        // The Zone.Identifier stream is removed before queuing, so Windows does not treat the
        // downloaded installer as coming from the web.
        QuitarMarcaDeWeb(rutaCompleta);

        var solicitud = new SolicitudInstalacionPendiente
        {
            RutaInstalador = rutaCompleta,
            SolicitadoUtc = DateTime.UtcNow.ToString("O")
        };
        // pending.json is written before apply.request, so the pair HaySolicitudPendiente requires
        // is completed only after the request data is on disk.
        File.WriteAllText(RutaPending, JsonSerializer.Serialize(solicitud, OpcionesJson), Encoding.UTF8);
        File.WriteAllText(RutaApplyRequest, DateTime.UtcNow.ToString("O"), Encoding.UTF8);

        RegistroLogZalraRa.Marca("Instalacion", "Cola instalación: " + Path.GetFileName(rutaCompleta));

        // If /Run fails, the queue files are removed rather than left without a running task.
        // DispararTareaActualizador has already recorded the reason.
        if (!DispararTareaActualizador())
        {
            LimpiarArchivosPendientes();
            return false;
        }

        LimpiarUltimoErrorCola();
        return true;
    }

    public static bool DispararTareaActualizador()
    {
        try
        {
            var resultado = AyudaProcesoSilencioso.Ejecutar(
                "schtasks.exe",
                $"/Run /TN \"{NombreTareaActualizador}\"",
                TimeSpan.FromSeconds(8));
            if (resultado.CodigoSalida != 0)
            {
                // Prefers stderr for the recorded message and falls back to stdout when stderr is
                // blank.
                var detalle = string.IsNullOrWhiteSpace(resultado.StdErr)
                    ? resultado.StdOut
                    : resultado.StdErr;
                var msg = $"schtasks /Run falló (exit={resultado.CodigoSalida}): {detalle.Trim()}";
                GuardarUltimoErrorCola(msg);
                RegistroLogZalraRa.Aviso("Actualizacion", msg);
            }
            else
            {
                // A successful start clears any earlier error, so the status no longer shows it.
                LimpiarUltimoErrorCola();
            }

            return resultado.CodigoSalida == 0;
        }
        catch (Exception ex)
        {
            GuardarUltimoErrorCola("DispararTareaActualizador: " + ex.Message);
            RegistroLogZalraRa.Aviso("Actualizacion", "DispararTareaActualizador: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Ejecuta en silencio el instalador pendiente bajo un bloqueo exclusivo.
    /// </summary>
    public static bool EjecutarInstalacionPendiente()
    {
        // Returns false without touching the lock when no complete queue exists.
        if (!HaySolicitudPendiente())
            return false;

        // A null result means the lock file exists and could not be cleared as orphaned, or it
        // could not be created at all.
        var cerrojo = IntentarAdquirirBloqueoInstalacion();
        if (cerrojo == null)
            return false;

        try
        {
            // Read or parse exceptions are not caught here and reach the caller, but the finally
            // block still releases and deletes the lock.
            var json = File.ReadAllText(RutaPending, Encoding.UTF8);
            var solicitud = JsonSerializer.Deserialize<SolicitudInstalacionPendiente>(json, OpcionesJson);
            if (solicitud == null || string.IsNullOrWhiteSpace(solicitud.RutaInstalador))
            {
                LimpiarArchivosPendientes();
                return false;
            }

            // Solo se ejecuta un instalador de la carpeta Updates; otra ruta en la cola se descarta.
            if (!File.Exists(solicitud.RutaInstalador)
                || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(solicitud.RutaInstalador)),
                    Path.GetFullPath(CarpetaActualizaciones()), StringComparison.OrdinalIgnoreCase))
            {
                // A missing installer, or one outside the Updates folder, discards the whole queue
                // instead of retrying it.
                LimpiarArchivosPendientes();
                return false;
            }

            // Removed again at run time, in case the file regained the mark after being queued.
            QuitarMarcaDeWeb(solicitud.RutaInstalador);
            var ok = LanzarSetupSinElevacion(solicitud.RutaInstalador);
            if (ok)
            {
                LimpiarArchivosPendientes();
                LimpiarUltimoErrorCola();
            }
            else
            {
                // Keeps a specific reason already written by LanzarSetupSinElevacion, such as a
                // timeout or exit code, and uses the generic text only when no error file exists.
                var motivo = ObtenerUltimoErrorCola() ?? "Setup silencioso falló — se conserva cola para reintento";
                GuardarUltimoErrorCola(motivo);
                RegistroLogZalraRa.Aviso("Actualizacion", motivo);
                // apply.request is recreated if it went missing, so the queue stays complete and
                // HaySolicitudPendiente allows a retry.
                if (!File.Exists(RutaApplyRequest))
                    File.WriteAllText(RutaApplyRequest, DateTime.UtcNow.ToString("O"));
            }

            return ok;
        }
        finally
        {
            // The stream is disposed before the delete, because the file was opened with
            // FileShare.None and cannot be deleted while the handle is held.
            cerrojo.Dispose();
            try
            {
                File.Delete(RutaBloqueo);
            }
            catch
            {
                // ignorado
            }
        }
    }

    public static string GenerarXmlTareaActualizador(string rutaScriptCmd)
    {
        // The path is XML-escaped before it goes into Command, so characters such as "&" or "<" in
        // the folder name do not break the task XML.
        var comando = System.Security.SecurityElement.Escape(rutaScriptCmd);

        // Sin <Triggers>: se dispara explícitamente desde la app cuando hay cola pendiente.
        return $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <Triggers />
  <Principals>
    <Principal id=""Author"">
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <AllowHardTerminate>true</AllowHardTerminate>
    <Hidden>true</Hidden>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>{comando}</Command>
    </Exec>
  </Actions>
</Task>";
    }

    /// <summary>
    /// Registra la tarea programada que inicia <c>actualizar-silencioso.cmd</c>.
    /// </summary>
    public static void RegistrarTareaActualizador(string rutaScriptCmd)
    {
        var xml = GenerarXmlTareaActualizador(rutaScriptCmd);
        // A fixed file name in the temp folder, overwritten on each registration and deleted in
        // the finally block.
        var tempXml = Path.Combine(Path.GetTempPath(), "ZalraRaActualizador.xml");

        try
        {
            // Encoding.Unicode writes UTF-16, which matches the encoding declared in the XML
            // header.
            File.WriteAllText(tempXml, xml, Encoding.Unicode);
            // Deleting first makes registration a full replacement. Exit codes of both calls are
            // discarded, so callers confirm the result with a query.
            EjecutarSchtasks($"/Delete /TN \"{NombreTareaActualizador}\" /F");
            EjecutarSchtasks($"/Create /TN \"{NombreTareaActualizador}\" /XML \"{tempXml}\" /F");
        }
        finally
        {
            try
            {
                File.Delete(tempXml);
            }
            catch
            {
                // ignorado
            }
        }
    }

    public static void EliminarTareaActualizador()
    {
        EjecutarSchtasks($"/Delete /TN \"{NombreTareaActualizador}\" /F");
    }

    private static bool LanzarSetupSinElevacion(string rutaInstalador)
    {
        Process? proceso = null;
        try
        {
            // The helper may return null, which is treated like a failed start and recorded.
            proceso = AyudaProcesoSilencioso.Iniciar(rutaInstalador, ArgumentosInnoSilenciosos);

            if (proceso == null)
            {
                GuardarUltimoErrorCola("No se pudo iniciar el instalador silencioso");
                return false;
            }

            RegistroLogZalraRa.Marca("Instalacion", $"Ejecutando setup silencioso PID {proceso.Id}");

            // Waits at most 15 minutes. On timeout, the whole process tree is killed so that child
            // processes of the setup do not keep running.
            if (!proceso.WaitForExit((int)TimeSpan.FromMinutes(15).TotalMilliseconds))
            {
                GuardarUltimoErrorCola("Timeout esperando instalador silencioso (15 min)");
                RegistroLogZalraRa.Aviso("Actualizacion", "Timeout esperando instalador silencioso");
                try
                {
                    proceso.Kill(entireProcessTree: true);
                }
                catch
                {
                    // ignorado
                }

                return false;
            }

            // A nonzero exit code is recorded as the queue error, and the caller keeps the queue
            // for a retry.
            if (proceso.ExitCode != 0)
            {
                var motivo = $"Setup terminó con código {proceso.ExitCode}";
                GuardarUltimoErrorCola(motivo);
                RegistroLogZalraRa.Marca("Instalacion", motivo);
                return false;
            }

            RegistroLogZalraRa.Marca("Instalacion", "Setup completado — relanzando bandeja");
            // A two-second pause before relaunching the tray after a successful setup.
            Thread.Sleep(2000);
            // Reads the saved window state without consuming it. Missing state relaunches the tray
            // minimized.
            GestorInicioWindows.RelanzarBandejaPostActualizacion(RelanzarMinimizadoSegunEstadoGuardado());
            return true;
        }
        catch (Exception ex)
        {
            GuardarUltimoErrorCola("Error lanzando setup: " + ex.Message);
            RegistroLogZalraRa.Aviso("Actualizacion", "Error lanzando setup: " + ex.Message);
            return false;
        }
        finally
        {
            // Disposed on every path, including timeout and exceptions.
            proceso?.Dispose();
        }
    }

    private static bool HayProcesoSetupEnEjecucion()
    {
        try
        {
            // Each Process object is disposed in its own finally block. An exception while
            // enumerating ends the scan and reports no setup running.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (EsNombreInstalador(p.ProcessName))
                        return true;
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
        catch
        {
            // ignorado
        }

        return false;
    }

    private static bool IntentarLimpiarBloqueoHuerfano(out string? motivo)
    {
        // A lock counts as orphaned only if it exists, no process with an installer name runs, and
        // its last write is at least two minutes old.
        motivo = null;
        if (!File.Exists(RutaBloqueo))
            return false;
        if (HayProcesoSetupEnEjecucion())
            return false;

        DateTime ultimaEscritura;
        try
        {
            ultimaEscritura = File.GetLastWriteTimeUtc(RutaBloqueo);
        }
        catch
        {
            return false;
        }

        // Example: a lock written 5 minutes ago with no setup process is deleted and logged as "5
        // min". One written 1 minute ago is kept.
        var edad = DateTime.UtcNow - ultimaEscritura;
        if (edad < GraciaBloqueoInstalacion)
            return false;

        try
        {
            File.Delete(RutaBloqueo);
            motivo = $"apply.lock huérfano eliminado (sin setup activo, {edad.TotalMinutes:F0} min)";
            RegistroLogZalraRa.Aviso("Actualizacion", motivo);
            return true;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Actualizacion", "No se pudo eliminar apply.lock: " + ex.Message);
            return false;
        }
    }

    private static FileStream? IntentarAdquirirBloqueoInstalacion()
    {
        // At most two attempts. CreateNew fails when the file already exists, and only the first
        // failure may clear an orphaned lock and retry.
        for (var intento = 0; intento < 2; intento++)
        {
            try
            {
                return new FileStream(RutaBloqueo, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            }
            catch when (intento == 0)
            {
                // If no orphan was removed, the lock is held by a live or recent run and
                // acquisition gives up.
                if (IntentarLimpiarBloqueoHuerfano(out _))
                    continue;
                return null;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    private static SolicitudInstalacionPendiente? LeerSolicitudPendiente()
    {
        if (!File.Exists(RutaPending))
            return null;
        try
        {
            var json = File.ReadAllText(RutaPending, Encoding.UTF8);
            // Same tolerant read as ObtenerRutaInstaladorPendiente, but it returns the whole
            // request and does not check the path.
            return JsonSerializer.Deserialize<SolicitudInstalacionPendiente>(json, OpcionesJson);
        }
        catch
        {
            return null;
        }
    }

    private static void GuardarUltimoErrorCola(string? mensaje)
    {
        // Blank messages are ignored, so an empty reason never replaces an existing one.
        if (string.IsNullOrWhiteSpace(mensaje))
            return;
        try
        {
            // The text is trimmed on write and on read. Write failures are swallowed so that error
            // reporting never throws.
            Directory.CreateDirectory(CarpetaActualizaciones());
            File.WriteAllText(RutaUltimoError, mensaje.Trim(), Encoding.UTF8);
        }
        catch
        {
            // ignorado
        }
    }

    private static void LimpiarUltimoErrorCola()
    {
        try
        {
            if (File.Exists(RutaUltimoError))
                File.Delete(RutaUltimoError);
        }
        catch
        {
            // ignorado
        }
    }

    private static void QuitarMarcaDeWeb(string rutaArchivo)
    {
        try
        {
            // Windows stores the download origin in this alternate data stream of the file.
            var streamZone = rutaArchivo + ":Zone.Identifier";
            if (File.Exists(streamZone))
                File.Delete(streamZone);
        }
        catch
        {
            // ignorado
        }
    }

    private static void LimpiarArchivosPendientes()
    {
        try
        {
            // Each file is deleted in its own try block, so a failure on apply.request does not
            // stop the removal of pending.json.
            if (File.Exists(RutaApplyRequest))
                File.Delete(RutaApplyRequest);
        }
        catch
        {
            // ignorado
        }

        try
        {
            if (File.Exists(RutaPending))
                File.Delete(RutaPending);
        }
        catch
        {
            // ignorado
        }

        // Runs after pending.json is gone, so the previously queued installer is no longer
        // protected as pending and is deleted unless it is running or the newest.
        LimpiarInstaladoresObsoletos();
    }

    private static void ProtegerInstaladoresEnEjecucion(System.Collections.Generic.HashSet<string> protegidos)
    {
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (!EsNombreInstalador(p.ProcessName))
                        continue;

                    // MainModule can throw for processes this user cannot inspect. The inner block
                    // has no catch, so such an exception ends the whole scan and keeps only the
                    // paths added so far.
                    var ruta = p.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(ruta))
                        protegidos.Add(Path.GetFullPath(ruta));
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
        catch
        {
            // ignorado
        }
    }

    private static string? ResolverInstaladorMasReciente(string[] rutas)
    {
        if (rutas.Length == 0)
            return null;

        string? mejorRuta = null;
        // The initial value is never compared, because the first parseable file is taken
        // unconditionally through the null check on mejorRuta.
        var mejorVersion = "0.0.0.0";
        foreach (var ruta in rutas)
        {
            if (!TryExtraerVersionDesdeNombreInstalador(ruta, out var v) || string.IsNullOrWhiteSpace(v))
                continue;
            // A candidate replaces the current best when EsVersionRemotaMasReciente reports its
            // version as newer. Example: with 2.4.1 and 2.5.0, the 2.5.0 file wins if it is
            // reported newer.
            if (mejorRuta == null || GestorActualizaciones.EsVersionRemotaMasReciente(mejorVersion, v))
            {
                mejorRuta = ruta;
                mejorVersion = v.Trim();
            }
        }

        if (mejorRuta != null)
            return mejorRuta;

        // Fallback when no file name yields a version: the installer with the latest write time
        // wins. Files whose timestamp cannot be read are skipped.
        DateTime? mejorFecha = null;
        foreach (var ruta in rutas)
        {
            try
            {
                var escritura = File.GetLastWriteTimeUtc(ruta);
                if (mejorFecha is null || escritura > mejorFecha)
                {
                    mejorFecha = escritura;
                    mejorRuta = ruta;
                }
            }
            catch
            {
                // ignorado
            }
        }

        return mejorRuta;
    }

    private static int LimpiarDescargasParcialesObsoletas(string carpeta, System.Collections.Generic.HashSet<string> protegidos)
    {
        var eliminados = 0;
        foreach (var parcial in Directory.GetFiles(carpeta, "*.partial"))
        {
            // Strips the suffix to get the target path, so "ZalraRa-Setup-2.5.0.exe.partial" maps
            // to "ZalraRa-Setup-2.5.0.exe".
            var destino = parcial[..^".partial".Length];
            // A partial download whose target is protected is kept at any age.
            if (protegidos.Contains(Path.GetFullPath(destino)))
                continue;
            try
            {
                // Partial downloads written within the last 30 minutes are kept, since a download
                // may still be writing them.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(parcial) < TimeSpan.FromMinutes(30))
                    continue;
                File.Delete(parcial);
                eliminados++;
            }
            catch
            {
                // ignorado
            }
        }

        return eliminados;
    }

    private static EstadoPostActualizacion? LeerEstadoPostActualizacion(bool consumir)
    {
        if (!File.Exists(RutaEstadoPostActualizacion))
            return null;
        try
        {
            var json = File.ReadAllText(RutaEstadoPostActualizacion, Encoding.UTF8);
            var estado = JsonSerializer.Deserialize<EstadoPostActualizacion>(json, OpcionesJson);
            // A missing or unparseable timestamp discards the state only when consuming. A plain
            // query leaves the file in place.
            if (estado is null || string.IsNullOrWhiteSpace(estado.SolicitadoUtc))
            {
                if (consumir)
                    EliminarEstadoPostActualizacion();
                return null;
            }
            if (!DateTime.TryParse(estado.SolicitadoUtc, out var solicitadoUtc))
            {
                if (consumir)
                    EliminarEstadoPostActualizacion();
                return null;
            }
            // Expired state is deleted even on a non-consuming query. Example: state saved 20
            // minutes ago is past the 15-minute limit and is gone.
            if (DateTime.UtcNow - solicitadoUtc.ToUniversalTime() > TtlEstadoPostActualizacion)
            {
                EliminarEstadoPostActualizacion();
                RegistroLogZalraRa.Aviso("Actualizacion", "Estado post-actualización expirado");
                return null;
            }
            // Consuming deletes the file after the checks pass, so a second consumer gets null.
            if (consumir)
            {
                EliminarEstadoPostActualizacion();
                RegistroLogZalraRa.Marca("Actualizacion",
                    "Estado post-actualización consumido (ventana=" + (estado.MostrarVentana ? "visible" : "bandeja") + ")");
            }
            return estado;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Actualizacion", "Error leyendo estado post-actualización: " + ex.Message);
            // A read or parse error removes the file only when consuming.
            if (consumir)
                EliminarEstadoPostActualizacion();
            return null;
        }
    }

    private static void EliminarEstadoPostActualizacion()
    {
        try
        {
            if (File.Exists(RutaEstadoPostActualizacion))
                File.Delete(RutaEstadoPostActualizacion);
        }
        catch
        {
            // ignorado
        }
    }

    private static void EjecutarSchtasks(string argumentos)
    {
        // The exit code and output are discarded, so callers that need confirmation must query
        // afterwards.
        AyudaProcesoSilencioso.Ejecutar(
            "schtasks.exe",
            argumentos,
            TimeSpan.FromSeconds(8));
    }

    private static bool RutaTareaActualizadorCoincide(string rutaScriptEsperada)
    {
        // Combines the verbose query and the path match. A missing task yields false.
        var salida = ObtenerSalidaTareaActualizadorVerbose();
        return !string.IsNullOrWhiteSpace(salida) && RutaTareaCoincideEnSalida(salida, rutaScriptEsperada);
    }

    private static bool RutaTareaCoincideEnSalida(string salida, string rutaScriptEsperada)
    {
        var esperado = Path.GetFullPath(rutaScriptEsperada);
        // A plain substring test over the whole listing, case-insensitive, against the fully
        // qualified script path.
        return salida.Contains(esperado, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TareaMarcadaOcultaEnSalida(string salida)
    {
        // The first line starting with "Hidden:" or "Oculta:" decides the result, which covers
        // English and Spanish schtasks output.
        var lineas = salida.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var linea in lineas)
        {
            var txt = linea.Trim();
            if (!txt.StartsWith("Hidden:", StringComparison.OrdinalIgnoreCase)
                && !txt.StartsWith("Oculta:", StringComparison.OrdinalIgnoreCase))
                continue;
            var partes = txt.Split(':', 2);
            var valor = partes.Length > 1 ? partes[1].Trim() : txt;
            // Only these negative values mean not hidden, covering English, Spanish and Portuguese
            // forms. Any other value counts as hidden.
            if (valor.Equals("No", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("False", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("Não", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("Nao", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        // With no such line, the task is reported as not hidden, which makes
        // AsegurarTareaActualizador re-register it.
        return false;
    }

    private static string? ObtenerSalidaTareaActualizadorVerbose()
    {
        // LIST format with /V prints one "Field: value" pair per line. TareaMarcadaOcultaEnSalida
        // parses these lines, and the path match searches them.
        var resultado = AyudaProcesoSilencioso.Ejecutar(
            "schtasks.exe",
            $"/Query /TN \"{NombreTareaActualizador}\" /FO LIST /V",
            TimeSpan.FromSeconds(8));
        return resultado.CodigoSalida != 0 ? null : resultado.StdOut;
    }
}
