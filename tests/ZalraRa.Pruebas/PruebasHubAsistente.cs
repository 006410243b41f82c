using Xunit;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Pruebas;

// Asistente Hub VPN: activar estación, importar .conf, generar claves, guardar y conectar.
public class PruebasHubAsistente
{
    [Fact]
    public async Task ImportarActivarGuardarYConectar()
    {
        using var coord = new Coordinador();
        var gestor = await coord.GestorConSesionAsync();
        var alta = await new GestorInventarioHub(gestor).CrearEstacionAsync("caja1");

        // Importar el .conf que entrega el alta: datos del hub y de la estación, sin clave privada.
        string ruta = Entorno.Datos("caja1.conf");
        File.WriteAllText(ruta, alta.ConfCliente);
        var importado = GestorHubWireGuard.ParsearArchivoConf(ruta)!;
        Assert.Equal(alta.Estacion.Id, importado.EstacionIdActivacion);
        Assert.Equal("127.50.1.2", importado.IpCliente);
        Assert.Equal("127.0.0.1:51820", importado.EndpointHub);
        Assert.Equal("", importado.ClavePrivada);
        Assert.False(importado.EstaCompleto());

        // Activar con una clave ajena falla; con la suya trae las claves.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            GestorActivacionHub.ActivarAsync(gestor.Configuracion.UrlCoordinador, importado.EstacionIdActivacion, importado.IpCliente, "AAAA-BBBB"));
        Assert.Contains("403", error.Message);
        var act = (await GestorActivacionHub.ActivarAsync(gestor.Configuracion.UrlCoordinador,
            importado.EstacionIdActivacion, importado.IpCliente, " " + alta.ClaveActivacion + " "))!;
        Assert.Equal(alta.ClavePublica, act.ClavePublica);
        Assert.Equal(44, act.ClavePrivada.Length);

        // Sin wg.exe no hay claves nuevas ni derivación de la pública.
        var sinWg = Assert.Throws<InvalidOperationException>(() => GestorHubWireGuard.GenerarPlantillaNueva("127.50.1.2"));
        Assert.Equal("wg.exe requerido para generar claves públicas.", sinWg.Message);
        Assert.False(GeneradorClavesWireGuard.IntentarDerivarPublica(act.ClavePrivada, out _));

        // Guardar y conectar.
        importado.ClavePrivada = act.ClavePrivada;
        Assert.True(importado.EstaCompleto());
        gestor.GuardarConfigHub(importado);
        Assert.Equal(act.ClavePrivada, new AlmacenConfiguracion().Cargar().Hub.ClavePrivada);
        Assert.Equal($"[Interface]\nPrivateKey = {act.ClavePrivada}\nAddress = 127.50.1.2/32\n\n[Peer]\n"
            + $"PublicKey = {importado.ClavePublicaHub}\nAllowedIPs = 127.50.1.0/24\nEndpoint = 127.0.0.1:51820\nPersistentKeepalive = 25\n",
            File.ReadAllText(Path.Combine(Entorno.Datos("tuneles"), "RH_Hub.conf")).Replace("\r", ""));

        var sinWireGuard = await Assert.ThrowsAsync<InvalidOperationException>(() => gestor.ConectarHubAsync(false));
        Assert.Contains("WireGuard", sinWireGuard.Message);
    }
}
