/*
 * Runs as a hosted background service that prepares the network side at startup and then loops
 * until the host stops it. Startup runs the brand migration on Windows, clears stale tunnel
 * signals, ensures WireGuard without UAC, configures the coordinator, reconnects eligible networks
 * and runs the self-repair ladder once. Each loop pass serves at most one pending elevated
 * request, checked in a fixed priority order. Only when no request is pending does it check for
 * WireGuard updates and, if automatic reconnection is on, keep networks alive and run scheduled
 * self-repair. The startup repair and the scheduled repair share the last-repair timestamp.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Servicio;

public class ServicioZalraRa : BackgroundService
{
    private readonly ILogger<ServicioZalraRa> _logger;
    /// <summary>
    /// The GestorRedes singleton registered in the host; the watcher and every self-repair run use
    /// this same instance.
    /// </summary>
    private readonly GestorRedes _gestor;
    /// <summary>
    /// Built in the constructor over the same manager rather than obtained from dependency
    /// injection.
    /// </summary>
    private readonly GestorVigilanciaRed _vigilancia;

    // Vigilancia cada 2 s; límite de 30 s para un ciclo de vigilancia.
    private const int IntervaloVigilanciaMs = 2000;
    /// <summary>
    /// Also used as the 30 s pause between attempts to trigger the updater task.
    /// </summary>
    private const int TimeoutVigilanciaMs = 30000;

    // Autoreparación (escalera de menor a mayor costo): se dispara cada
    // IntervaloAutoreparacionMin minutos, o antes si FallosReconexionConsecutivos
    // alcanza FallosParaAutoreparacion.
    private const int IntervaloAutoreparacionMin = 5;
    /// <summary>
    /// Compared with &gt;=, so with 3 the third consecutive reconnection failure triggers the
    /// ladder before the 5 minutes pass.
    /// </summary>
    private const int FallosParaAutoreparacion = 3;
    /// <summary>
    /// MinValue makes the first time-based check true. It stays MinValue if startup fails before
    /// the ladder finishes, so the first eligible loop pass repairs at once.
    /// </summary>
    private DateTime _ultimaAutoreparacionUtc = DateTime.MinValue;

    public ServicioZalraRa(ILogger<ServicioZalraRa> logger, GestorRedes gestor)
    {
        _logger = logger;
        _gestor = gestor;
        _vigilancia = new GestorVigilanciaRed(gestor);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disposed when ExecuteAsync returns, so the operation spans the whole service lifetime,
        // including the cleanup after the loop.
        using var opservicio = RegistroLogZalraRa.IniciarOperacion("Servicio", "ExecuteAsync", "bucle principal");
        RegistroLogZalraRa.Arranque("Servicio Windows");
        _logger.LogInformation("ZalraRa servicio iniciado");

        try
        {
            // A migration failure is only logged, and startup continues.
            if (OperatingSystem.IsWindows())
                GestorMigracionMarca.EjecutarSiPendiente();
        }
        catch (Exception exMig)
        {
            RegistroLogZalraRa.Aviso("Servicio", "Migración RedHamachi: " + exMig.Message);
        }
        // Limpiar cualquier señal obsoleta de ejecuciones previas.
        GestorTunelElevado.LimpiarSenalesObsoletas();

        GestorInstalacionWireGuard.ConfirmarReinicioWireGuardSiAplica();
        GestorInicioWindows.EliminarTareaVigilanciaTunelHubLegacy();
        try
        {
            // No UAC prompt is allowed here, and a failure is only logged, so the service still
            // starts without WireGuard.
            await GestorInstalacionWireGuard.AsegurarInstaladoAsync(permitirUac: false, stoppingToken);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Servicio", "No se pudo asegurar WireGuard: " + ex.Message);
            _logger.LogWarning(ex, "WireGuard no disponible al iniciar servicio");
        }

        var urlCoord = _gestor.Configuracion.UrlCoordinador;
        // Both URL and token must be non-empty; otherwise the coordinator is left as it is and
        // reconnection goes ahead.
        if (!string.IsNullOrEmpty(urlCoord) && !string.IsNullOrEmpty(_gestor.Configuracion.Token))
        {
            try { _gestor.ConfigurarCoordinador(urlCoord, _gestor.Configuracion.Token); }
            catch (Exception ex) { RegistroLogZalraRa.Aviso("Servicio", "No se pudo configurar coordinador: " + ex.Message); }
        }

        try
        {
            // Reconnection and the ladder share one catch, so a reconnection failure skips the
            // ladder and leaves the repair timestamp unchanged.
            await _gestor.ReconectarElegiblesAsync();
            // Autoreparación al arranque: corre la escalera completa en modo silencioso.
            await GestorAutoreparacionTunel.EjecutarAsync(_gestor, ModoAutoreparacion.Automatico, permitirUacUsuario: !GestorTunelElevado.EjecutandoComoServicioWindows());
            _ultimaAutoreparacionUtc = DateTime.UtcNow;
            // Counts networks flagged Conectada after both reconnection and repair have run.
            var conectadas = _gestor.Configuracion.Redes.Count(r => r.Conectada);
            _logger.LogInformation("Redes reconectadas: {n}", conectadas);
            RegistroLogZalraRa.Info("Servicio", $"Redes reconectadas al inicio: {conectadas}");
            try
            {
                // Has its own catch, so an ICMP rule failure is not logged as a reconnection
                // failure.
                GestorFirewallVpn.AsegurarReglaIcmpHubEntrante(false);
            }
            catch (Exception exIcmp)
            {
                RegistroLogZalraRa.Aviso("Servicio", "Regla ICMP hub: " + exIcmp.Message);
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("Servicio", ex, "Reconexión al inicio");
            _logger.LogWarning(ex, "No se pudieron reconectar redes al inicio");
        }

        // Bucle: orquesta la vigilancia periódica chequeando primero si hay
        // solicitudes IPC pendientes del cliente que el servicio debe ejecutar
        // con privilegios elevados.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var opciclo = RegistroLogZalraRa.IniciarOperacion("Servicio", "CicloVigilancia", "loop");

                // The order of these checks sets their priority. Each branch ends with continue,
                // so one request is served per pass and vigilance waits until no request is
                // pending.
                if (GestorColaFirewallServicio.HaySolicitudPendiente())
                {
                    try
                    {
                        await GestorColaFirewallServicio.ProcesarSolicitudServicioAsync(stoppingToken);
                    }
                    catch (Exception exFw)
                    {
                        RegistroLogZalraRa.Aviso("Servicio", "Error firewall-tcp.request: " + exFw.Message);
                    }
                    // A 500 ms pause instead of 2 s lets queued firewall requests drain faster.
                    await Task.Delay(500, stoppingToken);
                    continue;
                }

                // Reparar interfaz WireGuard (recovery elevado).
                if (GestorAutoreparacionElevada.HaySolicitudPendiente())
                {
                    try
                    {
                        await GestorAutoreparacionElevada.ProcesarSolicitudServicioAsync(_gestor);
                    }
                    catch (Exception ex)
                    {
                        RegistroLogZalraRa.Aviso("Servicio", "Error procesando repair.request: " + ex.Message);
                    }
                    await Task.Delay(IntervaloVigilanciaMs, stoppingToken);
                    continue;
                }

                // Túnel elevado: se ejecuta la solicitud pendiente con un límite de 130 s.
                if (GestorTunelElevado.HaySolicitudPendiente())
                {
                    try
                    {
                        // The linked token fires either when the service stops or after the 130 s
                        // limit.
                        using var ctsSol = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                        // Caps the tunnel request at 130 s. WaitAsync stops the wait, not the work,
                        // so the loop moves on while the synchronous work may keep running (its
                        // tunnel.lock keeps a second run from starting).
                        ctsSol.CancelAfter(TimeSpan.FromSeconds(130));
                        await Task.Run(() => GestorTunelElevado.EjecutarSolicitudPendiente(), ctsSol.Token).WaitAsync(ctsSol.Token);
                        RegistroLogZalraRa.Info("Servicio", "Solicitud de túnel elevado ejecutada");
                    }
                    catch (OperationCanceledException)
                    {
                        // Catches both the timeout and a service stop; on a stop, the following
                        // Task.Delay throws again and the outer catch ends the loop.
                        RegistroLogZalraRa.Aviso("Servicio", "Timeout ejecutando solicitud de túnel elevado");
                    }
                    catch (Exception exSol)
                    {
                        RegistroLogZalraRa.Aviso("Servicio", "Error ejecutando túnel elevado: " + exSol.Message);
                    }
                    await Task.Delay(IntervaloVigilanciaMs, stoppingToken);
                    continue;
                }

                // Instalación/actualización: el servicio reintenta disparar ZalraRaActualizador (task como user),
                // no ejecuta el paquete aquí.
                if (GestorInstalacionElevada.HaySolicitudPendiente())
                {
                    // While an install is already running, only wait 2 s and check again, without
                    // triggering the task.
                    if (GestorInstalacionElevada.HayInstalacionEnCurso())
                    {
                        await Task.Delay(IntervaloVigilanciaMs, stoppingToken);
                        continue;
                    }

                    RegistroLogZalraRa.Info("Servicio", "Actualización pendiente: disparando tarea del usuario");
                    if (!GestorInstalacionElevada.DispararTareaActualizador())
                        RegistroLogZalraRa.Aviso("Servicio", "No se pudo disparar ZalraRaActualizador — reintento en 30 s");
                    // Waits 30 s whether or not the trigger succeeded, before the pending request
                    // is looked at again.
                    await Task.Delay(TimeoutVigilanciaMs, stoppingToken);
                    continue;
                }

                // Runs on every pass with no pending request, whatever the reconnection setting; a
                // cancellation rethrown from it ends the loop.
                await IntentarActualizarWireGuardAsync(stoppingToken);

                // When automatic reconnection is off, neither vigilance nor scheduled self-repair
                // runs.
                if (_gestor.Configuracion.ReconexionAutomatica)
                {
                    try
                    {
                        using var ctsVig = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                        ctsVig.CancelAfter(TimeSpan.FromMilliseconds(TimeoutVigilanciaMs));
                        await _vigilancia.MantenerRedesVivasAsync();
                    }
                    catch (OperationCanceledException)
                    {
                        RegistroLogZalraRa.Aviso("Servicio", "Timeout en vigilancia de redes");
                    }
                    catch (Exception exVig)
                    {
                        RegistroLogZalraRa.Aviso("Servicio", "Error en vigilancia: " + exVig.Message);
                    }

                    await IntentarAutoreparacionProgramadaAsync(stoppingToken);
                }

                await Task.Delay(IntervaloVigilanciaMs, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Any cancellation thrown during a pass, from a delay or a rethrow, ends the loop
                // and leads to the shutdown cleanup.
                break;
            }
            catch (Exception ex)
            {
                // No matamos el hosted service por un ciclo fallido: sólo
                // se registra y se reintenta al siguiente intervalo.
                RegistroLogZalraRa.Excepcion("Servicio", ex, "Ciclo vigilancia");
                _logger.LogWarning(ex, "Ciclo de vigilancia falló; reintentando...");
                // The pause keeps a repeatedly failing pass from spinning; a stop during the pause
                // also ends the loop.
                try { await Task.Delay(IntervaloVigilanciaMs, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        // Limpiar señales de túnel obsoletas para que el siguiente arranque
        // no herede operaciones colgadas.
        try
        {
            // Runs once the loop has ended on stop, matching the cleanup done at startup.
            GestorTunelElevado.LimpiarSenalesObsoletas();
            RegistroLogZalraRa.Info("Servicio", "Señales de túnel limpiadas al detener servicio");
        }
        catch (Exception exd)
        {
            _logger.LogWarning(exd, "Error limpiando señales de túnel al detener");
        }

        RegistroLogZalraRa.Arranque("Servicio Windows detenido");
        _logger.LogInformation("ZalraRa servicio detenido correctamente");
    }

    private static async Task IntentarActualizarWireGuardAsync(CancellationToken stoppingToken)
    {
        try
        {
            await GestorActualizacionWireGuard.EjecutarSiTocaAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a service stop is not logged as a failed update check.
            throw;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("WireGuardUpdate", "Comprobación falló: " + ex.Message);
        }
    }

    /// <summary>
    /// Corre la escalera de autorreparación si ya pasó el intervalo o si el
    /// contador de fallos de reconexión alcanzó el umbral.
    /// </summary>
    private async Task IntentarAutoreparacionProgramadaAsync(CancellationToken stoppingToken)
    {
        var ahora = DateTime.UtcNow;
        // Example: with the last repair at 10:00, a check at 10:04:59 gives false and one at
        // 10:05:00 gives true.
        var porTiempo = (ahora - _ultimaAutoreparacionUtc) >= TimeSpan.FromMinutes(IntervaloAutoreparacionMin);
        // The counter belongs to GestorAutoreparacionTunel; this method only reads it and never
        // resets it.
        var porFallos = GestorAutoreparacionTunel.FallosReconexionConsecutivos >= FallosParaAutoreparacion;
        if (!porTiempo && !porFallos)
            return;

        // Coordinación: si hay una operación de túnel en curso, el servicio
        // no lanza la escalera hasta que termine.
        if (GestorTunelElevado.HayOperacionEnCurso())
            return;

        try
        {
            RegistroLogZalraRa.Info("Autoreparacion",
                $"Escalera programada (tiempo={porTiempo} fallos={GestorAutoreparacionTunel.FallosReconexionConsecutivos})");
            await GestorAutoreparacionTunel.EjecutarAsync(_gestor, ModoAutoreparacion.Automatico,
                permitirUacUsuario: !GestorTunelElevado.EjecutandoComoServicioWindows());
            // The time captured before the ladder is stored, so the interval counts from when the
            // run started. It is updated only on success; after a failure porTiempo stays true and
            // the ladder is retried on the next eligible pass, about 2 s later.
            _ultimaAutoreparacionUtc = ahora;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Autoreparacion", "Escalera programada falló: " + ex.Message);
        }
    }
}
