/*
 * Keeps an inventory of hub stations as PeerMonitoreo entries, probes them, and derives a tray
 * status from the results. Every public operation runs under one semaphore, waiting up to 15 s for
 * it, so the periodic refresh and on-demand probes never change _peers or peer state at the same
 * time. A refresh loads stations into a fresh list and swaps it into _peers only when loading
 * succeeds. It then pings remote peers one at a time, tests the services of those that answer,
 * recomputes the tray status and raises PeersActualizados. Service tests fetch any missing
 * credentials first and run at most four at a time per peer.
 */
using System.Net;
using System.Net.Http;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Inventario del hub (hub-vps) con refresco de peers y salud del túnel.
/// </summary>
public class MonitorPeers : IAsyncDisposable
{
    /// <summary>
    /// On timeout, callers get false, an error tuple, or a silent return, depending on the method.
    /// </summary>
    private static readonly TimeSpan TimeoutMutexRefresco = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Upper bound on concurrent service tests for a single peer.
    /// </summary>
    private const int MaxPruebasParalelas = 4;

    public event Action<IReadOnlyList<PeerMonitoreo>>? PeersActualizados;

    public event Action<EstadoBandeja>? EstadoBandejaCambiado;

    private readonly GestorRedes _gestor;
    private readonly List<PeerMonitoreo> _peers = new();
    /// <summary>
    /// Single-holder lock that guards _peers and the probe state of each peer.
    /// </summary>
    private readonly SemaphoreSlim _mutexRefresco = new(1, 1);
    /// <summary>
    /// Token source for the periodic loop; Iniciar cancels the previous loop's token before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource? _refresco;
    private EstadoBandeja _estadoBandeja;

    /// <summary>
    /// AsReadOnly wraps the live list, so readers see later swaps rather than a snapshot.
    /// </summary>
    public IReadOnlyList<PeerMonitoreo> Peers => _peers.AsReadOnly();

    public EstadoBandeja EstadoBandeja => _estadoBandeja;

    public MonitorPeers(GestorRedes gestor)
    {
        _gestor = gestor;
    }

    public void Iniciar()
    {
        _refresco?.Cancel();
        _refresco = new CancellationTokenSource();
        // Fire-and-forget. The loop ends when its token is cancelled, because Task.Delay throws on
        // cancellation.
        _ = CicloRefrescoAsync(_refresco.Token);
    }

    public void Detener()
    {
        _refresco?.Cancel();
    }

    /// <summary>
    /// Returns false only when the lock is not obtained. A 401 from loading propagates out after
    /// the lock is released. With probarRed false, only the inventory is reloaded.
    /// </summary>
    public async Task<bool> RefrescarAhoraAsync(bool probarRed = true)
    {
        if (!await IntentarTomarMutexRefrescoAsync())
            return false;

        try
        {
            await CargarPeersAsync();
            if (probarRed)
                await ProbarPeersRemotosAsync();
            // Forced, so subscribers receive the status after every refresh even when it has not
            // changed.
            ActualizarEstadoBandeja(true);
            PeersActualizados?.Invoke(_peers.AsReadOnly());
            return true;
        }
        finally
        {
            _mutexRefresco.Release();
        }
    }

    /// <summary>Solo prueba ping (no prueba servicios).</summary>
    public async Task<(bool ok, int latenciaMs, string mensajeError)> ProbarSoloPingAsync(string peerId)
    {
        if (!await IntentarTomarMutexRefrescoAsync())
            return (false, 0, "Refresco en curso; inténtalo en unos segundos");

        try
        {
            var peer = _peers.FirstOrDefault(p => p.Id == peerId);
            if (peer == null || peer.EsPropio)
                return (false, 0, "Peer inválido");

            var host = ObtenerIpHostPeer(peer);
            if (string.IsNullOrWhiteSpace(host))
                return (false, 0, "Sin IP asignada");

            // The in-progress state is published before the await so that listeners can show it
            // while the ping runs.
            peer.Ping = EstadoPrueba.Probando;
            PeersActualizados?.Invoke(_peers.AsReadOnly());

            var ping = await ServicioPruebasRed.ProbarPingAsync(host);
            peer.Ping = ping.ok ? EstadoPrueba.Ok : EstadoPrueba.Fallo;
            peer.LatenciaMs = ping.latenciaMs;
            // A failed ping leaves the services untestable, so they are reset to SinProbar.
            if (!ping.ok)
                MarcarServicios(peer, EstadoPrueba.SinProbar);
            ActualizarEstadoBandeja();
            PeersActualizados?.Invoke(_peers.AsReadOnly());
            return ping;
        }
        finally
        {
            _mutexRefresco.Release();
        }
    }

