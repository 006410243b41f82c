using Xunit;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Pruebas;

// Textos de la rejilla de estaciones y el tipo de servicio que elige el driver de base de datos.
public class PruebasMonitorEstaciones
{
    [Fact]
    public void TextosDelPeerSiguenAlPing()
    {
        var peer = new PeerMonitoreo { Ping = EstadoPrueba.Ok, LatenciaMs = 12 };
        Assert.Equal("En línea", peer.TextoCoordinador);
        Assert.Equal("12 ms", peer.TextoPing);

        peer.Ping = EstadoPrueba.Fallo;
        Assert.Equal("Fuera de línea", peer.TextoCoordinador);
        Assert.Equal("Sin respuesta", peer.TextoPing);

        // El equipo propio con túnel activo se ve en línea aunque su ping falle.
        peer.EsPropio = true;
        peer.TunelLocalActivo = true;
        Assert.Equal("En línea (tú)", peer.TextoCoordinador);
    }

    [Fact]
    public void TipoDeServicioIdaYVuelta()
    {
        Assert.Equal(TipoServicioEstacion.Postgres, new ServicioEstacionHub { Tipo = " Postgres " }.ObtenerTipoEnum());
        Assert.Equal(TipoServicioEstacion.SqlServer, new ServicioEstacionHub { Tipo = "oracle" }.ObtenerTipoEnum());
        Assert.Equal("mysql", ServicioEstacionHub.TipoAString(TipoServicioEstacion.MySql));
    }
}
