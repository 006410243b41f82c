/*
 * Checks a remote JSON manifest for a newer published version and, when one exists, gets the
 * installer into the updates folder (downloading it or reusing a valid cached copy) and hands it
 * to GestorInstalacionElevada to queue the install. The silent and manual entry points share one
 * private flow. The silent path honours a per-version failure backoff; the manual path fetches the
 * manifest first, skips the backoff and turns the resulting state into a user-facing message. A
 * static semaphore lets only one flow run at a time across all instances. A JSON failure log in
 * the updates folder counts attempts per version: it drives the 24-hour backoff and is deleted on
 * success or when no update is needed.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace ZalraRa.Nucleo.Servicios;

public sealed class GestorActualizaciones
{
    /// <summary>
    /// Used by the constructor whenever it receives null or whitespace instead of a manifest
    /// address.
    /// </summary>
    public const string UrlManifiestoPredeterminada =
        "https://updates.example/ZalraRa/latest.json";

    /// <summary>
    /// One client shared by every instance for both the manifest request and installer downloads;
    /// it is built once by the static initializer.
    /// </summary>
    private static readonly HttpClient ClienteHttp = CrearClienteHttp();
    /// <summary>
    /// Capacity of one, taken only with a zero timeout, so a second concurrent check returns at
    /// once instead of queueing behind the first.
    /// </summary>
    private static readonly SemaphoreSlim Bloqueo = new(1, 1);
    /// <summary>
    /// The same options are used to write and read the failure log, so property names round-trip in
    /// camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJsonFallos = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private const string NombreArchivoFallos = "update-failures.json";
    /// <summary>
    /// Three recorded failures for the same remote version start the backoff that pauses silent
    /// checks.
    /// </summary>
    private const int MaxFallosAntesDeBackoff = 3;
    /// <summary>
    /// Measured from the timestamp of the most recent recorded failure, not the first.
    /// </summary>
    private static readonly TimeSpan DuracionBackoff = TimeSpan.FromHours(24);
    /// <summary>
    /// Any file under 1 MiB (1,048,576 bytes) is rejected as an installer, whatever the manifest
    /// says.
    /// </summary>
    private const long TamanoMinimoInstalador = 1024 * 1024;

    private readonly string _urlManifiesto;

    public GestorActualizaciones(string? urlManifiesto = null)
    {
        // A supplied address is trimmed, so surrounding spaces from configuration do not reach the
        // HTTP request.
        _urlManifiesto = string.IsNullOrWhiteSpace(urlManifiesto)
            ? UrlManifiestoPredeterminada
            : urlManifiesto.Trim();
    }

    /// <summary>
    /// Prefers the entry assembly and falls back to the executing one. Build metadata after '+' in
    /// the informational version is dropped, so "2.1.0+abc123" gives "2.1.0". Without an
    /// informational version it uses the assembly version, and "0.0.0" as a last resort.
    /// </summary>
    public static string ObtenerVersionLocal()
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+', StringComparison.Ordinal);
            return plus >= 0 ? informational[..plus] : informational;
        }

        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }

    public static bool EsVersionRemotaMasReciente(string local, string remota)
    {
        if (!Version.TryParse(NormalizarVersion(local), out var vLocal))
            return false;
        if (!Version.TryParse(NormalizarVersion(remota), out var vRemota))
            return false;
        return vRemota > vLocal;
    }

    /// <summary>
    /// Returns null when there is no log, when it cannot be read, or when its last error is blank;
    /// the Error message built further down relies on this.
    /// </summary>
    public static string? ObtenerUltimoErrorActualizacion()
    {
        var fallos = LeerRegistroFallos();
        return string.IsNullOrWhiteSpace(fallos?.UltimoError)
            ? null
            : fallos.UltimoError;
    }

    /// <summary>Porcentaje 0–100; -1 si se desconoce el total.</summary>
    public static int CalcularPorcentajeDescarga(long recibidos, long? total)
    {
        if (!total.HasValue || total.Value <= 0)
            return -1;
        if (recibidos <= 0)
            return 0;
        // Rounds half away from zero: 5 MB of 200 MB is 2.5%, which becomes 3.
        var pct = (int)Math.Round(100.0 * recibidos / total.Value, MidpointRounding.AwayFromZero);
        // Any positive byte count shows at least 1%, so the display leaves 0 as soon as data
        // arrives. The clamp caps the value at 100 when more bytes arrive than the total
        // announced.
        if (pct < 1)
            return 1;
        return Math.Clamp(pct, 0, 100);
    }

    /// <summary>
    /// The status-text counterpart of the tooltip below; it shows received megabytes with one
    /// decimal, where the tooltip shows none.
    /// </summary>
    public static string FormatearTextoProgresoDescarga(long recibidos, long? total)
    {
        // The pattern excludes both null and non-positive totals, the same cases where the
        // percentage would be -1, so -1 never reaches this branch.
        if (total is > 0)
        {
            var porcentaje = CalcularPorcentajeDescarga(recibidos, total);
            // Divides by bytes per MiB, so 52,428,800 bytes shows as 50.0.
            var mbRecibidos = recibidos / 1_048_576d;
            var mbTotal = total.Value / 1_048_576d;
            if (recibidos <= 0)
                return $"descargando… 0% (0 / {mbTotal:F0} MB)";
            return $"descargando… {porcentaje}% ({mbRecibidos:F1} / {mbTotal:F0} MB)";
        }

        // With no usable total, the text says "connecting" until the first byte arrives, then
        // shows only the megabytes received.
        if (recibidos <= 0)
            return "descargando… conectando";

        var mb = recibidos / 1_048_576d;
        return $"descargando… {mb:F1} MB";
    }

    /// <summary>
    /// Same branching as the status text, prefixed with the remote version, for a narrower tooltip.
    /// </summary>
    public static string FormatearTooltipProgresoDescarga(string version, long recibidos, long? total)
    {
        if (total is > 0)
        {
            var porcentaje = CalcularPorcentajeDescarga(recibidos, total);
            var mbRecibidos = recibidos / 1_048_576d;
            var mbTotal = total.Value / 1_048_576d;
            if (recibidos <= 0)
                return $"v{version} — 0% (0/{mbTotal:F0} MB)";
            return $"v{version} — {porcentaje}% ({mbRecibidos:F0}/{mbTotal:F0} MB)";
        }

        if (recibidos <= 0)
            return $"v{version} — conectando…";
        var mb = recibidos / 1_048_576d;
        return $"v{version} — {mb:F1} MB";
    }

    /// <summary>
    /// Any exception, including cancellation, is logged and turned into null; every caller treats
    /// null the same as a manifest without a version.
    /// </summary>
    public async Task<ManifiestoActualizacion?> ObtenerManifiestoAsync(
        CancellationToken cancelacion = default)
    {
        try
        {
            RegistroLogZalraRa.Marca("Actualizacion", "Consultando manifiesto " + _urlManifiesto);
            var manifiesto = await ClienteHttp
                .GetFromJsonAsync<ManifiestoActualizacion>(_urlManifiesto, cancelacion)
                .ConfigureAwait(false);
            if (manifiesto is not null && !string.IsNullOrWhiteSpace(manifiesto.Version))
                RegistroLogZalraRa.Marca("Actualizacion",
                    "Manifiesto OK — versión publicada " + manifiesto.Version.Trim());
            else
                RegistroLogZalraRa.Marca("Actualizacion", "Manifiesto vacío o sin versión");
            return manifiesto;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Marca("Actualizacion",
                "Error al consultar manifiesto: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The silent path fetches the manifest inside the locked flow and respects the failure
    /// backoff.
    /// </summary>
    public Task<EstadoActualizacion> VerificarSilenciosoAsync(
        Action? alSalirParaActualizar = null,
        Action? prepararAntesDeActualizar = null,
        IProgress<(long Recibidos, long? Total)>? progresoDescarga = null,
        CancellationToken cancelacion = default) =>
        VerificarYAplicarAsync(
            alSalirParaActualizar,
            prepararAntesDeActualizar,
            omitirBackoff: false,
            progresoDescarga,
            cancelacion);

    /// <summary>
    /// Fetches the manifest before taking the lock, so "no connection" and "already up to date" are
    /// reported without touching the install queue.
    /// </summary>
    public async Task<(EstadoActualizacion Estado, string Mensaje)> VerificarManualAsync(
        Action? alSalirParaActualizar = null,
        Action? prepararAntesDeActualizar = null,
        IProgress<(long Recibidos, long? Total)>? progresoDescarga = null,
        CancellationToken cancelacion = default)
    {
        var local = ObtenerVersionLocal();
        var manifiesto = await ObtenerManifiestoAsync(cancelacion).ConfigureAwait(false);
        if (manifiesto is null || string.IsNullOrWhiteSpace(manifiesto.Version))
        {
            return (EstadoActualizacion.Error,
                "No se pudo comprobar actualizaciones. Revisa tu conexión a Internet.");
        }

        // Clearing the log here means a later, newer version starts its failure count from zero.
        if (!EsVersionRemotaMasReciente(local, manifiesto.Version))
        {
            LimpiarRegistroFallos();
            return (EstadoActualizacion.SinCambios,
                $"Versión actual: {local}. Ya tienes la última versión publicada.");
        }

        // Passes the manifest already fetched so it is not requested twice, and skips the backoff
        // because the user asked explicitly.
        var estado = await VerificarYAplicarAsync(
                alSalirParaActualizar,
                prepararAntesDeActualizar,
                omitirBackoff: true,
                progresoDescarga,
                cancelacion,
                manifiestoPrecargado: manifiesto)
            .ConfigureAwait(false);

        var mensaje = ConstruirMensajeResultado(estado, local, manifiesto.Version);
        return (estado, mensaje);
    }

    /// <summary>
    /// Step order: take the lock, clean stale installers, get the manifest, stop if up to date,
    /// check the backoff, reconcile any queued install, then download and request the install.
    /// </summary>
    private async Task<EstadoActualizacion> VerificarYAplicarAsync(
        Action? alSalirParaActualizar,
        Action? prepararAntesDeActualizar,
        bool omitirBackoff,
        IProgress<(long Recibidos, long? Total)>? progresoDescarga,
        CancellationToken cancelacion,
        ManifiestoActualizacion? manifiestoPrecargado = null)
    {
        // The early return sits before the try block, so the finally never releases a semaphore
        // this call did not take. A busy lock is reported as InstalacionPendiente rather than
        // Error.
        if (!await Bloqueo.WaitAsync(0, cancelacion).ConfigureAwait(false))
        {
            RegistroLogZalraRa.Marca("Actualizacion",
                "Otra comprobación de actualización en curso");
            return EstadoActualizacion.InstalacionPendiente;
        }

        try
        {
            var local = ObtenerVersionLocal();
            GestorInstalacionElevada.LimpiarInstaladoresObsoletos();
            var manifiesto = manifiestoPrecargado
                ?? await ObtenerManifiestoAsync(cancelacion).ConfigureAwait(false);
            if (manifiesto is null || string.IsNullOrWhiteSpace(manifiesto.Version))
                return EstadoActualizacion.Error;

            // No newer version: the failure log and any queue left for a version that is now
            // installed are cleared before returning.
            if (!EsVersionRemotaMasReciente(local, manifiesto.Version))
            {
                LimpiarRegistroFallos();
                if (GestorInstalacionElevada.IntentarLimpiarColaRedundante(
                        local, manifiesto.Version.Trim(), out var msgColaRedundante))
                {
                    RegistroLogZalraRa.Marca("Actualizacion",
                        msgColaRedundante ?? "Cola redundante limpiada");
                }

                RegistroLogZalraRa.Marca("Actualizacion",
                    $"Sin actualización — local v{local}, remota v{manifiesto.Version.Trim()}");
                return EstadoActualizacion.SinCambios;
            }

            // Only silent checks stop here; the manual path passes omitirBackoff true.
            if (!omitirBackoff && BackoffActivoParaVersion(manifiesto.Version, out var horasRestantes))
            {
                RegistroLogZalraRa.Aviso("Actualizacion",
                    $"Reintento automático pospuesto ({horasRestantes:F0} h restantes " +
                    $"tras {MaxFallosAntesDeBackoff} fallos)");
                return EstadoActualizacion.BackoffPospuesto;
            }

            var versionRemota = manifiesto.Version.Trim();
            RegistroLogZalraRa.Marca("Actualizacion",
                $"Nueva versión detectada: v{versionRemota} (instalada v{local})");

            // The else-if chain runs at most one cleanup. When neither cleanup reports success but
            // a request is still queued, the installer already on disk is re-triggered instead of
            // downloading again.
            if (GestorInstalacionElevada.IntentarLimpiarColaObsoleta(out var msgObsoleta))
            {
                RegistroLogZalraRa.Marca("Actualizacion",
                    msgObsoleta ?? "Cola obsoleta limpiada");
            }
            else if (GestorInstalacionElevada.IntentarLimpiarColaRedundante(
                         local, versionRemota, out var msgRedundante))
            {
                RegistroLogZalraRa.Marca("Actualizacion",
                    msgRedundante ?? "Cola redundante limpiada");
            }
            else if (GestorInstalacionElevada.HaySolicitudPendiente())
            {
                var rutaPendiente = GestorInstalacionElevada.ObtenerRutaInstaladorPendiente();
                // Only size floor and signature are checked here, since the queued file has no
                // manifest size to match.
                if (!string.IsNullOrWhiteSpace(rutaPendiente)
                    && InstaladorValidoEnDisco(rutaPendiente))
                {
                    return ReintentarInstalacionEnCola(versionRemota);
                }

                RegistroLogZalraRa.Aviso("Actualizacion",
                    "Señales pendientes sin instalador válido — limpiando cola");
                // After clearing a broken queue, the flow falls through to a fresh download.
                GestorInstalacionElevada.LimpiarArchivosPendientesPublico();
            }

            var url = ResolverUrlInstalador(manifiesto);
            if (string.IsNullOrWhiteSpace(url))
            {
                RegistrarFallo(versionRemota, "URL de descarga inválida en manifiesto");
                return EstadoActualizacion.Error;
            }

            // May return the cached file without downloading; null covers both a failed transfer
            // and a file that fails validation.
            var rutaInstalador = await ObtenerInstaladorAsync(
                    url, manifiesto, progresoDescarga, cancelacion)
                .ConfigureAwait(false);
            if (rutaInstalador is null)
            {
                RegistrarFallo(versionRemota, "Descarga del instalador fallida o archivo inválido");
                RegistroLogZalraRa.Marca("Actualizacion", "Descarga del instalador fallida");
                return EstadoActualizacion.Error;
            }

            RegistroLogZalraRa.Marca("Actualizacion",
                "Instalador listo: " + Path.GetFileName(rutaInstalador));

            // The install request is passed as a lambda so FinalizarInstalacionIniciada can run
            // the preparation callback first; the coalesce maps a null result to Error.
            return FinalizarInstalacionIniciada(
                    versionRemota,
                    alSalirParaActualizar,
                    prepararAntesDeActualizar,
                    () => GestorInstalacionElevada.SolicitarInstalacion(rutaInstalador),
                    mensajeFalloSolicitud: "No se pudo iniciar la tarea ZalraRaActualizador")
                ?? EstadoActualizacion.Error;
        }
        finally
        {
            // Runs for every return and exception after the lock was taken, so a failure never
            // leaves the lock held.
            Bloqueo.Release();
        }
    }

    /// <summary>
    /// Re-triggers a queued install without downloading. Checks run in order: an install already
    /// running, a version mismatch with the manifest, then ensuring the task and running it.
    /// </summary>
    private static EstadoActualizacion ReintentarInstalacionEnCola(string versionRemota)
    {
        RegistroLogZalraRa.Marca("Actualizacion",
            "Instalación ya en cola — re-disparando tarea sin re-descargar");

        // Nothing is re-triggered while a setup is running; the caller keeps the app open.
        if (GestorInstalacionElevada.HayInstalacionEnCurso())
        {
            RegistroLogZalraRa.Marca("Actualizacion",
                "Setup silencioso en curso — bandeja permanece abierta");
            return EstadoActualizacion.InstalacionPendiente;
        }

        // If the version cannot be read from the queued file name, this check is skipped and the
        // re-trigger goes ahead. Only a readable, different version clears the queue.
        if (GestorInstalacionElevada.TryExtraerVersionDesdeNombreInstalador(
                GestorInstalacionElevada.ObtenerRutaInstaladorPendiente(),
                out var versionCola)
            && !string.Equals(versionCola.Trim(), versionRemota.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            RegistroLogZalraRa.Aviso("Actualizacion",
                $"Cola v{versionCola} no coincide con manifiesto v{versionRemota} — limpiando");
            GestorInstalacionElevada.LimpiarArchivosPendientesPublico();
            return EstadoActualizacion.Error;
        }

        // Each failure records the queue's own last error when there is one, otherwise a fixed
        // fallback text, so it counts toward the backoff.
        if (!GestorInstalacionElevada.AsegurarTareaActualizador())
        {
            var error = GestorInstalacionElevada.ObtenerUltimoErrorCola()
                ?? "Tarea ZalraRaActualizador no disponible — repare inicio con Windows (admin)";
            RegistrarFallo(versionRemota, error);
            RegistroLogZalraRa.Aviso("Actualizacion", "Re-disparo falló — " + error
                + " — bandeja permanece abierta");
            return EstadoActualizacion.Error;
        }

        if (!GestorInstalacionElevada.DispararTareaActualizador())
        {
            var error = GestorInstalacionElevada.ObtenerUltimoErrorCola()
                ?? "schtasks /Run falló al re-disparar ZalraRaActualizador";
            RegistrarFallo(versionRemota, error);
            RegistroLogZalraRa.Aviso("Actualizacion", "Re-disparo falló — " + error
                + " — bandeja permanece abierta");
            return EstadoActualizacion.Error;
        }

        // Success returns InstalacionPendiente and does not call the exit callback, unlike a fresh
        // install request.
        LimpiarRegistroFallos();
        RegistroLogZalraRa.Marca("Actualizacion",
            "Re-disparo tarea OK — bandeja continúa sin cerrar");
        return EstadoActualizacion.InstalacionPendiente;
    }

    /// <summary>
    /// Runs the preparation callback before requesting the install, so state is saved before the
    /// app might close. A throwing callback records a failure and returns Error without any
    /// request. The exit callback runs only after the request is accepted and the log is cleared;
    /// an exception from it is not caught here.
    /// </summary>
    private static EstadoActualizacion? FinalizarInstalacionIniciada(
        string versionRemota,
        Action? alSalirParaActualizar,
        Action? prepararAntesDeActualizar,
        Func<bool> solicitarInstalacion,
        string mensajeFalloSolicitud)
    {
        try
        {
            prepararAntesDeActualizar?.Invoke();
        }
        catch (Exception ex)
        {
            RegistrarFallo(versionRemota, "No se pudo guardar estado: " + ex.Message);
            return EstadoActualizacion.Error;
        }

        // A null request delegate counts as accepted.
        if (solicitarInstalacion is not null && !solicitarInstalacion())
        {
            // Prefers the queue's own error text, then the caller's message, then a fixed
            // fallback.
            var error = GestorInstalacionElevada.ObtenerUltimoErrorCola()
                ?? mensajeFalloSolicitud
                ?? "No se pudo iniciar la tarea ZalraRaActualizador";
            RegistrarFallo(versionRemota, error);
            return EstadoActualizacion.Error;
        }

        LimpiarRegistroFallos();
        RegistroLogZalraRa.Marca("Instalacion", "Instalador silencioso iniciado — cierre de bandeja");
        alSalirParaActualizar?.Invoke();
        return EstadoActualizacion.ActualizacionAplicada;
    }

    private static string ConstruirMensajeResultado(
        EstadoActualizacion estado,
        string local,
        string remota)
    {
        // The Error case reads the failure log, so it shows the error the flow has just recorded
        // when there is one. The discard arm covers SinCambios and any other state.
        return estado switch
        {
            EstadoActualizacion.ActualizacionAplicada =>
                $"Versión actual: {local}. Actualizando a la versión {remota}…",
            EstadoActualizacion.InstalacionPendiente =>
                "Instalación en curso. El servicio o la tarea programada aplicará la actualización.",
            EstadoActualizacion.BackoffPospuesto =>
                $"Reintento automático pospuesto tras {MaxFallosAntesDeBackoff} fallos. " +
                "Use «Actualizar…» manualmente.",
            EstadoActualizacion.Error =>
                ObtenerUltimoErrorActualizacion() is { Length: > 0 } err
                    ? "No se pudo actualizar: " + err
                    : "No se pudo descargar o iniciar el instalador silencioso.",
            _ => $"Versión actual: {local}. Ya tienes la última versión publicada."
        };
    }

    /// <summary>
    /// Called from the static initializer. The User-Agent carries the local version as its product
    /// version.
    /// </summary>
    private static HttpClient CrearClienteHttp()
    {
        return new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10),
            DefaultRequestHeaders =
            {
                UserAgent = { new ProductInfoHeaderValue("ZalraRa", ObtenerVersionLocal()) }
            }
        };
    }

    private static string NormalizarVersion(string version)
    {
        var limpia = version.Trim();
        var plus = limpia.IndexOf('+', StringComparison.Ordinal);
        if (plus >= 0)
            limpia = limpia[..plus];

        var partes = limpia.Split('.', StringSplitOptions.RemoveEmptyEntries);
        while (partes.Length < 4)
            partes = [.. partes, "0"];
        return string.Join('.', partes.Take(4));
    }

    /// <summary>
    /// Priority: the direct installer URL, then a base URL joined with the installer name, then
    /// UrlDescarga on its own. For the join, a base ending in "/files/download.php" is cut to
    /// "/files/" and the installer name is appended.
    /// </summary>
    private static string? ResolverUrlInstalador(ManifiestoActualizacion manifiesto)
    {
        if (!string.IsNullOrWhiteSpace(manifiesto.UrlInstaladorDirecto))
            return manifiesto.UrlInstaladorDirecto.Trim();

        if (!string.IsNullOrWhiteSpace(manifiesto.Instalador) &&
            !string.IsNullOrWhiteSpace(manifiesto.UrlDescarga))
        {
            var baseUrl = manifiesto.UrlDescarga.Trim();
            if (baseUrl.EndsWith("download.php", StringComparison.OrdinalIgnoreCase))
                baseUrl = baseUrl[..^"download.php".Length];
            // Makes sure exactly one separator lands between the base and the file name when the
            // base lacks a trailing slash.
            if (!baseUrl.EndsWith('/'))
                baseUrl += "/";
            return baseUrl + manifiesto.Instalador.Trim();
        }

        return manifiesto.UrlDescarga.Trim();
    }

    /// <summary>
    /// Taken from GestorInstalacionElevada, so installers and the failure log share the folder the
    /// install queue works with.
    /// </summary>
    private static string CarpetaActualizaciones()
    {
        return GestorInstalacionElevada.CarpetaActualizaciones();
    }

    private static string RutaRegistroFallos()
    {
        return Path.Combine(CarpetaActualizaciones(), NombreArchivoFallos);
    }

    /// <summary>
    /// A cached file is reused only if it also matches the manifest size, when one is given; in
    /// that case progress jumps straight to complete with a single report.
    /// </summary>
    private static async Task<string?> ObtenerInstaladorAsync(
        string url,
        ManifiestoActualizacion manifiesto,
        IProgress<(long Recibidos, long? Total)>? progresoDescarga,
        CancellationToken cancelacion)
    {
        var destino = ResolverRutaDestinoInstalador(manifiesto);
        if (InstaladorValidoEnDisco(destino, manifiesto.TamanoInstaladorBytes))
        {
            RegistroLogZalraRa.Marca("Actualizacion",
                "Reutilizando instalador en caché: " + Path.GetFileName(destino));
            progresoDescarga?.Report((new FileInfo(destino).Length, new FileInfo(destino).Length));
            return destino;
        }

        return await DescargarInstaladorAsync(
                url, manifiesto, destino, progresoDescarga, cancelacion)
            .ConfigureAwait(false);
    }

    private static string ResolverRutaDestinoInstalador(ManifiestoActualizacion manifiesto)
    {
        // Only the last path segment of the manifest name is kept, so the file always sits
        // directly in the updates folder.
        var nombre = Path.GetFileName(manifiesto.Instalador ?? string.Empty);
        // "." and ".." are rejected alongside blank names and replaced by a name built from the
        // version.
        if (string.IsNullOrWhiteSpace(nombre) || nombre is "." or "..")
            nombre = Path.GetFileName("ZalraRa-Setup-" + manifiesto.Version + ".exe");
        return Path.Combine(CarpetaActualizaciones(), nombre);
    }

    /// <summary>
    /// Streams into a ".partial" file, validates it, and only then replaces the destination. Every
    /// failure deletes the partial file and returns null, so an incomplete download is never left
    /// under the final name.
    /// </summary>
    private static async Task<string?> DescargarInstaladorAsync(
        string url,
        ManifiestoActualizacion manifiesto,
        string destino,
        IProgress<(long Recibidos, long? Total)>? progresoDescarga,
        CancellationToken cancelacion)
    {
        var parcial = destino + ".partial";
        try
        {
            if (File.Exists(parcial))
                File.Delete(parcial);

            RegistroLogZalraRa.Marca("Actualizacion", "Descargando instalador desde " + url);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Reading headers first lets the body be streamed in chunks, which is what makes
            // progress reporting possible.
            using var response = await ClienteHttp
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelacion)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // The total prefers Content-Length and falls back to the manifest size. A disagreement
            // between the two is only logged here, but the later validation still requires the
            // manifest size.
            var tamanoHttp = response.Content.Headers.ContentLength;
            var totalEsperado = tamanoHttp
                ?? (manifiesto.TamanoInstaladorBytes is > 0 ? manifiesto.TamanoInstaladorBytes : null);
            if (manifiesto.TamanoInstaladorBytes is > 0 && tamanoHttp.HasValue
                && tamanoHttp.Value != manifiesto.TamanoInstaladorBytes.Value)
            {
                RegistroLogZalraRa.Aviso("Actualizacion",
                    $"Tamaño HTTP ({tamanoHttp}) difiere del manifiesto ({manifiesto.TamanoInstaladorBytes})");
            }

            using var stream = await response.Content.ReadAsStreamAsync(cancelacion)
                .ConfigureAwait(false);
            using var archivo = File.Create(parcial);
            var buffer = new byte[81920];
            long recibidos = 0;
            var ultimoReporteUtc = DateTime.MinValue;
            int leidos;
            while ((leidos = await stream.ReadAsync(buffer, cancelacion).ConfigureAwait(false)) > 0)
            {
                await archivo.WriteAsync(buffer.AsMemory(0, leidos), cancelacion).ConfigureAwait(false);
                recibidos += leidos;
                var ahora = DateTime.UtcNow;
                // Reports on the first chunk, at most every 300 ms after that, and whenever the
                // expected total is reached.
                if (ultimoReporteUtc == DateTime.MinValue
                    || ahora - ultimoReporteUtc >= TimeSpan.FromMilliseconds(300)
                    || (totalEsperado is > 0 && recibidos >= totalEsperado.Value))
                {
                    progresoDescarga?.Report((recibidos, totalEsperado));
                    ultimoReporteUtc = ahora;
                }
            }

            // One final report after the loop, so the last count is always delivered even when
            // throttling skipped it.
            progresoDescarga?.Report((recibidos, totalEsperado));
            await archivo.FlushAsync(cancelacion).ConfigureAwait(false);
            // Closed explicitly before validation and the move, because both need the file handle
            // released; the later dispose does nothing further.
            archivo.Close();

            if (!InstaladorValidoEnDisco(parcial, manifiesto.TamanoInstaladorBytes))
            {
                File.Delete(parcial);
                return null;
            }

            // The two-argument File.Move fails if the target exists, so any older copy is removed
            // first.
            if (File.Exists(destino))
                File.Delete(destino);
            File.Move(parcial, destino);
            // Runs again after the move so older installers left in the folder are removed once
            // the new file is in place.
            GestorInstalacionElevada.LimpiarInstaladoresObsoletos();
            return destino;
        }
        catch (Exception ex)
        {
            // Best-effort cleanup; an error here is swallowed so the original exception is the one
            // logged.
            try
            {
                if (File.Exists(parcial))
                    File.Delete(parcial);
            }
            catch
            {
            }

            RegistroLogZalraRa.Marca("Actualizacion", "Error descargando instalador: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Requires the file to exist, be at least 1 MiB, match the expected size when one above zero
    /// is given, and start with a fixed two-byte signature. Any read error counts as invalid.
    /// </summary>
    private static bool InstaladorValidoEnDisco(
        string ruta,
        long? tamanoEsperado = null)
    {
        if (!File.Exists(ruta))
            return false;

        var info = new FileInfo(ruta);
        if (info.Length < TamanoMinimoInstalador)
            return false;
        if (tamanoEsperado is > 0 && info.Length != tamanoEsperado.Value)
            return false;

        try
        {
            using var fs = File.OpenRead(ruta);
            Span<byte> firma = stackalloc byte[2];
            if (fs.Read(firma) < 2 || firma[0] != 0x4D || firma[1] != 0x5A)
                return false;
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing, unreadable or malformed log all give null, which callers treat as "no failures
    /// recorded".
    /// </summary>
    private static RegistroFallosActualizacion? LeerRegistroFallos()
    {
        var ruta = RutaRegistroFallos();
        if (!File.Exists(ruta))
            return null;

        try
        {
            var json = File.ReadAllText(ruta);
            return JsonSerializer.Deserialize<RegistroFallosActualizacion>(json, OpcionesJsonFallos);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The counter is kept per version: a log for a different version is replaced, so the first
    /// failure of a new version stores 1, not the old count plus one. A write error is only logged,
    /// so a failure can go uncounted.
    /// </summary>
    private static void RegistrarFallo(string version, string error)
    {
        var registro = LeerRegistroFallos();
        if (registro is null
            || !string.Equals(registro.Version, version, StringComparison.OrdinalIgnoreCase))
        {
            registro = new RegistroFallosActualizacion
            {
                Version = version,
                Intentos = 0
            };
        }

        registro.Intentos++;
        registro.UltimoError = error;
        // Round-trip format, so BackoffActivoParaVersion can parse the timestamp back exactly.
        registro.UltimoIntentoUtc = DateTime.UtcNow.ToString("O");
        try
        {
            Directory.CreateDirectory(CarpetaActualizaciones());
            File.WriteAllText(RutaRegistroFallos(),
                JsonSerializer.Serialize(registro, OpcionesJsonFallos));
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Actualizacion",
                "No se pudo guardar registro de fallos: " + ex.Message);
        }
    }

    /// <summary>
    /// Errors are ignored; a log that cannot be deleted stays and keeps counting toward the
    /// backoff.
    /// </summary>
    private static void LimpiarRegistroFallos()
    {
        try
        {
            var ruta = RutaRegistroFallos();
            if (File.Exists(ruta))
                File.Delete(ruta);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Active only when the log is for the same version, has at least three attempts and the last
    /// one is under 24 hours old. For example, a third failure 6 hours ago leaves 18 hours
    /// remaining.
    /// </summary>
    private static bool BackoffActivoParaVersion(string version, out double horasRestantes)
    {
        horasRestantes = 0;
        var registro = LeerRegistroFallos();
        if (registro is null
            || !string.Equals(registro.Version, version.Trim(), StringComparison.OrdinalIgnoreCase)
            || registro.Intentos < MaxFallosAntesDeBackoff)
        {
            return false;
        }

        // An unparseable timestamp disables the backoff rather than blocking updates indefinitely.
        if (!DateTime.TryParse(registro.UltimoIntentoUtc, out var ultimo))
            return false;

        // The parsed time is converted back to UTC before subtracting, so the elapsed time does
        // not depend on the machine's time zone.
        var transcurrido = DateTime.UtcNow - ultimo.ToUniversalTime();
        if (transcurrido >= DuracionBackoff)
            return false;

        horasRestantes = (DuracionBackoff - transcurrido).TotalHours;
        return true;
    }
}