    public async Task ProbarPeerAsync(string peerId)
    {
        if (!await IntentarTomarMutexRefrescoAsync())
            return;

        try
        {
            var peer = _peers.FirstOrDefault(p => p.Id == peerId);
            if (peer == null || peer.EsPropio)
                return;

            peer.Ping = EstadoPrueba.Probando;
            MarcarServicios(peer, EstadoPrueba.Probando);
            PeersActualizados?.Invoke(_peers.AsReadOnly());

            var ping = await ServicioPruebasRed.ProbarPingAsync(ObtenerIpHostPeer(peer));
            peer.Ping = ping.ok ? EstadoPrueba.Ok : EstadoPrueba.Fallo;
            peer.LatenciaMs = ping.latenciaMs;

            // Services are only tested after a successful ping; otherwise they go back to
            // SinProbar.
            if (ping.ok)
                await ProbarServiciosPeerInternoAsync(peer);
            else
                MarcarServicios(peer, EstadoPrueba.SinProbar);

            ActualizarEstadoBandeja();
            PeersActualizados?.Invoke(_peers.AsReadOnly());
        }
        finally
        {
            _mutexRefresco.Release();
        }
    }

    public async Task ProbarServiciosPeerAsync(string peerId)
    {
        if (!await IntentarTomarMutexRefrescoAsync())
            return;

        try
        {
            var peer = _peers.FirstOrDefault(p => p.Id == peerId);
            if (peer == null || peer.EsPropio)
                return;

            MarcarServicios(peer, EstadoPrueba.Probando);
            PeersActualizados?.Invoke(_peers.AsReadOnly());

            await ProbarServiciosPeerInternoAsync(peer);
            ActualizarEstadoBandeja();
            PeersActualizados?.Invoke(_peers.AsReadOnly());
        }
        finally
        {
            _mutexRefresco.Release();
        }
    }

