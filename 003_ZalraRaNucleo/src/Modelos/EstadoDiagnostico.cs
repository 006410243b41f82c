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
}

public enum TipoServicioEstacion
{
    MySql,
    Postgres,
    SqlServer,
}
