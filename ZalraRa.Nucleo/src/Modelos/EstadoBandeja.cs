namespace ZalraRa.Nucleo.Modelos;

public enum EstadoBandeja
{
    SinConexion,
    TunelDetenido,
    TunelActivo,
    /// <summary>
    /// Members run from worst to best tunnel state, then the mixed and failed outcomes.
    /// </summary>
    PeersEnLinea,
    /// <summary>Túnel y conectividad OK sin necesidad de MySQL/Postgres/SQL Server.</summary>
    Alcanzable,
    /// <summary>Túnel y peer OK, pero algún servicio (p. ej. MySQL) devolvió error; el túnel sigue operativo.</summary>
    Parcial,
    Error,
    /// <summary>Peers vistos solo por el latido del coordinador, sin ping por el túnel (último para no mover los valores).</summary>
    LatidoSinTunel,
}

public enum EstadoPrueba
{
    /// <summary>
    /// First member, so new and deserialized models start as untested.
    /// </summary>
    SinProbar,
    Ok,
    Fallo,
    Probando,
}

public enum EstadoServicioPersistente
{
    NoInstalado,
    Detenido,
    EnEjecucion,
}
