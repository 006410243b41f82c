/*
 * Sends a one-shot activation POST through its own short-lived HttpClient, separate from
 * ClienteCoordinador. The URL is normalised locally, and the trimmed station id, VPN IP and
 * activation key go into the body. The parsed reply is returned. No bearer header is sent; the
 * activation key travels in the body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Activa una estación contra el coordinador (clave de activación compartida).</summary>
public static class GestorActivacionHub
{
    /// <summary>
    /// Camel case is set explicitly for the outgoing body, and case-insensitive matching is set for
    /// reading the reply.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static async Task<RespuestaActivarEstacionHub?> ActivarAsync(string urlCoordinador,
        string estacionId, string ipVpn, string claveActivacion)
    {
        string baseUrl = NormalizarUrl(urlCoordinador);
        // The client is disposed when the method returns, and 30 seconds bounds the whole request.
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
        var body = new SolicitudActivarEstacionHub
        {
            Id = estacionId.Trim(),
            IpVpn = ipVpn.Trim(),
            ClaveActivacion = claveActivacion.Trim()
        };
        var resp = await http.PostAsJsonAsync("api/v1/hub/estaciones/activar", body, _json);
        if (!resp.IsSuccessStatusCode)
        {
            string err = await resp.Content.ReadAsStringAsync();
            RegistroLogZalraRa.Aviso("Hub", $"Activación falló {(int)resp.StatusCode}: {err}");
            // EnsureSuccessStatusCode throws a plain HttpRequestException, so the StatusCode
            // extension gives null for activation failures.
            resp.EnsureSuccessStatusCode();
        }

        return await resp.Content.ReadFromJsonAsync<RespuestaActivarEstacionHub>(_json);
    }

    private static string NormalizarUrl(string url)
    {
        string u = url.Trim().TrimEnd('/');
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            u = "http://" + u;
        return u + "/";
    }
}
