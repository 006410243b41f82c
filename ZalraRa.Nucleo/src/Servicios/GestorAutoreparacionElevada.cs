/*
 * Coordinates a repair handshake between a non-elevated caller and an elevated worker through two
 * JSON files in the common application data folder: a request file naming an action, and a result
 * file with a success flag and a message. Callers write the request, which also clears any old
 * result, then either start the scheduled task that relaunches the tray executable elevated or
 * rely on the Windows service loop, and then poll for the result. The service consumes requests in
 * ProcesarSolicitudServicioAsync and the elevated tray in EjecutarReparacionPendiente. Both
 * dispatch on the action string and write the result file that EsperarResultadoAsync reads.
 * Because the paths are fixed, each write replaces the previous request or result, so there is one
 * slot of each.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Cola de autoreparación cuando no hay intercambio por pipe (bandeja ↔ servicio Windows).
/// </summary>
public static class GestorAutoreparacionElevada
{
    /// <summary>Tarea programada HighestAvailable que abre la bandeja en modo reparación.</summary>
    public const string NombreTareaReparador = "ZalraRaReparador";

    /// <summary>Argumento de la bandeja para reparar sin mostrar ventana (modo tarea elevada).</summary>
    public const string ArgumentoRepararSilencioso = "--reparar-silencioso";
    /// <summary>
    /// Upper bound for EsperarResultadoAsync; with its 500 ms pause this allows about 240 checks
    /// before the wait gives up with false.
    /// </summary>
    private static readonly TimeSpan TimeoutEsperaResultado = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Fixed file names give a single pending slot shared by every caller and consumer, so a newer
    /// request overwrites an unconsumed older one.
    /// </summary>
    private const string NombreRequest = "repair.request";
    private const string NombreResult = "repair.result";

    /// <summary>
    /// These action strings are stored in the request JSON and compared by exact equality. Other
    /// text falls to the unknown-action branch in ProcesarSolicitudServicioAsync, or to tunnel
    /// repair in EjecutarReparacionPendiente.
    /// </summary>
    public const string AccionAutorepararHub = "AutorepararHub";
    public const string AccionInstalarTunel = "InstalarTunel";
    public const string AccionFirewallIcmp = "FirewallIcmp";
    public const string AccionInstalarWireGuard = "InstalarWireGuard";

    /// <summary>
    /// Shared by the writer and the readers so property names round-trip in camelCase; changing the
    /// policy on one side only would leave Accion or Exito at their defaults when read.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Creates the folder on every call, so each RutaRequest or RutaResult lookup also makes sure
    /// the directory exists before a write.
    /// </summary>
    private static string CarpetaSenales()
    {
        string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraRa");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    private static string RutaRequest => Path.Combine(CarpetaSenales(), NombreRequest);
    private static string RutaResult => Path.Combine(CarpetaSenales(), NombreResult);

    /// <summary>True si hay solicitud esperando al servicio.</summary>
    public static bool HaySolicitudPendiente() => File.Exists(RutaRequest);

    /// <summary>Solicita al servicio Windows ejecutar la autoreparación nivel 2→8.</summary>
    public static async Task<bool> SolicitarAutoreparacionHubAsync(GestorRedes gestor, bool esperarResultado = true)
    {
        // The hub is prepared before the request is written, so both the in-process path and the
        // service path start from that state.
        gestor.PrepararHubParaReconexion();
        // Writing the request also deletes any stale result, so the later wait cannot pick up an
        // answer from a previous run.
        EscribirSolicitud(AccionAutorepararHub);

        // Without a running service the request is still written; after the in-process repair it
        // is removed here, and a result is written so any other waiter polling the result file
        // also sees the outcome.
        if (!GestorServicioWindows.EstaEnEjecucion())
        {
            // Sin servicio: reparar en este proceso.
            ResultadoAutoreparacionTunel resultado = await GestorAutoreparacionTunel.EjecutarAsync(gestor, ModoAutoreparacion.Automatico, aplicar: true, permitirUacUsuario: true);
            try { File.Delete(RutaRequest); } catch { /* ignorar */ }
            EscribirResultado(resultado.Exito, string.Join("; ", resultado.Acciones));
            return resultado.Exito;
        }

        // True here only means the request was queued for the service, not that the repair
        // succeeded.
        if (!esperarResultado)
        {
            return true;
        }

        // tunelSanoBasta lets the wait end as soon as the tunnel reports healthy, even if the
        // service has not yet written its result.
        return await EsperarResultadoAsync(tunelSanoBasta: true);
    }

    /// <summary>El cliente no elevado pide al servicio SYSTEM ejecutar una tarea UAC única.</summary>
    public static async Task<bool> SolicitarReparacionUsuarioAsync(string motivo)
    {
        // FirewallIcmp and InstalarWireGuard pass through unchanged. Any other text, including
        // InstalarTunel or an empty string, becomes AccionInstalarTunel.
        string accion = motivo switch
        {
            AccionFirewallIcmp => AccionFirewallIcmp,
            AccionInstalarWireGuard => AccionInstalarWireGuard,
            _ => AccionInstalarTunel,
        };

        // The request is written before the task is checked, so if registration fails the request
        // stays pending for the service loop to pick up.
        EscribirSolicitud(accion);

        if (!AsegurarTareaReparador())
        {
            RegistroLogZalraRa.Aviso("Autoreparacion", "Tarea ZalraRaReparador no disponible");
            return false;
        }

        try
        {
            // Runs the scheduled task, which launches the tray with ArgumentoRepararSilencioso at
            // the highest available level. A non-zero exit code is treated as failure and returns
            // without waiting.
            ResultadoProcesoSilencioso run = AyudaProcesoSilencioso.Ejecutar("schtasks.exe", "/Run /TN \"" + NombreTareaReparador + "\"", TimeSpan.FromSeconds(8));
            if (run.CodigoSalida != 0)
            {
                RegistroLogZalraRa.Aviso("Autoreparacion", "schtasks reparador falló: " + run.StdErr);
                return false;
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Autoreparacion", "Disparar reparador: " + ex.Message);
            return false;
        }

        // Only a tunnel install may end early on tunnel health. For firewall or installer actions
        // a healthy tunnel says nothing about the requested work, so only the result file counts.
        return await EsperarResultadoAsync(tunelSanoBasta: accion == AccionInstalarTunel);
    }

    /// <summary>Lo invoca el servicio SYSTEM en su bucle.</summary>
    public static async Task<bool> ProcesarSolicitudServicioAsync(GestorRedes gestor)
    {
        // False covers the idle case, an unreadable request and a failed repair alike.
        if (!HaySolicitudPendiente())
        {
            return false;
        }

        SolicitudReparacionPendiente? solicitud;
        try
        {
            string texto = await File.ReadAllTextAsync(RutaRequest);
            solicitud = JsonSerializer.Deserialize<SolicitudReparacionPendiente>(texto, OpcionesJson);
        }
        catch (Exception ex)
        {
            // An unreadable request is deleted so the loop does not read the same file on every
            // pass; no result is written, so a waiting caller times out.
            RegistroLogZalraRa.Aviso("Autoreparacion", "repair.request ilegible: " + ex.Message);
            try { File.Delete(RutaRequest); } catch { /* ignorar */ }
            return false;
        }

        if (solicitud is null || string.IsNullOrWhiteSpace(solicitud.Accion))
        {
            try { File.Delete(RutaRequest); } catch { /* ignorar */ }
            return false;
        }

        string accion = solicitud.Accion;
        // The request is removed before the work starts, so a long or throwing repair is not
        // picked up again on the next pass, while a request written during the work survives.
        try { File.Delete(RutaRequest); } catch { /* ignorar */ }

        bool exito;
        string mensaje;

        // Hub repair and tunnel install run the same full tunnel repair with user elevation
        // allowed. FinalizarConUacSiAplicaAsync may in turn queue a new request through
        // SolicitarReparacionUsuarioAsync.
        if (accion == AccionAutorepararHub || accion == AccionInstalarTunel)
        {
            ResultadoAutoreparacionTunel resultado = await GestorAutoreparacionTunel.EjecutarAsync(
                gestor,
                ModoAutoreparacion.Automatico,
                aplicar: true,
                permitirUacUsuario: true);
            exito = resultado.Exito;
            mensaje = string.Join("; ", resultado.Acciones);
        }
        else if (accion == AccionFirewallIcmp)
        {
            // No UAC prompt is allowed on this path. Ok and YaExistia count as success, and any
            // other rule result counts as failure.
            GestorFirewallVpn.ResultadoReglaFirewall regla = GestorFirewallVpn.AsegurarReglaIcmpHubEntrante(permitirElevacionUac: false);
            exito = regla == GestorFirewallVpn.ResultadoReglaFirewall.Ok || regla == GestorFirewallVpn.ResultadoReglaFirewall.YaExistia;
            mensaje = $"Firewall ICMP: {regla}";
        }
        else if (accion == AccionInstalarWireGuard)
        {
            // As in the firewall branch, success means either already installed or newly
            // installed.
            ResultadoInstalacionWireGuard instalacion = await GestorInstalacionWireGuard.AsegurarInstaladoAsync(permitirUac: false);
            exito = instalacion == ResultadoInstalacionWireGuard.YaInstalado || instalacion == ResultadoInstalacionWireGuard.Instalado;
            mensaje = $"WireGuard: {instalacion}";
        }
        else
        {
            exito = false;
            mensaje = "Acción desconocida: " + accion;
        }

        // A result is written for every parsed action, unknown ones included, so a waiter gets an
        // answer instead of timing out.
        EscribirResultado(exito, mensaje);
        RegistroLogZalraRa.Info("Autoreparacion", $"Servicio procesó {accion}: exito={exito}");
        return exito;
    }

    /// <summary>Limpia la cola cuando una tarea UAC ya ejecutó la acción elevada.</summary>
    public static bool EjecutarReparacionPendiente()
    {
        if (!HaySolicitudPendiente())
        {
            return false;
        }

        SolicitudReparacionPendiente? solicitud;
        try
        {
            // A read or parse failure returns false and leaves the request file in place, so
            // another consumer can still read it.
            string texto = File.ReadAllText(RutaRequest, System.Text.Encoding.UTF8);
            solicitud = JsonSerializer.Deserialize<SolicitudReparacionPendiente>(texto, OpcionesJson);
        }
        catch
        {
            return false;
        }

        if (solicitud is null || string.IsNullOrWhiteSpace(solicitud.Accion))
        {
            return false;
        }

        string accion = solicitud.Accion;
        bool exito;
        string mensaje;
        try
        {
            // Same dispatch as the service path, but with UAC allowed. Any other action, unknown
            // text included, runs tunnel repair in Manual mode.
            if (accion == AccionFirewallIcmp)
            {
                GestorFirewallVpn.ResultadoReglaFirewall regla = GestorFirewallVpn.AsegurarReglaIcmpHubEntrante(permitirElevacionUac: true);
                exito = regla == GestorFirewallVpn.ResultadoReglaFirewall.Ok || regla == GestorFirewallVpn.ResultadoReglaFirewall.YaExistia;
                mensaje = $"Firewall ICMP: {regla}";
            }
            else if (accion == AccionInstalarWireGuard)
            {
                // Blocks on the async call because this method is synchronous; the catch below
                // turns any exception into a false result carrying its message.
                ResultadoInstalacionWireGuard instalacion = GestorInstalacionWireGuard.AsegurarInstaladoAsync(permitirUac: true).GetAwaiter().GetResult();
                exito = instalacion == ResultadoInstalacionWireGuard.YaInstalado || instalacion == ResultadoInstalacionWireGuard.Instalado;
                mensaje = $"WireGuard: {instalacion}";
            }
            else
            {
                // This consumer receives no manager instance, so a fresh GestorRedes is loaded
                // from disk and the repair works on the saved configuration.
                GestorRedes gestor = new();
                gestor.RecargarDesdeDisco();
                ResultadoAutoreparacionTunel resultado = GestorAutoreparacionTunel.EjecutarAsync(
                    gestor,
                    ModoAutoreparacion.Manual,
                    aplicar: true,
                    permitirUacUsuario: true).GetAwaiter().GetResult();
                exito = resultado.Exito;
                mensaje = string.Join("; ", resultado.Acciones);
            }
        }
        catch (Exception ex)
        {
            exito = false;
            mensaje = ex.Message;
        }

        // Here the request is removed only after the work, and a result is written even when an
        // exception was caught.
        try { File.Delete(RutaRequest); } catch { /* ignorar */ }
        EscribirResultado(exito, mensaje);
        RegistroLogZalraRa.Info("Autoreparacion", $"Bandeja UAC {accion}: exito={exito}");
        return exito;
    }

    /// <summary>Registra la tarea programada del reparador si aún no existe.</summary>
    public static bool AsegurarTareaReparador()
    {
        // Without an existing tray executable there is nothing for the task to run, so
        // registration is skipped and false is returned.
        string? rutaBandeja = GestorInicioWindows.ResolverRutaBandejaEjecutable(null);
        if (string.IsNullOrWhiteSpace(rutaBandeja) || !File.Exists(rutaBandeja))
        {
            return false;
        }

        // An existing task with this name is kept as it is, without checking which executable it
        // points at.
        if (TareaReparadorRegistrada())
        {
            return true;
        }

        try
        {
            RegistrarTareaReparador(rutaBandeja);
            // Success is judged by querying the task again, not by the exit codes of the delete
            // and create calls, which RegistrarTareaReparador does not inspect.
            return TareaReparadorRegistrada();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Autoreparacion", "Registrar tarea reparador: " + ex.Message);
            return false;
        }
    }

    private static bool TareaReparadorRegistrada()
    {
        ResultadoProcesoSilencioso q = AyudaProcesoSilencioso.Ejecutar(
            "schtasks.exe",
            "/Query /TN \"" + NombreTareaReparador + "\"",
            TimeSpan.FromSeconds(8));
        // schtasks /Query exits with 0 only when a task with this name exists.
        return q.CodigoSalida == 0;
    }

    private static void RegistrarTareaReparador(string rutaBandeja)
    {
        // The path and the argument go inside XML element text, so they are escaped; for example,
        // an ampersand in the path would otherwise break the task definition.
        string comando = System.Security.SecurityElement.Escape(rutaBandeja);
        string args = System.Security.SecurityElement.Escape(ArgumentoRepararSilencioso);
        // With no triggers the task runs only when started explicitly with /Run. HighestAvailable
        // elevates when the account allows it, and IgnoreNew stops a second /Run from starting a
        // parallel instance.
        string xml = $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <Triggers />
  <Principals>
    <Principal id=""Author"">
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <AllowHardTerminate>true</AllowHardTerminate>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>{comando}</Command>
      <Arguments>{args}</Arguments>
    </Exec>
  </Actions>
</Task>";

        // The definition is saved in UTF-16 to match the encoding declared in its header. The old
        // task is deleted before the create, and the temporary file is removed whatever happens.
        string ruta = Path.Combine(Path.GetTempPath(), "ZalraRaReparador.xml");
        try
        {
            File.WriteAllText(ruta, xml, System.Text.Encoding.Unicode);
            AyudaProcesoSilencioso.Ejecutar("schtasks.exe", $"/Delete /TN \"{NombreTareaReparador}\" /F", TimeSpan.FromSeconds(8));
            AyudaProcesoSilencioso.Ejecutar("schtasks.exe", $"/Create /TN \"{NombreTareaReparador}\" /XML \"{ruta}\" /F", TimeSpan.FromSeconds(15));
        }
        finally
        {
            try { File.Delete(ruta); } catch { /* ignorar */ }
        }
    }

    /// <summary>
    /// Removing the old result first keeps EsperarResultadoAsync from returning an earlier answer;
    /// a failed delete is ignored.
    /// </summary>
    private static void EscribirSolicitud(string accion, int? puertoTcp = null)
    {
        try
        {
            if (File.Exists(RutaResult))
            {
                File.Delete(RutaResult);
            }
        }
        catch { /* ignorar */ }

        // SolicitadoUtc uses the round-trip "O" format, an ISO 8601 timestamp in UTC.
        SolicitudReparacionPendiente request = new()
        {
            Accion = accion,
            Puerto = puertoTcp,
            SolicitadoUtc = DateTime.UtcNow.ToString("O"),
        };
        File.WriteAllText(RutaRequest, JsonSerializer.Serialize(request, OpcionesJson), System.Text.Encoding.UTF8);
    }

    private static void EscribirResultado(bool exito, string mensaje)
    {
        ResultadoReparacionPendiente result = new()
        {
            Exito = exito,
            Mensaje = mensaje,
            FinalizadoUtc = DateTime.UtcNow.ToString("O"),
        };
        // Written with a single WriteAllText call. A reader that catches the file mid-write fails
        // to parse it and tries again on its next poll.
        File.WriteAllText(RutaResult, JsonSerializer.Serialize(result, OpcionesJson), System.Text.Encoding.UTF8);
    }

    private static async Task<bool> EsperarResultadoAsync(bool tunelSanoBasta)
    {
        // Each pass checks the result file first, then tunnel health when allowed, then pauses 500
        // ms, until 120 s have passed.
        DateTime limite = DateTime.UtcNow + TimeoutEsperaResultado;
        while (DateTime.UtcNow < limite)
        {
            if (File.Exists(RutaResult))
            {
                try
                {
                    string texto = await File.ReadAllTextAsync(RutaResult);
                    ResultadoReparacionPendiente? r = JsonSerializer.Deserialize<ResultadoReparacionPendiente>(texto, OpcionesJson);
                    // A parsed result ends the wait even when it reports failure; a null result
                    // also yields false.
                    return r?.Exito == true;
                }
                catch
                {
                    // Aún escribiéndose: se vuelve a leer en la siguiente vuelta.
                }
            }

            // Si se pidió reparar el túnel y ya está sano, no esperar al timeout.
            if (tunelSanoBasta && GestorTunelWireGuard.TunelSaludable(GestorHubWireGuard.NombreInterfaz, null))
            {
                return true;
            }

            await Task.Delay(500);
        }

        // Reached on timeout, with neither a result nor, when allowed, a healthy tunnel.
        return false;
    }
}
