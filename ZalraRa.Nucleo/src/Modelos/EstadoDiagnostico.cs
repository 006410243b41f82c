namespace ZalraRa.Nucleo.Modelos;

public enum EstadoDiagnostico
{
    Ok,
    Aviso,
    Error,
}

public enum ModoPermisosProgramData
{
    /// <summary>
    /// Default value, so unset settings keep the standard permissions.
    /// </summary>
    Predeterminado,
    Usuarios,
    Everyone,
    /// <summary>Sin cambio de ACL: la reparación de permisos se omite (último, porque config.json guarda el número).</summary>
    Ninguno,
}

public enum TipoServicioEstacion
{
    MySql,
    Postgres,
    SqlServer,
}
