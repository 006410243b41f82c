using System.Diagnostics;
using Xunit;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Pruebas;

// Pestaña Equipos: rejilla con ping y bases de datos, servicios de estación, nueva estación (con el
// respaldo SSH al VPS), exportar conf, editar alias y eliminar estación, contra el coordinador simulado.
public class PruebasEstacionesHub
{
    /// <summary>
    /// Ports 3306 and 5432 share the same zalra credentials, and the Ok assertions only pass if the
    /// local servers accept them.
    /// </summary>
    private static List<ServicioEstacionInput> ServiciosBd() =>
    [
        new() { Etiqueta = "MySQL", Tipo = "mysql", Puerto = 3306, Usuario = "zalra", Clave = "zalra1234", Orden = 0 },
        new() { Etiqueta = "Postgres", Tipo = "postgres", Puerto = 5432, Usuario = "zalra", Clave = "zalra1234", Orden = 1 },
    ];

    [Fact]
    public async Task RejillaConPingYBasesDeDatos()
    {
        using var coord = new Coordinador();
        var gestor = await coord.GestorConSesionAsync();
        var alta = await new GestorInventarioHub(gestor).CrearEstacionAsync("caja1");
        await gestor.GuardarServiciosEstacionAsync(alta.Estacion.Id, ServiciosBd());

        var monitor = new MonitorPeers(gestor);
        Assert.True(await monitor.RefrescarAhoraAsync());

        var peer = Assert.Single(monitor.Peers);
        // The first station created in the default subnet gets .2.
        Assert.Equal("127.50.1.2", peer.IpAsignada);
        Assert.Equal(EstadoPrueba.Ok, peer.Ping);
        Assert.Equal(2, peer.Servicios.Count);
        // The assertion message carries the label and the error detail, so the failing service is
        // named in the test output.
        Assert.All(peer.Servicios, s => Assert.True(s.Estado == EstadoPrueba.Ok, s.Etiqueta + ": " + s.DetalleError));
    }

    [Fact]
    public async Task ServiciosCargarGuardarYProbar()
    {
        using var coord = new Coordinador();
        var gestor = await coord.GestorConSesionAsync();
        var alta = await new GestorInventarioHub(gestor).CrearEstacionAsync("caja1");
        string id = alta.Estacion.Id;
        await gestor.GuardarServiciosEstacionAsync(id, ServiciosBd());

        // Como el diálogo: se carga con credenciales y se guarda sin tocar la contraseña (va vacía).
        var cargados = await gestor.ListarServiciosEstacionAsync(id, true);
        Assert.Equal(new[] { "zalra1234", "zalra1234" }, cargados.Select(s => s.Clave));
        // Clave is sent empty. The check below shows the stored Postgres password survives, so an
        // empty Clave leaves the saved one unchanged.
        var entradas = cargados.Select(s => new ServicioEstacionInput
            { Id = s.Id, Etiqueta = s.Etiqueta, Tipo = s.Tipo, Puerto = s.Puerto, Usuario = s.Usuario, Clave = "", Orden = s.Orden }).ToList();
        await gestor.GuardarServiciosEstacionAsync(id, entradas);

        var pg = (await gestor.ListarServiciosEstacionAsync(id, true)).Single(s => s.Tipo == "postgres");
        Assert.Equal("zalra1234", pg.Clave);
        // The station's own VPN address is probed. It is a loopback address, so the local Postgres
        // answers.
        var (ok, mensaje) = await ServicioPruebasBasesDatos.ProbarServicioAsync(
            pg.ObtenerTipoEnum(), UtilidadesDireccionVpn.SoloHost(alta.Estacion.IpVpn), pg.Puerto, pg.Usuario, pg.Clave);
        Assert.True(ok, mensaje);
    }