    private async Task CicloRefrescoAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Every exception is swallowed here, including a 401 that RefrescarAhoraAsync lets
            // through.
            try { await RefrescarAhoraAsync(); }
            catch { }
            // The delay starts after the refresh finishes, so the period is the refresh time plus
            // 30 s.
            await Task.Delay(TimeSpan.FromSeconds(30), token);
        }
    }

    private async Task CargarPeersAsync()
    {
        // Load into a new list first. If a 401 propagates or the load fails, _peers is left
        // untouched.
        var peers = new List<PeerMonitoreo>();
        // On false, _peers keeps its previous contents.
        if (!await CargarPeersHubAsync(peers))
            return;

        _peers.Clear();
        _peers.AddRange(peers);
    }

    /// <summary>False when listing the stations failed with anything but a 401.</summary>
    private async Task<bool> CargarPeersHubAsync(List<PeerMonitoreo> nuevos)
    {
        // Without a token this returns true with no entries, so CargarPeersAsync clears _peers.
        if (string.IsNullOrWhiteSpace(_gestor.Configuracion.Token))
            return true;

        List<EstacionHub> estaciones;
        try
        {
            estaciones = await _gestor.ListarEstacionesHubAsync();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Only 401 propagates to callers. Every other failure returns false. In the periodic
            // loop even the 401 is swallowed.
            throw;
        }
        catch
        {
            // Any failure other than a 401 keeps the previous inventory.
            return false;
        }

        // An empty local IP means no station can be matched as this machine.
        var ipLocal = _gestor.Configuracion.Hub.IpCliente?.Trim() ?? "";
        var nombreInterfaz = GestorHubWireGuard.NombreInterfaz;
        var cidrCliente = MarcaApp.SubredHubPorDefecto;

        foreach (var e in estaciones)
        {
            // A station is this machine when the host part of its VPN address equals the local
            // client IP, ignoring case.
            var esPropio = !string.IsNullOrEmpty(ipLocal) &&
                string.Equals(UtilidadesDireccionVpn.SoloHost(e.IpVpn), ipLocal, StringComparison.OrdinalIgnoreCase);

            var aliasCoord = e.Alias;
            // For this machine's station, a missing coordinator alias falls back to the locally
            // configured alias.
            if (esPropio && string.IsNullOrWhiteSpace(aliasCoord))
                aliasCoord = _gestor.Configuracion.AliasEquipo;

            var nombreMostrado = UtilidadesNombrePeer.ComponerNombreEnRed(e.Nombre, aliasCoord);

            // The interface name is passed only for this machine's peer; remote peers resolve from
            // the address and subnet alone.
            var (ipAsignada, mascara, gateway) = UtilidadesDireccionVpn.Resolver(
                e.IpVpn,
                cidrCliente,
                esPropio,
                esPropio ? nombreInterfaz : null);

            // Only this machine's peer gets a live tunnel health check; remote peers always get
            // false.
            nuevos.Add(new PeerMonitoreo
            {
                Id = e.Id,
                RedId = GestorHubWireGuard.RedIdHub,
                NombreRed = "Hub VPS",
                Nombre = nombreMostrado,
                NombreHost = e.Nombre,
                Alias = aliasCoord,
                IpVirtual = e.IpVpn,
                IpAsignada = ipAsignada,
                MascaraAsignada = mascara,
                GatewayAsignado = gateway,
                EsPropio = esPropio,
                EsInventarioHub = true,
                EnLineaCoordinador = e.RegistradoVps,
                TunelLocalActivo = esPropio &&
                    GestorTunelWireGuard.TunelSaludable(nombreInterfaz, _gestor.Configuracion.Hub.IpCliente),
                Servicios = MapearServicios(e.Servicios)
            });
        }

        return true;
    }

    private static List<PruebaServicioMonitoreo> MapearServicios(List<ServicioEstacionHub> servicios)
    {
        var pruebas = new List<PruebaServicioMonitoreo>();
        // Services are ordered by Orden, then Etiqueta, and each one starts as SinProbar.
        foreach (var s in servicios.OrderBy(x => x.Orden).ThenBy(x => x.Etiqueta))
        {
            pruebas.Add(new PruebaServicioMonitoreo
            {
                ServicioId = s.Id,
                Etiqueta = s.Etiqueta,
                Puerto = s.Puerto,
                Tipo = s.ObtenerTipoEnum(),
                Usuario = s.Usuario,
                Clave = s.Clave,
                Estado = EstadoPrueba.SinProbar
            });
        }

        return pruebas;
    }

    private async Task ProbarPeersRemotosAsync()
    {
        // A snapshot list is used, and remote peers are probed one after another.
        var remotos = _peers.Where(p => !p.EsPropio).ToList();
        foreach (var peer in remotos)
        {
            peer.Ping = EstadoPrueba.Probando;
            var ping = await ServicioPruebasRed.ProbarPingAsync(ObtenerIpHostPeer(peer));
            peer.Ping = ping.ok ? EstadoPrueba.Ok : EstadoPrueba.Fallo;
            peer.LatenciaMs = ping.latenciaMs;

            // A peer that answers the ping but has no services keeps its service list untouched.
            if (ping.ok && peer.Servicios.Count > 0)
                await ProbarServiciosPeerInternoAsync(peer);
            else if (!ping.ok)
                MarcarServicios(peer, EstadoPrueba.SinProbar);
        }

        var propio = _peers.FirstOrDefault(p => p.EsPropio);
        // This machine's peer is pinged only while its tunnel is active, and its services are
        // never tested.
        if (propio != null && propio.TunelLocalActivo)
        {
            var pingPropio = await ServicioPruebasRed.ProbarPingAsync(ObtenerIpHostPeer(propio));
            propio.Ping = pingPropio.ok ? EstadoPrueba.Ok : EstadoPrueba.Fallo;
            propio.LatenciaMs = pingPropio.latenciaMs;
        }
    }

    private async Task ProbarServiciosPeerInternoAsync(PeerMonitoreo peer)
    {
        if (peer.Servicios.Count == 0)
            return;

        await CargarCredencialesServiciosAsync(peer);

        var host = ObtenerIpHostPeer(peer);
        // With six services, for example, four tests start at once and the other two wait for free
        // slots.
        var semaforo = new SemaphoreSlim(MaxPruebasParalelas);
        var tareas = peer.Servicios.Select(async svc =>
        {
            await semaforo.WaitAsync();
            try
            {
                svc.Estado = EstadoPrueba.Probando;
                // A service with neither a user nor a password fails without any network call.
                if (string.IsNullOrWhiteSpace(svc.Clave) && string.IsNullOrWhiteSpace(svc.Usuario))
                {
                    svc.Estado = EstadoPrueba.Fallo;
                    svc.DetalleError = "Sin credenciales";
                    return;
                }

                var (ok, detalle) = await ServicioPruebasBasesDatos.ProbarServicioAsync(
                    svc.Tipo, host, svc.Puerto, svc.Usuario, svc.Clave);
                svc.Estado = ok ? EstadoPrueba.Ok : EstadoPrueba.Fallo;
                // The error detail is cleared on success.
                svc.DetalleError = ok ? "" : detalle;
            }
            finally
            {
                semaforo.Release();
            }
        });

        await Task.WhenAll(tareas);
    }

    private async Task CargarCredencialesServiciosAsync(PeerMonitoreo peer)
    {
        // Fetching is skipped only when every service already has a password; otherwise the whole
        // station's service list is requested.
        if (peer.Servicios.All(s => !string.IsNullOrEmpty(s.Clave)))
            return;

        try
        {
            var detalle = await _gestor.ListarServiciosEstacionAsync(peer.Id, true);
            foreach (var svc in peer.Servicios)
            {
                var match = detalle.FirstOrDefault(r => r.Id == svc.ServicioId);
                // A fetched entry overwrites both user and password, but only when it carries a
                // non-empty password.
                if (match != null && !string.IsNullOrEmpty(match.Clave))
                {
                    svc.Clave = match.Clave;
                    svc.Usuario = match.Usuario;
                }
            }
        }
        catch (Exception ex)
        {
            // A fetch failure is only logged. Tests still run with whatever credentials are
            // present, and services with neither a user nor a password then fail.
            RegistroLogZalraRa.Aviso("Monitor", "No se pudieron cargar credenciales: " + ex.Message);
        }
    }

    private static void MarcarServicios(PeerMonitoreo peer, EstadoPrueba estado)
    {
        foreach (var svc in peer.Servicios)
        {
            svc.Estado = estado;
            // Fallo keeps the previous detail; every other state clears it.
            if (estado != EstadoPrueba.Fallo)
                svc.DetalleError = "";
        }
    }

    /// <summary>Recalcula el estado de bandeja sin refrescar los peers.</summary>
    public void ActualizarEstadoTunelLocal()
    {
        // Without a token, the status is computed from an empty peer list, without taking the lock
        // and without forcing a notification.
        if (string.IsNullOrWhiteSpace(_gestor.Configuracion.Token))
        {
            AplicarEstadoBandeja(CalcularEstadoActual(Array.Empty<PeerMonitoreo>()), false);
            return;
        }

        // Non-blocking try. If a refresh holds the lock, this call is skipped, because the refresh
        // recomputes the status when it finishes.
        if (!_mutexRefresco.Wait(0))
            return;

        try
        {
            ActualizarEstadoBandeja();
        }
        finally
        {
            _mutexRefresco.Release();
        }
    }

    /// <summary>
    /// Calcula el estado de bandeja según redes conectadas, salud del túnel y peers.
    /// </summary>
    public static EstadoBandeja CalcularEstadoBandeja(
        bool hayRedesConectadas,
        bool tunelSaludable,
        IReadOnlyList<PeerMonitoreo> peers)
    {
        // Checked in order. For example, with connected networks, a healthy tunnel and one remote
        // peer online but no working service, the result is PeersEnLinea.
        if (!hayRedesConectadas)
            return EstadoBandeja.SinConexion;

        if (!tunelSaludable)
            return EstadoBandeja.TunelDetenido;

        var remotos = peers.Where(p => !p.EsPropio).ToList();
        if (!remotos.Any(p => p.EnLineaReal))
            return EstadoBandeja.TunelActivo;

        if (remotos.Any(p => p.AlgunServicioOk))
            return EstadoBandeja.Alcanzable;

        return EstadoBandeja.PeersEnLinea;
    }

    private EstadoBandeja CalcularEstadoActual(IReadOnlyList<PeerMonitoreo> peers)
    {
        var conectadas = _gestor.Configuracion.Redes.Where(r => r.Conectada).ToList();
        // The tunnel counts as healthy only when some connected network has an active tunnel.
        var tunelSaludable = conectadas.Count > 0 && GestorTunelWireGuard.AlgunaRedConTunelActivo(conectadas);
        return CalcularEstadoBandeja(conectadas.Count > 0, tunelSaludable, peers);
    }

    private void ActualizarEstadoBandeja(bool forzarNotificacion = false)
    {
        // A copy of _peers is passed rather than the live list.
        AplicarEstadoBandeja(CalcularEstadoActual(_peers.ToList()), forzarNotificacion);
    }

    private void AplicarEstadoBandeja(EstadoBandeja nuevo, bool forzarNotificacion)
    {
        // A repeated status raises no event unless notification is forced.
        if (_estadoBandeja == nuevo && !forzarNotificacion)
            return;

        _estadoBandeja = nuevo;
        EstadoBandejaCambiado?.Invoke(nuevo);
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is cancelled before its token source and the semaphore are disposed.
        Detener();
        _refresco?.Dispose();
        _mutexRefresco.Dispose();
        await Task.CompletedTask;
    }

    private async Task<bool> IntentarTomarMutexRefrescoAsync()
    {
        if (await _mutexRefresco.WaitAsync(TimeoutMutexRefresco))
            return true;

        RegistroLogZalraRa.Aviso("Monitor", "Timeout esperando bloqueo de refresco de peers");
        return false;
    }

    private static string ObtenerIpHostPeer(PeerMonitoreo peer)
    {
        // Prefers the assigned IP, falls back to the virtual IP, and keeps only the host part.
        return UtilidadesDireccionVpn.SoloHost(
            string.IsNullOrWhiteSpace(peer.IpAsignada) ? peer.IpVirtual : peer.IpAsignada);
    }
}
