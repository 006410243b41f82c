/*
 * Runs WireGuard tunnel actions (install, start, stop, uninstall) either inside the current
 * process or by handing them to an elevated service through files in a shared folder under the
 * common application data folder. The client side (SolicitarYEsperarAsync) writes a JSON request
 * plus a marker file, makes sure the service is running, then polls for a result file. The service
 * side (EjecutarSolicitudPendiente) claims a lock file, checks the request, runs
 * EjecutarAccionLocal and writes the result before deleting the request files. If the process is
 * already the service or SYSTEM, the action runs inline with no files involved. Signal files older
 * than a limit are treated as leftovers of an interrupted operation and deleted.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Operaciones de túnel WireGuard elevadas vía cola en disco + servicio <c>ZalraRaServicio</c> (sin UAC emergente en solicitudes normales).
/// </summary>
public static class GestorTunelElevado
{
    /// <summary>
    /// The JSON file carries the request and the request file is only a marker. A request counts as
    /// pending only while both exist.
    /// </summary>
    private const string NombrePending = "tunnel.json";
    private const string NombreRequest = "tunnel.request";
    private const string NombreResult = "tunnel.result";
    private const string NombreBloqueo = "tunnel.lock";

    /// <summary>
    /// Both the writer and the reader use these options, so the camelCase property names match on
    /// each side of the exchange.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>Evita superponer Arranques/Paradas si el usuario pulsa varias veces.</summary>
    private static readonly SemaphoreSlim ColaSolicitudes = new(1, 1);

    /// <summary>
    /// The folder is created on every call. Because each path property below goes through here,
    /// reading any path also ensures the folder exists.
    /// </summary>
    public static string CarpetaTunelesElevados()
    {
        string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraRa", "Tunnels");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>
    /// These paths are recomputed on each access, so each access also runs CreateDirectory.
    /// </summary>
    private static string RutaPending => Path.Combine(CarpetaTunelesElevados(), NombrePending);
    private static string RutaRequest => Path.Combine(CarpetaTunelesElevados(), NombreRequest);
    private static string RutaResult => Path.Combine(CarpetaTunelesElevados(), NombreResult);
    private static string RutaBloqueo => Path.Combine(CarpetaTunelesElevados(), NombreBloqueo);

    /// <summary>
    /// The client writes the JSON before the marker. When both are present, the JSON write has
    /// already returned.
    /// </summary>
    public static bool HaySolicitudPendiente() =>
        File.Exists(RutaRequest) && File.Exists(RutaPending);

    /// <summary>
    /// Stale files are removed first, so a lock or request left by a crashed service stops
    /// reporting "busy" once it is older than the limit.
    /// </summary>
    public static bool HayOperacionEnCurso()
    {
        LimpiarSenalesObsoletas();
        return File.Exists(RutaBloqueo) || HaySolicitudPendiente();
    }

    /// <summary>Elimina señales de operaciones interrumpidas (servicio caído a mitad).</summary>
    public static void LimpiarSenalesObsoletas(TimeSpan? maxEdad = null)
    {
        // With the 3-minute default, a lock file last written 4 minutes ago is deleted and one
        // written 1 minute ago is kept.
        var limite = maxEdad ?? TimeSpan.FromMinutes(3);
        LimpiarArchivoSiAntiguo(RutaRequest, limite);
        LimpiarArchivoSiAntiguo(RutaPending, limite);
        LimpiarArchivoSiAntiguo(RutaBloqueo, limite);
        LimpiarArchivoSiAntiguo(RutaResult, limite);
        // This lock lives one level above the Tunnels folder, directly under the ZalraRa folder in
        // common application data.
        LimpiarArchivoSiAntiguo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraRa", "tunnel-op.lock"),
            limite);
    }

    private static void LimpiarArchivoSiAntiguo(string ruta, TimeSpan maxEdad)
    {
        // A missing file is simply skipped.
        if (!File.Exists(ruta)) return;
        try
        {
            // Any error, such as a file held open by another process, is swallowed so the
            // remaining files are still checked.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(ruta) > maxEdad)
                File.Delete(ruta);
        }
        catch { /* ignorar */ }
    }

    /// <summary>Indica si este proceso es ZalraRaServicio o corre como SYSTEM.</summary>
    public static bool EjecutandoComoServicioWindows()
    {
        // Matches either a process name containing the service name (case-insensitive) or the
        // SYSTEM account name.
        if (Process.GetCurrentProcess().ProcessName.Contains("ZalraRa.Servicio", StringComparison.OrdinalIgnoreCase))
            return true;
        return Environment.UserName.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Indica si este proceso ya tiene privilegios administrativos (para evitar RunAs anidado).</summary>
    public static bool ProcesoTieneTokenElevado()
    {
        // The service is treated as elevated without inspecting its token.
        if (EjecutandoComoServicioWindows())
            return true;
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // Under UAC a filtered administrator token is not in the Administrator role, so a
            // non-elevated admin session returns false here. Any failure to read the identity also
            // returns false.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Solicita elevación al <c>ZalraRaServicio</c> y espera resultado (timeout 45 s, reintento 1 vez).
    /// </summary>
    public static async Task<bool> SolicitarYEsperarAsync(
        string nombreInterfaz,
        string rutaConf,
        AccionTunelElevado accion,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // Si ya corre como servicio de Windows, ejecutamos de forma directa y evitamos UAC
        if (EjecutandoComoServicioWindows())
        {
            // The inline path skips the semaphore and the file exchange entirely.
            bool okInline = EjecutarAccionLocal(nombreInterfaz, rutaConf, accion, out string msgInline);
            if (okInline)
                RegistroLogZalraRa.Info("Tunel", $"Elevado inline OK: {msgInline}");
            else
                RegistroLogZalraRa.Error("Tunel", $"Elevado inline falló: {msgInline}");
            // The result is logged above and returned directly, with no retry.
            return okInline;
        }

        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take. Concurrent callers in this process run one after another.
        await ColaSolicitudes.WaitAsync(ct);
        try
        {
            // The limit applies per attempt. With the 45 s default and two attempts, waiting for
            // results alone can take about 90 s, plus the 2 s gap and any service-start delays.
            TimeSpan limite = timeout ?? TimeSpan.FromSeconds(45);
            int maxIntentos = 2;
            for (int intento = 1; intento <= maxIntentos; intento++)
            {
                // The request is rebuilt on every attempt, so the retry carries a fresh timestamp.
                var solicitud = new SolicitudTunelElevado
                {
                    NombreInterfaz = nombreInterfaz,
                    RutaConf = rutaConf,
                    Accion = AccionAString(accion),
                    SolicitadoUtc = DateTime.UtcNow.ToString("O")
                };

                // Deleting the previous result first keeps the polling loop from returning the
                // outcome of an earlier request.
                try { if (File.Exists(RutaResult)) File.Delete(RutaResult); }
                catch { /* ignorar */ }

                // The JSON is written before the marker to match the order HaySolicitudPendiente
                // relies on.
                File.WriteAllText(RutaPending, JsonSerializer.Serialize(solicitud, OpcionesJson), Encoding.UTF8);
                File.WriteAllText(RutaRequest, DateTime.UtcNow.ToString("O"), Encoding.UTF8);

                RegistroLogZalraRa.Info("Tunel", $"Solicitud elevada {accion} para {nombreInterfaz} (intento {intento})");

                // The first step starts the installed service through ArrancarSiInstalado and
                // waits 1.5 s.
                if (!GestorServicioWindows.EstaEnEjecucion() && GestorServicioWindows.EstaInstalado())
                {
                    GestorServicioWindows.ArrancarSiInstalado();
                    await Task.Delay(1500, ct);
                }

                // If the service is still not running, Iniciar is called with UAC allowed and
                // waits another 2.5 s.
                if (!GestorServicioWindows.EstaEnEjecucion() && GestorServicioWindows.EstaInstalado())
                {
                    GestorServicioWindows.Iniciar(permitirUac: true);
                    await Task.Delay(2500, ct);
                }

                // When the service is not running, the request files are removed so no later run
                // of the service acts on a request nobody is waiting for. This returns without
                // trying again.
                if (!GestorServicioWindows.EstaEnEjecucion())
                {
                    LimpiarSolicitud();
                    RegistroLogZalraRa.Aviso("Tunel", "ZalraRaServicio no RUNNING; sin UAC automatico");
                    return false;
                }

                // Polls every 400 ms until the deadline. A 45 s limit gives roughly 112 checks.
                DateTime fin = DateTime.UtcNow + limite;
                while (DateTime.UtcNow < fin)
                {
                    ct.ThrowIfCancellationRequested();

                    if (File.Exists(RutaResult))
                    {
                        try
                        {
                            string textoR = await File.ReadAllTextAsync(RutaResult, ct);
                            // A result that cannot be read or parsed (for example, one still being
                            // written) is caught and retried on the next tick. A null result also
                            // keeps the loop going.
                            var resultado = JsonSerializer.Deserialize<ResultadoTunelElevado>(textoR, OpcionesJson);
                            if (resultado != null)
                            {
                                if (resultado.Ok)
                                    RegistroLogZalraRa.Info("Tunel", $"Elevado OK: {resultado.Mensaje}");
                                else
                                    RegistroLogZalraRa.Error("Tunel", $"Elevado falló: {resultado.Mensaje}");
                                // The first readable result ends the whole call. A failed result
                                // is returned as false without a retry.
                                return resultado.Ok;
                            }
                        }
                        catch { /* resultado ilegible */ }
                    }

                    await Task.Delay(400, ct);
                }

                // On timeout the request and lock files are removed, so the next attempt or the
                // next caller starts from a clean folder.
                RegistroLogZalraRa.Aviso("Tunel", $"Timeout esperando servicio ({limite.TotalSeconds}s) para {nombreInterfaz} (intento {intento})");
                LimpiarSolicitud();
                try
                {
                    if (File.Exists(RutaBloqueo))
                        File.Delete(RutaBloqueo);
                }
                catch { /* ignorar */ }

                // The 2 s pause happens only between attempts, not after the last one.
                if (intento < maxIntentos)
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }

            return false;
        }
        finally
        {
            // The release runs on every exit path, including cancellation inside the loop.
            ColaSolicitudes.Release();
        }
    }

    /// <summary>
    /// Procesa la solicitud pendiente mientras <c>ZalraRaServicio</c> tiene permisos elevados.
    /// </summary>
    public static bool EjecutarSolicitudPendiente()
    {
        // Service side. Returns false immediately when only one of the two request files exists.
        if (!HaySolicitudPendiente())
            return false;

        FileStream? bloqueo = null;
        try
        {
            // CreateNew fails if the lock already exists, so only one processor handles a request
            // at a time. The request files are left in place for a later pass.
            bloqueo = new FileStream(RutaBloqueo, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch
        {
            return false;
        }

        try
        {
            // A read or parse failure goes to the catch below, which writes a failed result so the
            // client stops waiting.
            string texto = File.ReadAllText(RutaPending, Encoding.UTF8);
            var sol = JsonSerializer.Deserialize<SolicitudTunelElevado>(texto, OpcionesJson);
            // An invalid request still gets a result file, so the waiting client sees a failure
            // instead of a timeout.
            if (sol == null || string.IsNullOrWhiteSpace(sol.NombreInterfaz))
            {
                EscribirResultado(false, "Solicitud de túnel inválida");
                LimpiarSolicitud();
                return false;
            }

            // El .conf de una solicitud en disco solo se acepta dentro de las carpetas de túneles
            // del programa (Tunnels o tuneles).
            if (!string.IsNullOrWhiteSpace(sol.RutaConf)
                && !new[] { CarpetaTunelesElevados(), AlmacenConfiguracion.CarpetaTuneles() }.Any(carpeta => string.Equals(
                    Path.GetDirectoryName(Path.GetFullPath(sol.RutaConf)), Path.GetFullPath(carpeta), StringComparison.OrdinalIgnoreCase)))
            {
                // Reached when a non-empty path's parent directory matches neither tunnel folder.
                // Only the direct parent is compared, so a .conf in a subfolder of Tunnels is
                // rejected.
                EscribirResultado(false, "Ruta de .conf no válida");
                LimpiarSolicitud();
                return false;
            }

            // Missing or unrecognized action text becomes Instalar.
            AccionTunelElevado accion = ParsearAccion(sol.Accion);
            bool ok = EjecutarAccionLocal(sol.NombreInterfaz, sol.RutaConf, accion, out string msg);
            // The result is written before the request files are removed, and the client polls for
            // the result.
            EscribirResultado(ok, msg);
            LimpiarSolicitud();
            return ok;
        }
        catch (Exception ex)
        {
            // Any exception is turned into a failed result carrying the exception message.
            EscribirResultado(false, ex.Message);
            LimpiarSolicitud();
            return false;
        }
        finally
        {
            // The stream is closed before the file is deleted, so the next request can create the
            // lock again.
            bloqueo.Dispose();
            try { File.Delete(RutaBloqueo); }
            catch { /* ignorar */ }
        }
    }

    /// <summary>Ejecuta en este proceso la acción de túnel (instalar, arrancar, parar o desinstalar el servicio de túnel).</summary>
    public static bool EjecutarAccionLocal(string nombreInterfaz, string rutaConf, AccionTunelElevado accion, out string mensaje)
    {
        mensaje = "";
        // The name must be 1–32 characters from letters, digits and _ = + . -. For example, "wg0"
        // passes and "wg 0" fails. The name is then inserted into sc and wireguard.exe arguments.
        if (string.IsNullOrEmpty(nombreInterfaz) || !Regex.IsMatch(nombreInterfaz, @"^[A-Za-z0-9_=+.\-]{1,32}$"))
        {
            mensaje = "Nombre de interfaz no válido";
            return false;
        }
        // The .conf path is wrapped in double quotes when passed to /installtunnelservice, so a
        // path containing a quote is refused. A null path is allowed.
        if (rutaConf != null && rutaConf.Contains('"'))
        {
            mensaje = "Ruta de .conf no válida";
            return false;
        }

        string exe = GestorTunelWireGuard.ObtenerRutaWireGuard();
        if (string.IsNullOrEmpty(exe))
        {
            mensaje = "wireguard.exe no encontrado";
            return false;
        }

        // Runs before every action, including uninstall.
        GestorTunelWireGuard.AsegurarServicioWireGuard();

        switch (accion)
        {
            // Start needs an already installed tunnel service and never installs one.
            case AccionTunelElevado.Arrancar:
                if (!GestorTunelWireGuard.ServicioTunelInstalado(nombreInterfaz))
                {
                    mensaje = "Servicio de túnel no instalado";
                    return false;
                }
                // The service's binary path is corrected only when the resolved .conf file
                // actually exists.
                rutaConf = GestorTunelWireGuard.AsegurarRutaConfServicioExistente(nombreInterfaz, rutaConf);
                if (!string.IsNullOrWhiteSpace(rutaConf) && File.Exists(rutaConf))
                    GestorTunelWireGuard.CorregirBinPathServicioTunel(nombreInterfaz, rutaConf);

                // The tunnel's service name is WireGuardTunnel$ followed by the interface name.
                // The poll waits up to 20 × 500 ms, about 10 s.
                int scStart = GestorTunelWireGuard.EjecutarScConLog($"start WireGuardTunnel${nombreInterfaz}");
                for (int i = 0; i < 20; i++)
                {
                    if (GestorTunelWireGuard.TunelEnEjecucion(nombreInterfaz))
                    {
                        mensaje = $"sc start código {scStart}, RUNNING";
                        return true;
                    }
                    Thread.Sleep(500);
                }
                // On failure the message combines the sc exit code with the services' state,
                // flattened onto one line.
                mensaje = $"sc start código {scStart}; {GestorTunelWireGuard.DescribirEstadoServicios(nombreInterfaz).Replace('\n', ' ')}";
                return false;

            case AccionTunelElevado.Desinstalar:
                {
                    // Success is judged only by a zero exit code from wireguard.exe.
                    int codigoDesinstalar = EjecutarWireGuard(exe, $"/uninstalltunnelservice \"{nombreInterfaz}\"");
                    mensaje = $"uninstall código {codigoDesinstalar}";
                    return codigoDesinstalar == 0;
                }

            case AccionTunelElevado.Parar:
                if (!GestorTunelWireGuard.ServicioTunelInstalado(nombreInterfaz))
                {
                    mensaje = "Servicio de túnel no instalado";
                    // A tunnel that is not installed counts as already stopped, so this returns
                    // true.
                    return true;
                }
                // The poll waits up to 10 × 300 ms, about 3 s. A final check decides the result
                // even after the loop gives up.
                int scStop = GestorTunelWireGuard.EjecutarScConLog($"stop WireGuardTunnel${nombreInterfaz}");
                for (int i = 0; i < 10; i++)
                {
                    if (!GestorTunelWireGuard.TunelEnEjecucion(nombreInterfaz))
                    {
                        mensaje = $"sc stop código {scStop}, STOPPED";
                        return true;
                    }
                    Thread.Sleep(300);
                }
                mensaje = $"sc stop código {scStop}; aún RUNNING";
                return !GestorTunelWireGuard.TunelEnEjecucion(nombreInterfaz);

            case AccionTunelElevado.Instalar:
            // Any action value not handled above is treated as install.
            default:
                // Config files for a tunnel with no installed service are treated as orphaned and
                // cleaned before installing.
                if (!GestorTunelWireGuard.ServicioTunelInstalado(nombreInterfaz)
                    && GestorTunelWireGuard.TieneArchivosConfWireGuard(nombreInterfaz))
                {
                    GestorTunelWireGuard.LimpiarTunelWireGuardHuerfano(nombreInterfaz);
                }

                rutaConf = GestorTunelWireGuard.AsegurarRutaConfServicioExistente(nombreInterfaz, rutaConf);
                if (string.IsNullOrWhiteSpace(rutaConf) || !File.Exists(rutaConf))
                {
                    mensaje = $"No existe .conf: {rutaConf}";
                    return false;
                }

                // An existing service is uninstalled first (its exit code is ignored), then a 500
                // ms pause follows before reinstalling.
                if (GestorTunelWireGuard.ServicioTunelInstalado(nombreInterfaz))
                {
                    EjecutarWireGuard(exe, $"/uninstalltunnelservice \"{nombreInterfaz}\"");
                    Thread.Sleep(500);
                }

                int codigoInstalar = EjecutarWireGuard(exe, $"/installtunnelservice \"{rutaConf}\"");
                if (codigoInstalar != 0)
                {
                    mensaje = $"installtunnelservice código {codigoInstalar}";
                    return false;
                }

                GestorTunelWireGuard.CorregirBinPathServicioTunel(nombreInterfaz, rutaConf);

                // The code first waits up to 40 × 500 ms (20 s) for the freshly installed tunnel
                // to start by itself. Only then does it issue an explicit sc start and wait
                // another 10 s.
                for (int intento = 0; intento < 40; intento++)
                {
                    if (GestorTunelWireGuard.TunelEnEjecucion(nombreInterfaz))
                    {
                        mensaje = "Túnel RUNNING tras install";
                        return true;
                    }
                    Thread.Sleep(500);
                }

                GestorTunelWireGuard.EjecutarScConLog($"start WireGuardTunnel${nombreInterfaz}");
                for (int intento = 0; intento < 20; intento++)
                {
                    if (GestorTunelWireGuard.TunelEnEjecucion(nombreInterfaz))
                    {
                        mensaje = "Túnel RUNNING tras sc start";
                        return true;
                    }
                    Thread.Sleep(500);
                }

                mensaje = GestorTunelWireGuard.DescribirEstadoServicios(nombreInterfaz).Replace('\n', ' ');
                return false;
        }
    }

    private static int EjecutarWireGuard(string rutaExe, string argumentos)
    {
        // wireguard.exe gets a 120 s limit. A warning is logged only when the run failed with a
        // nonzero code, and the exit code is returned either way.
        ResultadoProcesoSilencioso res = AyudaProcesoSilencioso.Ejecutar(rutaExe, argumentos, TimeSpan.FromSeconds(120));
        if (!res.Exito && res.CodigoSalida != 0)
            RegistroLogZalraRa.Aviso("Tunel", $"wireguard.exe {argumentos} → {res.CodigoSalida}");
        return res.CodigoSalida;
    }

    private static void EscribirResultado(bool ok, string mensaje)
    {
        var r = new ResultadoTunelElevado
        {
            Ok = ok,
            Mensaje = mensaje,
            CompletadoUtc = DateTime.UtcNow.ToString("O")
        };
        // Overwrites any existing result file. Errors here are not caught in this method.
        File.WriteAllText(RutaResult, JsonSerializer.Serialize(r, OpcionesJson), Encoding.UTF8);
    }

    private static void LimpiarSolicitud()
    {
        // Each deletion is attempted separately and errors are swallowed, so one locked file does
        // not stop the other from being removed.
        try { if (File.Exists(RutaRequest)) File.Delete(RutaRequest); }
        catch { /* ignorar */ }
        try { if (File.Exists(RutaPending)) File.Delete(RutaPending); }
        catch { /* ignorar */ }
    }

    /// <summary>
    /// These strings must match ParsearAccion. Instalar and any other value map to "install".
    /// </summary>
    private static string AccionAString(AccionTunelElevado accion) => accion switch
    {
        AccionTunelElevado.Arrancar => "start",
        AccionTunelElevado.Desinstalar => "uninstall",
        AccionTunelElevado.Parar => "stop",
        _ => "install"
    };

    /// <summary>
    /// Comparison is case-insensitive. Null, empty or unknown text maps to Instalar.
    /// </summary>
    private static AccionTunelElevado ParsearAccion(string texto)
    {
        if (string.Equals(texto, "start", StringComparison.OrdinalIgnoreCase))
            return AccionTunelElevado.Arrancar;
        if (string.Equals(texto, "uninstall", StringComparison.OrdinalIgnoreCase))
            return AccionTunelElevado.Desinstalar;
        if (string.Equals(texto, "stop", StringComparison.OrdinalIgnoreCase))
            return AccionTunelElevado.Parar;
        return AccionTunelElevado.Instalar;
    }
}
