/*
 * Holds the default name, type string and port for each supported database engine, and checks a
 * type string against the accepted list.
 */
using ZalraRa.Nucleo.Modelos;
using System.Linq;

namespace ZalraRa.Nucleo.Servicios;

public static class PlantillasServicioEstacion
{
    public static readonly (string Nombre, string Tipo, int Puerto) MySql =
        ("MySQL", ServicioEstacionHub.TipoAString(TipoServicioEstacion.MySql), 3306);

    public static readonly (string Nombre, string Tipo, int Puerto) Postgres =
        ("Postgres", ServicioEstacionHub.TipoAString(TipoServicioEstacion.Postgres), 5432);

    public static readonly (string Nombre, string Tipo, int Puerto) SqlServer =
        ("SQL Server", ServicioEstacionHub.TipoAString(TipoServicioEstacion.SqlServer), 1433);

    public static readonly string[] TiposValidos = ["mysql", "postgres", "sqlserver"];

    /// <summary>
    /// Null or blank input is false. Otherwise the value is trimmed and lowercased before the
    /// lookup, so " MySQL " becomes "mysql" and matches.
    /// </summary>
    public static bool EsTipoValido(string? tipo)
    {
        if (string.IsNullOrWhiteSpace(tipo)) return false;
        return TiposValidos.Contains(tipo.Trim().ToLowerInvariant());
    }
}