    [Fact]
    public async Task ReglasDeLaPruebaDeServicio()
    {
        // Input is checked before any connection: a whitespace-only IP counts as empty, and ports
        // 0 and 65536 both fall outside 1 to 65535.
        Assert.Equal((false, "IP vacía"), await ServicioPruebasBasesDatos.ProbarServicioAsync(TipoServicioEstacion.MySql, " ", 3306, "zalra", "x"));
        Assert.Equal((false, "Puerto inválido"), await ServicioPruebasBasesDatos.ProbarServicioAsync(TipoServicioEstacion.MySql, "127.0.0.1", 0, "zalra", "x"));
        Assert.Equal((false, "Puerto inválido"), await ServicioPruebasBasesDatos.ProbarServicioAsync(TipoServicioEstacion.Postgres, "127.0.0.1", 65536, "zalra", "x"));

        // Contraseña errónea: la primera línea del error del servidor.
        var (ok, msg) = await ServicioPruebasBasesDatos.ProbarServicioAsync(TipoServicioEstacion.MySql, "127.0.0.1", 3306, "zalra", "mala");
        Assert.False(ok);
        Assert.StartsWith("Access denied for user 'zalra'", msg);
        (ok, msg) = await ServicioPruebasBasesDatos.ProbarServicioAsync(TipoServicioEstacion.Postgres, "127.0.0.1", 5432, "zalra", "mala");
        Assert.False(ok);
        Assert.Contains("password authentication failed", msg);

        // Puerto cerrado: error de conexión dentro del límite de 5 s.
        var reloj = Stopwatch.StartNew();
        // Nothing listens on a fresh free port. The 6 s bound leaves one second of margin over the
        // 5 s connect limit.
        Assert.Equal((false, "Unable to connect to any of the specified MySQL hosts."),
            await ServicioPruebasBasesDatos.ProbarServicioAsync(TipoServicioEstacion.MySql, "127.0.0.1", Entorno.PuertoLibre(), "zalra", "x"));
        Assert.True(reloj.Elapsed < TimeSpan.FromSeconds(6), reloj.Elapsed.ToString());

        // SQL Server (ausente aquí): primera línea del error cortada a 80 caracteres, sin excepción.
        (ok, msg) = await ServicioPruebasBasesDatos.ProbarServicioAsync(TipoServicioEstacion.SqlServer, "127.0.0.1", 1433, "zalra", "x");
        Assert.False(ok);
        // 81 is the 80 characters kept plus the single ellipsis character.
        Assert.Equal(81, msg.Length);
        Assert.EndsWith("…", msg);
    }

    [Fact]
    public async Task NuevaEstacionRegistradaPorSshCuandoElCoordinadorNoPuede()
    {
        // peers.txt del VPS guarda todas las ejecuciones: una subred propia evita direcciones ya usadas.
        var r = new Random();
        // Random octets give 127.100–249.0–255.0/24. Pointing --script-vps at a missing path stops
        // the coordinator from registering the peer itself, which forces the SSH fallback.
        using var coord = new Coordinador($"--script-vps /nonexistent --subred 127.{r.Next(100, 250)}.{r.Next(256)}.0/24");
        var gestor = await coord.GestorConSesionAsync();
        var inventario = new GestorInventarioHub(gestor);

        // Sin SSH configurado la estación queda sin registrar y el motivo llega al diálogo.
        var sinSsh = await inventario.CrearEstacionAsync("caja-sin-ssh", "", "Sin SSH");
        Assert.False(sinSsh.RegistradoVps);
        // The reason is prefixed with "SSH: " before the error text.
        Assert.Equal("SSH: SSH VPS no configurado.", sinSsh.ErrorVps);

        gestor.GuardarSshVps("127.0.0.1", "zalravps", "zalravps1234");
        var alta = await inventario.CrearEstacionAsync("caja-ssh", "", "Caja SSH");
        Assert.True(alta.RegistradoVps, alta.ErrorVps);
        // peers.txt is tab-separated, and its third field holds the public key.
        Assert.Contains(File.ReadAllLines("/var/lib/zalrara-vps/peers.txt"),
            l => l.Split('\t').Skip(2).FirstOrDefault() == alta.ClavePublica);
        // The listing reports the station as registered too, not just the creation response.
        Assert.True((await inventario.ListarAsync()).Single(e => e.Id == alta.Estacion.Id).RegistradoVps);

        gestor.GuardarSshVps("127.0.0.1", "zalravps", "mala");
        var fallo = await inventario.CrearEstacionAsync("caja-clave-mala");
        Assert.False(fallo.RegistradoVps);
        // A wrong SSH password surfaces the server's "Permission denied" after the same prefix.
        Assert.StartsWith("SSH: Permission denied", fallo.ErrorVps);
    }

