using Xunit;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Pruebas;

// Pestaña Equipos: Probar URL, Enviar código, Iniciar y Cerrar sesión contra el coordinador simulado.
public class PruebasSesionCoordinador
{
    [Fact]
    public async Task ProbarUrlEnviarCodigoIniciarYCerrarSesion()
    {
        using var coord = new Coordinador();
        Assert.True(await new ClienteCoordinador(coord.Url, "").ProbarSaludAsync());

        var gestor = await coord.GestorConSesionAsync();
        Assert.False(string.IsNullOrEmpty(new AlmacenConfiguracion().Cargar().Token));

        gestor.LimpiarSesion();
        Assert.True(string.IsNullOrEmpty(new AlmacenConfiguracion().Cargar().Token));

        // Con un token caducado en memoria, un 401 adopta la sesión que otro proceso guardó después
        // en vez de borrarla.
        Entorno.Reiniciar(coord.Url, c => c.Token = "caducado");
        var viejo = new GestorRedes();
        await coord.GestorConSesionAsync();
        var tokenNuevo = new AlmacenConfiguracion().Cargar().Token;
        await viejo.ListarEstacionesHubAsync();
        Assert.Equal(tokenNuevo, new AlmacenConfiguracion().Cargar().Token);
    }
}
