/*
 * Lets a non-elevated caller have the Windows service create an inbound TCP firewall rule, through
 * two JSON files in the common application data folder. SolicitarReglaTcpAsync checks the port,
 * clears any old result, writes the request and polls for the result. The service loop calls
 * ProcesarSolicitudServicioAsync, which consumes the request, applies the rule and writes the
 * result. The result carries the rule outcome as its enum name, which the caller parses back; if
 * parsing fails, the caller falls back to looking the rule up by name.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Cola de reglas TCP inbound: cliente no elevado pide al servicio SYSTEM que cree la regla.
/// </summary>
public static class GestorColaFirewallServicio
{
    /// <summary>
    /// Fixed names give one pending slot: a second request written before the service runs
    /// overwrites the first.
    /// </summary>
    private const string NombreRequest = "firewall-tcp.request";
    private const string NombreResult = "firewall-tcp.result";
    /// <summary>
    /// With the 200 ms poll this is about 125 checks.
    /// </summary>
    private static readonly TimeSpan TimeoutEspera = TimeSpan.FromSeconds(25);

    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Explicit JSON names keep the file format fixed whatever naming policy the options carry.
    /// </summary>
    private sealed class SolicitudFirewallTcp
    {
        [JsonPropertyName("puerto")]
        public int Puerto { get; set; }

        [JsonPropertyName("solicitadoUtc")]
        public string SolicitadoUtc { get; set; } = "";
    }

    private sealed class ResultadoFirewallTcp
    {
        [JsonPropertyName("exito")]
        public bool Exito { get; set; }

        [JsonPropertyName("resultado")]
        public string Resultado { get; set; } = "";

        [JsonPropertyName("mensaje")]
        public string Mensaje { get; set; } = "";

        [JsonPropertyName("finalizadoUtc")]
        public string FinalizadoUtc { get; set; } = "";
    }

    /// <summary>
    /// This lookup does not create the folder, so SolicitarReglaTcpAsync creates it before writing
    /// the request.
    /// </summary>
    private static string CarpetaSenales()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraRa");
    }

    private static string RutaRequest => Path.Combine(CarpetaSenales(), NombreRequest);
    private static string RutaResult => Path.Combine(CarpetaSenales(), NombreResult);

    /// <summary>True si hay solicitud de firewall TCP pendiente.</summary>
    public static bool HaySolicitudPendiente() => File.Exists(RutaRequest);

    /// <summary>
    /// Pide al servicio Windows crear regla inbound TCP.
    /// </summary>
    public static async Task<GestorFirewallVpn.ResultadoReglaFirewall> SolicitarReglaTcpAsync(int puerto, CancellationToken ct = default)
    {
        // Ports outside 1–65535, such as 0 or 70000, return Error before any file is touched.
        if (puerto is < 1 or > 65535)
        {
            return GestorFirewallVpn.ResultadoReglaFirewall.Error;
        }

        // Without the service nothing consumes the request, so RequiereAdmin is returned at once.
        if (!GestorServicioWindows.EstaEnEjecucion())
        {
            return GestorFirewallVpn.ResultadoReglaFirewall.RequiereAdmin;
        }

        // Removes a previous result so the poll below cannot return a stale answer.
        LimpiarResultadoAnterior();
        SolicitudFirewallTcp request = new()
        {
            Puerto = puerto,
            SolicitadoUtc = DateTime.UtcNow.ToString("O"),
        };

        Directory.CreateDirectory(CarpetaSenales());
        await File.WriteAllTextAsync(RutaRequest, JsonSerializer.Serialize(request, OpcionesJson), System.Text.Encoding.UTF8, ct);
        RegistroLogVentana.Info(VentanaLogUi.FirewallLocal, $"Cola firewall-tcp.request puerto={puerto}");

        DateTime limite = DateTime.UtcNow + TimeoutEspera;
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(RutaResult))
            {
                // The first sight of the result file ends the wait. If the file is still being
                // written, parsing fails and the fallback check decides.
                return await InterpretarResultadoAsync(puerto, ct);
            }

            // Cancellation is checked at the top of each pass and during the delay, and reaches
            // the caller as an exception.
            await Task.Delay(200, ct);
        }

        RegistroLogVentana.Aviso(VentanaLogUi.FirewallLocal, $"Timeout ({TimeoutEspera.TotalSeconds}s) esperando firewall-tcp.result");
        return GestorFirewallVpn.ResultadoReglaFirewall.Error;
    }

    /// <summary>Invocado por el servicio SYSTEM en su bucle de supervisión.</summary>
    public static async Task<bool> ProcesarSolicitudServicioAsync(CancellationToken ct = default)
    {
        if (!HaySolicitudPendiente())
        {
            return false;
        }

        SolicitudFirewallTcp? solicitud;
        try
        {
            string texto = await File.ReadAllTextAsync(RutaRequest, ct);
            solicitud = JsonSerializer.Deserialize<SolicitudFirewallTcp>(texto, OpcionesJson);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Firewall", "firewall-tcp.request ilegible: " + ex.Message);
            try { File.Delete(RutaRequest); } catch { /* ignorar */ }
            return false;
        }

        // A request with an invalid port is discarded without a result, so the caller times out.
        if (solicitud is null || solicitud.Puerto is < 1 or > 65535)
        {
            try { File.Delete(RutaRequest); } catch { /* ignorar */ }
            return false;
        }

        try
        {
            // The request is deleted before the rule is applied, so a slow or failing rule call is
            // not repeated on the next pass.
            File.Delete(RutaRequest);
        }
        catch
        {
            /* ignorar */
        }

        int puerto = solicitud.Puerto;
        GestorFirewallVpn.ResultadoReglaFirewall regla = GestorReglasFirewallLocal.AsegurarReglaTcpPuerto(
            puerto,
            permitirElevacionUac: false,
            delegarServicio: false);

        // AntivirusPosible counts as success for the returned flag, alongside Ok and YaExistia,
        // while the result file still carries the exact outcome.
        bool exito = regla == GestorFirewallVpn.ResultadoReglaFirewall.Ok
            || regla == GestorFirewallVpn.ResultadoReglaFirewall.YaExistia
            || regla == GestorFirewallVpn.ResultadoReglaFirewall.AntivirusPosible;

        // Resultado holds the enum name so InterpretarResultadoAsync can parse it back; the caller
        // returns that value, not Exito.
        EscribirResultado(exito, regla.ToString(), $"Firewall TCP {puerto}: {regla}");
        RegistroLogZalraRa.Info("Firewall", $"Servicio procesó firewall-tcp {puerto}: {regla}");
        return exito;
    }

    private static async Task<GestorFirewallVpn.ResultadoReglaFirewall> InterpretarResultadoAsync(int puerto, CancellationToken ct)
    {
        try
        {
            string texto = await File.ReadAllTextAsync(RutaResult, ct);
            ResultadoFirewallTcp? resultado = JsonSerializer.Deserialize<ResultadoFirewallTcp>(texto, OpcionesJson);
            // An unknown name or an unreadable file moves on to the fallback below. Exito is only
            // logged and does not change the returned value.
            if (resultado is not null
                && Enum.TryParse(resultado.Resultado, out GestorFirewallVpn.ResultadoReglaFirewall parseado))
            {
                RegistroLogVentana.Info(
                    VentanaLogUi.FirewallLocal,
                    $"firewall-tcp.result exito={resultado.Exito} resultado={parseado} msg={resultado.Mensaje}");
                return parseado;
            }
        }
        catch
        {
            /* comprobar COM abajo */
        }

        // PuertoMySqlPorDefecto uses its own fixed rule name, and other ports a constructed one.
        // An enabled rule counts as Ok, anything else as Error.
        string nombreInterno = puerto == GestorReglasFirewallLocal.PuertoMySqlPorDefecto
            ? GestorReglasFirewallLocal.NombreReglaMySql3306
            : GestorReglasFirewallLocal.ConstruirNombreInternoTcp(puerto);

        if (AyudaFirewallCom.ReglaHabilitadaPorNombre(nombreInterno))
        {
            return GestorFirewallVpn.ResultadoReglaFirewall.Ok;
        }

        return GestorFirewallVpn.ResultadoReglaFirewall.Error;
    }

    private static void LimpiarResultadoAnterior()
    {
        try
        {
            if (File.Exists(RutaResult))
            {
                File.Delete(RutaResult);
            }
        }
        catch
        {
            /* ignorar */
        }
    }

    private static void EscribirResultado(bool exito, string resultado, string mensaje)
    {
        ResultadoFirewallTcp resultadoObj = new()
        {
            Exito = exito,
            Resultado = resultado,
            Mensaje = mensaje,
            FinalizadoUtc = DateTime.UtcNow.ToString("O"),
        };
        // The service writes into the folder where it found the request, so the directory already
        // exists here.
        File.WriteAllText(RutaResult, JsonSerializer.Serialize(resultadoObj, OpcionesJson), System.Text.Encoding.UTF8);
    }
}
