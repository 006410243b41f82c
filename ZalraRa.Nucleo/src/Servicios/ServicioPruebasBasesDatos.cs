/*
 * Tests whether a MySQL, Postgres or SQL Server server accepts a login by opening a connection and
 * running SELECT 1. ProbarServicioAsync validates host and port, picks the engine-specific method,
 * and turns any exception into a short message, so callers always get an (ok, message) pair. Each
 * engine method puts a 5-second connect timeout in its connection string and adds a 5-second
 * cancellation token shared by the open and the query.
 */
using MySqlConnector;
using Npgsql;
using Microsoft.Data.SqlClient;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Prueba de conectividad a motores de bases de datos gestionados desde el Hub.
/// </summary>
public static class ServicioPruebasBasesDatos
{
    /// <summary>
    /// Seconds used both for driver connect timeouts and for the cancellation token around open
    /// plus query.
    /// </summary>
    private const int TimeoutSegundos = 5;

    public static async Task<(bool ok, string mensaje)> ProbarServicioAsync(
        TipoServicioEstacion tipo,
        string host,
        int puerto,
        string usuario,
        string clave)
    {
        // A blank host, or a port outside 1–65535, fails before any connection attempt; this range
        // also keeps the later uint cast for MySQL lossless.
        if (string.IsNullOrWhiteSpace(host))
            return (false, "IP vacía");
        if (puerto is < 1 or > 65535)
            return (false, "Puerto inválido");

        try
        {
            // Any type other than MySql and Postgres is tested as SQL Server.
            return tipo switch
            {
                TipoServicioEstacion.MySql => await ProbarMySqlAsync(host, puerto, usuario, clave),
                TipoServicioEstacion.Postgres => await ProbarPostgresAsync(host, puerto, usuario, clave),
                _ => await ProbarSqlServerAsync(host, puerto, usuario, clave),
            };
        }
        catch (Exception ex)
        {
            // Timeouts arrive here too, as cancellation or driver exceptions, and are shortened
            // like any other error.
            return (false, AcortarError(ex.Message));
        }
    }

    private static async Task<(bool ok, string mensaje)> ProbarMySqlAsync(
        string host, int puerto, string usuario, string clave)
    {
        var csb = new MySqlConnectionStringBuilder
        {
            Server = host,
            Port = (uint)puerto,
            UserID = usuario,
            Password = clave,
            ConnectionTimeout = TimeoutSegundos
        };
        await using var conexion = new MySqlConnection(csb.ConnectionString);
        // The token starts counting when created, so the open and SELECT 1 together must finish
        // within 5 seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSegundos));
        await conexion.OpenAsync(cts.Token);
        await using var cmd = new MySqlCommand("SELECT 1", conexion);
        await cmd.ExecuteScalarAsync(cts.Token);
        return (true, "OK");
    }

    private static async Task<(bool ok, string mensaje)> ProbarPostgresAsync(
        string host, int puerto, string usuario, string clave)
    {
        // Timeout covers connecting and CommandTimeout covers the query, both in seconds.
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = puerto,
            Username = usuario,
            Password = clave,
            Timeout = TimeoutSegundos,
            CommandTimeout = TimeoutSegundos
        };
        await using var conexion = new NpgsqlConnection(csb.ConnectionString);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSegundos));
        await conexion.OpenAsync(cts.Token);
        using var cmd = new NpgsqlCommand("SELECT 1", conexion);
        await cmd.ExecuteScalarAsync(cts.Token);
        return (true, "OK");
    }

    private static async Task<(bool ok, string mensaje)> ProbarSqlServerAsync(
        string host, int puerto, string usuario, string clave)
    {
        // SQL Server takes an explicit port as "<host>,<port>" in the data source, e.g.
        // "<host>,1433".
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = $"{host},{puerto}",
            UserID = usuario,
            Password = clave,
            ConnectTimeout = TimeoutSegundos
        };
        using var conexion = new SqlConnection(csb.ConnectionString);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSegundos));
        await conexion.OpenAsync(cts.Token);
        using var cmd = new SqlCommand("SELECT 1", conexion);
        await cmd.ExecuteScalarAsync(cts.Token);
        return (true, "OK");
    }

    private static string AcortarError(string mensaje)
    {
        // A blank message maps to a generic connection-error text.
        if (string.IsNullOrWhiteSpace(mensaje)) return "Error de conexión";
        var limpio = mensaje.Split('\n', '\r')[0].Trim();
        // Keeps the first line, trimmed and capped at 80 characters plus an ellipsis; a
        // 120-character message becomes its first 80 characters followed by "…".
        return limpio.Length <= 80 ? limpio : limpio[..80] + "…";
    }
}
