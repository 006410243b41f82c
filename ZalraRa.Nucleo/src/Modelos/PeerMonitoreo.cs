/*
 * Models one peer in the monitor: identity, assigned addressing, the coordinator's online flag, a
 * ping result with latency, and per-service probe results. The derived text and EnLineaReal read
 * only Ping, LatenciaMs, EsPropio and TunelLocalActivo, so EnLineaCoordinador and EsInventarioHub
 * never change them.
 */
namespace ZalraRa.Nucleo.Modelos;

public class PeerMonitoreo
{
    public string Id { get; set; } = "";
    public string RedId { get; set; } = "";
    public string NombreRed { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string NombreHost { get; set; } = "";
    public string Alias { get; set; } = "";
    public string IpVirtual { get; set; } = "";
    public string IpAsignada { get; set; } = "";
    public string MascaraAsignada { get; set; } = "";
    /// <summary>
    /// Unlike the other text fields, this starts as a dash rather than empty.
    /// </summary>
    public string GatewayAsignado { get; set; } = "—";
    public bool EnLineaCoordinador { get; set; }
    public EstadoPrueba Ping { get; set; }
    public int LatenciaMs { get; set; }
    public List<PruebaServicioMonitoreo> Servicios { get; set; } = new();
    public bool EsPropio { get; set; }
    public bool TunelLocalActivo { get; set; }

    public bool EnLineaReal => Ping == EstadoPrueba.Ok;

    /// <summary>Fila del aviso opaco (inventario hub): no es un agente ZalraRa con token.</summary>
    public bool EsInventarioHub { get; set; }

    public string TextoCoordinador => TextoEstadoVpnHub();

    /// <summary>
    /// The checks run in order, so the own peer with an active local tunnel reads as online even
    /// when Ping is Fallo or SinProbar; otherwise Ping alone decides.
    /// </summary>
    private string TextoEstadoVpnHub()
    {
        if (EsPropio && TunelLocalActivo) return "En línea (tú)";
        if (Ping == EstadoPrueba.Ok) return "En línea";
        if (Ping == EstadoPrueba.Fallo) return "Fuera de línea";
        if (Ping == EstadoPrueba.Probando) return "Comprobando…";
        return "Sin probar";
    }

    /// <summary>
    /// Latency is shown only for Ok, e.g. Ok with LatenciaMs 42 gives "42 ms"; SinProbar falls to
    /// the dash.
    /// </summary>
    public string TextoPing => Ping switch
    {
        EstadoPrueba.Ok => $"{LatenciaMs} ms",
        EstadoPrueba.Fallo => "Sin respuesta",
        EstadoPrueba.Probando => "…",
        _ => "—",
    };

    /// <summary>
    /// False when Servicios is empty; one Ok entry is enough whatever the others report.
    /// </summary>
    public bool AlgunServicioOk => Servicios.Any(s => s.Estado == EstadoPrueba.Ok);
}

public class PruebaServicioMonitoreo
{
    public string ServicioId { get; set; } = "";
    public string Etiqueta { get; set; } = "";
    public int Puerto { get; set; }
    public TipoServicioEstacion Tipo { get; set; }
    public EstadoPrueba Estado { get; set; }
    public string Usuario { get; set; } = "";
    public string Clave { get; set; } = "";
    public string DetalleError { get; set; } = "";
}