    [Fact]
    public async Task ExportarConfPropiaCacheadaYPlantilla()
    {
        using var coord = new Coordinador();
        var gestor = await coord.GestorConSesionAsync();
        var inventario = new GestorInventarioHub(gestor);
        var propia = await inventario.CrearEstacionAsync("propia");
        var cacheada = await inventario.CrearEstacionAsync("cacheada");
        var otra = await inventario.CrearEstacionAsync("otra");
        // Only cacheada's creation response is cached. This gives the three export cases: the
        // activated station, the cached station, and neither.
        AlmacenConfEstacionesHub.Guardar(cacheada.Estacion.Id, cacheada);

        // Activating propia and saving its parsed conf as the hub config makes propia the station
        // holding a private key.
        var act = (await GestorActivacionHub.ActivarAsync(coord.Url, propia.Estacion.Id, propia.Estacion.IpVpn, propia.ClaveActivacion))!;
        var hub = GestorHubWireGuard.ParsearTextoConf(act.ConfCliente)!;
        gestor.GuardarConfigHub(hub);

        var monitor = new MonitorPeers(gestor);
        await monitor.RefrescarAhoraAsync(false);
        GestorExportacionConfHub.DatosExportacion Exportar(RespuestaAltaEstacionHub r) =>
            GestorExportacionConfHub.ObtenerDatos(gestor, monitor.Peers.Single(p => p.Id == r.Estacion.Id));

        var d = Exportar(propia);
        Assert.True(d.TieneClavePrivada);
        // Carriage returns are stripped so the line check works whatever line ending the conf
        // uses.
        Assert.Contains("PrivateKey = " + act.ClavePrivada + "\n", d.ConfCliente.Replace("\r", ""));
        Assert.Contains("Address = 127.50.1.2/32", d.BloqueInterface);
        Assert.StartsWith("[Peer]", d.BloquePeer);

        // A cached station exports the cached conf and activation key unchanged, but without a
        // private key.
        d = Exportar(cacheada);
        Assert.False(d.TieneClavePrivada);
        Assert.Equal(cacheada.ConfCliente, d.ConfCliente);
        Assert.Equal(cacheada.ClaveActivacion, d.ClaveActivacion);

        d = Exportar(otra);
        Assert.False(d.TieneClavePrivada);
        Assert.Equal($"# ZalraRa-Estacion: {otra.Estacion.Id}\n[Interface]\n# Active con clave de activación en la app\n"
            + "PrivateKey = <ACTIVAR-CON-CLAVE>\nAddress = 127.50.1.4/32\n\n[Peer]\n"
            + $"PublicKey = {hub.ClavePublicaHub}\nAllowedIPs = 127.50.1.0/24\nEndpoint = 127.0.0.1:51820\nPersistentKeepalive = 25\n",
            d.ConfCliente);
        // The suggested file name is the station name plus ".conf".
        Assert.Equal("otra.conf", d.NombreArchivoSugerido);
    }

    [Fact]
    public async Task EditarAlias()
    {
        using var coord = new Coordinador();
        var gestor = await coord.GestorConSesionAsync();
        var inventario = new GestorInventarioHub(gestor);
        var alta = await inventario.CrearEstacionAsync("caja1", "", "Vieja");

        Assert.True(UtilidadesNombrePeer.EsAliasValido("Caja nueva"));
        // Spaces are accepted, but parentheses make an alias invalid.
        Assert.False(UtilidadesNombrePeer.EsAliasValido("Caja (1)"));
        // The updated station is returned; the listing then confirms the coordinator kept the new
        // alias.
        Assert.Equal("Caja nueva", (await inventario.ActualizarAliasAsync(alta.Estacion.Id, "Caja nueva"))!.Alias);
        Assert.Equal("Caja nueva", (await inventario.ListarAsync()).Single().Alias);
    }

    [Fact]
    public async Task EliminarEstacionYSuConfCacheada()
    {
        using var coord = new Coordinador();
        var gestor = await coord.GestorConSesionAsync();
        var inventario = new GestorInventarioHub(gestor);
        var alta = await inventario.CrearEstacionAsync("caja1");
        var queda = await inventario.CrearEstacionAsync("caja2");
        AlmacenConfEstacionesHub.Guardar(alta.Estacion.Id, alta);
        AlmacenConfEstacionesHub.Guardar(queda.Estacion.Id, queda);

        await inventario.EliminarAsync(alta.Estacion.Id);
        // Deleting at the coordinator and removing the cached conf are separate calls. The
        // assertions check that only the deleted station's cache entry is gone.
        AlmacenConfEstacionesHub.Eliminar(alta.Estacion.Id);

        Assert.Equal(queda.Estacion.Id, (await inventario.ListarAsync()).Single().Id);
        Assert.Null(AlmacenConfEstacionesHub.IntentarObtener(alta.Estacion.Id));
        Assert.NotNull(AlmacenConfEstacionesHub.IntentarObtener(queda.Estacion.Id));
    }
}
