/*
 * Wraps one HttpClient aimed at a coordinator server and issues relative-path calls under its base
 * URL: a health probe, OTP login, and create, list, update and delete calls on hub stations and
 * their services. The bearer token is set only in the constructor, so a token obtained from
 * VerificarOtpAsync can be sent only by building a new instance with it. Failed responses go
 * through VerificarExitoHttp, which throws ExcepcionHttpCoordinador carrying the status code.
 * Several calls log the response body before that throw. The extension at the end lets callers
 * read StatusCode from any HttpRequestException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Cliente HTTP del Coordinador ZalraRa (autenticación OTP y API en VPS).
/// </summary>
public class ClienteCoordinador : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Case-insensitive matching applies only when reading responses, so a server key "Token" or
    /// "token" binds the same property. Request bodies are written with PostAsJsonAsync's own
    /// defaults.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public ClienteCoordinador(string urlBase, string token = "")
    {
        // A null from the normaliser counts as an invalid URL and is rejected before any
        // HttpClient exists.
        var normalizada = GestorRedes.NormalizarUrlCoordinador(urlBase)
            ?? throw new ArgumentException("URL del coordinador inválida.", nameof(urlBase));
        _http = new HttpClient { BaseAddress = new Uri(normalizada + "/") };
        // An empty token leaves the Authorization header unset, so every request from this
        // instance goes out without credentials.
        if (!string.IsNullOrEmpty(token))
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>Comprueba que el servidor en la URL configurada es un Coordinador ZalraRa.</summary>
    public async Task<bool> ProbarSaludAsync()
    {
        try
        {
            var resp = await _http.GetAsync("salud");
            if (!resp.IsSuccessStatusCode)
                return false;

            string json = await resp.Content.ReadAsStringAsync();
            // The body is matched as raw text rather than parsed. Only the compact form and the
            // form with exactly one space after the colon count, case-insensitively, so {"estado"
            // : "ok"} or a line break after the colon reports false.
            return json.Contains("\"estado\":\"ok\"", StringComparison.OrdinalIgnoreCase)
                   || json.Contains("\"estado\": \"ok\"", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any exception, including connection failures and timeouts, is logged as a warning
            // and becomes false instead of propagating.
            RegistroLogZalraRa.Aviso("Coordinador", $"GET salud falló: {ex.Message}");
            return false;
        }
    }

    /// <summary>Solicita envío de código OTP por correo.</summary>
    public async Task SolicitarOtpAsync(string email)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/auth/otp/solicitar",
            new SolicitudOtpSolicitar { Email = email.Trim() });

        // 429 is checked before the generic path so rate limiting gets a readable message, while
        // the status code is still kept on the exception.
        if (resp.StatusCode == (System.Net.HttpStatusCode)429)
            throw new ExcepcionHttpCoordinador("Espere un minuto antes de solicitar otro código.", null,
                resp.StatusCode);

        // The body is read only to log it before VerificarExitoHttp throws. On success nothing is
        // read and nothing is returned.
        if (!resp.IsSuccessStatusCode && resp.StatusCode != System.Net.HttpStatusCode.Accepted)
        {
            string errCuerpo = await resp.Content.ReadAsStringAsync();
            RegistroLogZalraRa.Error("Coordinador", $"POST otp/solicitar → {(int)resp.StatusCode} {errCuerpo}");
            VerificarExitoHttp(resp);
        }
    }

    /// <summary>Verifica código OTP y devuelve token de sesión.</summary>
    public async Task<string> VerificarOtpAsync(string email, string codigo)
    {
        var resp = await _http.PostAsJsonAsync("api/v1/auth/otp/verificar",
            new SolicitudOtpVerificar { Email = email.Trim(), Codigo = codigo.Trim() });

        // A 401 is not an exception here: it returns an empty string, so callers must treat "" as
        // a rejected code.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return "";

        if (resp.StatusCode == (System.Net.HttpStatusCode)429)
            throw new ExcepcionHttpCoordinador("Demasiados intentos; solicite un código nuevo.", null,
                resp.StatusCode);

        if (!resp.IsSuccessStatusCode)
        {
            string errCuerpo = await resp.Content.ReadAsStringAsync();
            RegistroLogZalraRa.Error("Coordinador", $"POST otp/verificar → {(int)resp.StatusCode} {errCuerpo}");
            VerificarExitoHttp(resp);
        }

        // A JSON null body or a missing Token also ends as "", the same value the 401 branch
        // returns.
        var usuario = await resp.Content.ReadFromJsonAsync<UsuarioAutenticado>(_json);
        return usuario?.Token ?? "";
    }

    /// <summary>Alias de compatibilidad: inicia sesión con email y código OTP.</summary>
    public Task<string> IniciarSesionAsync(string email, string codigoOtp) =>
        VerificarOtpAsync(email, codigoOtp);

    public async Task<List<EstacionHub>> ListarEstacionesHubAsync()
    {
        var resp = await _http.GetAsync("api/v1/hub/estaciones");
        VerificarExitoHttp(resp);
        // A JSON null body gives an empty list rather than null.
        return await resp.Content.ReadFromJsonAsync<List<EstacionHub>>(_json) ?? [];
    }

    /// <summary>
    /// Omitted optional arguments are sent as empty strings, not left out of the body. The result
    /// is null when the reply body is JSON null.
    /// </summary>
    public async Task<RespuestaAltaEstacionHub?> CrearEstacionHubAsync(string nombre,
        string ipVpn = "", string alias = "")
    {
        var resp = await _http.PostAsJsonAsync("api/v1/hub/estaciones",
            new SolicitudCrearEstacionHub
            {
                Nombre = nombre,
                IpVpn = ipVpn,
                Alias = alias
            });

        if (!resp.IsSuccessStatusCode)
        {
            string err = await resp.Content.ReadAsStringAsync();
            RegistroLogZalraRa.Error("Coordinador", $"POST hub/estaciones → {(int)resp.StatusCode} {err}");
            VerificarExitoHttp(resp);
        }

        return await resp.Content.ReadFromJsonAsync<RespuestaAltaEstacionHub>(_json);
    }

    public async Task EliminarEstacionHubAsync(string id)
    {
        var resp = await _http.DeleteAsync($"api/v1/hub/estaciones/{id}");
        // Success returns nothing; the body is only read on failure, for the log.
        if (!resp.IsSuccessStatusCode)
        {
            string err = await resp.Content.ReadAsStringAsync();
            RegistroLogZalraRa.Error("Coordinador", $"DELETE hub/estaciones/{id} → {(int)resp.StatusCode} {err}");
            VerificarExitoHttp(resp);
        }
    }

    public async Task<RespuestaRegistrarVpsHub?> RegistrarEstacionEnVpsAsync(string id)
    {
        // The POST has no content; the id in the path is the only input.
        var resp = await _http.PostAsync($"api/v1/hub/estaciones/{id}/registrar-vps", null);
        VerificarExitoHttp(resp);
        return await resp.Content.ReadFromJsonAsync<RespuestaRegistrarVpsHub>(_json);
    }

    public async Task<EstacionHub?> ActualizarAliasEstacionHubAsync(string id, string alias)
    {
        // Unlike creation and deletion, a failure here throws without logging the response body.
        var resp = await _http.PatchAsJsonAsync($"api/v1/hub/estaciones/{id}",
            new SolicitudActualizarAliasEstacionHub { Alias = alias });
        VerificarExitoHttp(resp);
        return await resp.Content.ReadFromJsonAsync<EstacionHub>(_json);
    }

    public async Task<List<ServicioEstacionHub>> ListarServiciosEstacionAsync(string estacionId,
        bool incluirCredenciales)
    {
        // The query flag is added only when true; false omits the parameter instead of sending 0.
        var query = incluirCredenciales
            ? $"api/v1/hub/estaciones/{estacionId}/servicios?incluir_credenciales=1"
            : $"api/v1/hub/estaciones/{estacionId}/servicios";
        // A non-success status throws through VerificarExitoHttp, and nothing is logged here.
        var resp = await _http.GetAsync(query);
        VerificarExitoHttp(resp);
        return await resp.Content.ReadFromJsonAsync<List<ServicioEstacionHub>>(_json) ?? [];
    }

    public async Task<List<ServicioEstacionHub>> GuardarServiciosEstacionAsync(string estacionId,
        List<ServicioEstacionInput> servicios)
    {
        // The whole list goes in one body, and the caller gets back the list the server returns,
        // not the input.
        var resp = await _http.PutAsJsonAsync($"api/v1/hub/estaciones/{estacionId}/servicios",
            new SolicitudGuardarServiciosEstacion { Servicios = servicios });
        if (!resp.IsSuccessStatusCode)
        {
            string err = await resp.Content.ReadAsStringAsync();
            RegistroLogZalraRa.Error("Coordinador", $"PUT servicios → {(int)resp.StatusCode} {err}");
            VerificarExitoHttp(resp);
        }

        return await resp.Content.ReadFromJsonAsync<List<ServicioEstacionHub>>(_json) ?? [];
    }

    /// <summary>
    /// Disposing releases the shared HttpClient, after which this instance can make no further
    /// calls.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Builds the same kind of exception as EnsureSuccessStatusCode, keeping the status code
    /// (ExcepcionHttpCoordinador) so callers can branch on it.
    /// </summary>
    private static void VerificarExitoHttp(HttpResponseMessage resp)
    {
        // Only the 200–299 range passes; anything else throws.
        if (resp.IsSuccessStatusCode)
            return;

        // The message mirrors the framework's wording, so a 404 gives "Response status code does
        // not indicate success: 404 (Not Found)." with ReasonPhrase as the server sent it.
        throw new ExcepcionHttpCoordinador(
            $"Response status code does not indicate success: {(int)resp.StatusCode} ({resp.ReasonPhrase}).",
            null,
            resp.StatusCode);
    }
}

/// <summary>
/// HttpRequestException carrying the HTTP status code: net48's HttpRequestException has neither the
/// (message, inner, statusCode) constructor nor StatusCode.
/// </summary>
public sealed class ExcepcionHttpCoordinador(string mensaje, Exception? interna, System.Net.HttpStatusCode codigo)
    : HttpRequestException(mensaje, interna)
{
    /// <summary>
    /// Declared nullable like the extension property below, though the constructor always supplies
    /// a value.
    /// </summary>
    public System.Net.HttpStatusCode? StatusCode { get; } = codigo;
}

/// <summary>Gives every HttpRequestException the StatusCode that newer .NET declares (null unless an ExcepcionHttpCoordinador).</summary>
public static class ExtensionesHttpRequestException
{
    extension(HttpRequestException ex)
    {
        // The value is read through a cast, so any other HttpRequestException gives null, such as
        // one from EnsureSuccessStatusCode in GestorActivacionHub. Where a type already declares
        // an instance StatusCode, C# binds that member ahead of this extension.
        public System.Net.HttpStatusCode? StatusCode => (ex as ExcepcionHttpCoordinador)?.StatusCode;
    }
}
