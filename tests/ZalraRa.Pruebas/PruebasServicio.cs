/*
 * Runs ZalraRa.Servicio.exe and the tray executable as child processes through Entorno, or drives
 * their classes in process, and checks exit codes, logs.txt and the files they exchange in the
 * data folder. Each test first calls Entorno.Reiniciar so files from earlier tests do not leak in.
 * The queues share one pattern: a caller writes a JSON request plus a signal file, the elevated
 * side consumes both and writes a result JSON, and handled or rejected requests are removed.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZalraRa.Nucleo.Servicios;
using ZalraRa.Servicio;

namespace ZalraRa.Pruebas;

// ZalraRa.Servicio.exe: --finalizar-instalacion, --lanzar-bandeja, --aplicar-actualizacion-pendiente,
// --configurar-inicial; bucle del servicio (colas firewall, reparación, túnel), su parada y su validación; bandeja --reparar-silencioso.
public class PruebasServicio
{
    /// <summary>
    /// Rereads the whole shared log on each call, so an assertion sees every line written by child
    /// processes up to that moment.
    /// </summary>
    private static string Log() => File.ReadAllText(Entorno.Datos("logs.txt"));

    private static JsonElement LeerJson(string ruta) => JsonDocument.Parse(File.ReadAllText(ruta)).RootElement;

    [Fact]
    public void FinalizarInstalacionSinAdministradorDeServiciosDevuelve3YRutaMala1()
    {
        Entorno.Reiniciar();
        var (codigo, _) = Entorno.Ejecutar(Entorno.ServicioExe,
            $"--finalizar-instalacion \"{Path.GetDirectoryName(Entorno.ServicioExe)}\" --usuario-logon pepe");
        // Sin administrador de servicios no se registra ZalraRaServicio: sale antes de tocar config.json.
        Assert.Equal(3, codigo);
        Assert.Contains("No se pudo registrar ZalraRaServicio", Log());
        // SeguridadInstalacionCompleta staying false confirms config.json was not updated after
        // the registration failure.
        Assert.False(new AlmacenConfiguracion().Cargar().SeguridadInstalacionCompleta);

        // A directory that does not exist is a separate failure, with exit code 1.
        Assert.Equal(1, Entorno.Ejecutar(Entorno.ServicioExe, "--finalizar-instalacion /no/existe").codigo);
    }

    [Fact]
    public void LanzarBandejaArrancaLaBandejaDeAlLado()
    {
        Entorno.Reiniciar();
        // Sin redirigir la salida: la bandeja la heredaría y el lector no acabaría nunca.
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{Entorno.ServicioExe}\" --lanzar-bandeja --minimizado")
        { UseShellExecute = false })!;
        // The started process is the launcher, which must exit on its own with code 0; 60 s bounds
        // the wait.
        Assert.True(p.WaitForExit(60000));
        // The tray PID is read from the log line so that the started tray can be killed and does
        // not outlive the test.
        var m = Regex.Match(Log(), @"Bandeja iniciada \(PID (\d+)\)");
        if (m.Success)
        {
            // ArgumentException from GetProcessById means no process has that PID any more.
            try { Process.GetProcessById(int.Parse(m.Groups[1].Value)).Kill(); } catch (ArgumentException) { /* ya terminó */ }
        }
        Assert.Equal(0, p.ExitCode);
        // Otra bandeja de esta máquina puede estar en marcha: entonces el lanzador no abre otra.
        Assert.True(m.Success || Log().Contains("la bandeja ya está en ejecución"));
    }

    [Fact]
    public void AplicarActualizacionPendienteConservaLaColaSiElInstaladorNoArranca()
    {
        Entorno.Reiniciar();
        var carpeta = GestorInstalacionElevada.CarpetaActualizaciones();
        // With nothing queued the command succeeds and leaves the updates folder empty.
        Assert.Equal(0, Entorno.Ejecutar(Entorno.ServicioExe, "--aplicar-actualizacion-pendiente").codigo);
        Assert.Empty(Directory.GetFiles(carpeta));

        // Queues an update the way a caller would: a three-byte dummy installer, pending.json
        // pointing to it, and apply.request as the trigger.
        void Encolar(string instalador)
        {
            File.WriteAllBytes(instalador, new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(carpeta, "pending.json"),
                JsonSerializer.Serialize(new { rutaInstalador = instalador, solicitadoUtc = DateTime.UtcNow.ToString("O") }));
            File.WriteAllText(Path.Combine(carpeta, "apply.request"), DateTime.UtcNow.ToString("O"));
        }

        // Un instalador fuera de Updates no se ejecuta: la cola se descarta sin intentarlo.
        Encolar(Path.Combine(Path.GetTempPath(), "ZalraRa-Setup-9.9.9.exe"));
        Assert.Equal(0, Entorno.Ejecutar(Entorno.ServicioExe, "--aplicar-actualizacion-pendiente").codigo);
        Assert.False(GestorInstalacionElevada.HaySolicitudPendiente());
        // No last-error.txt means the installer was not even attempted.
        Assert.False(File.Exists(Path.Combine(carpeta, "last-error.txt")));

        Encolar(Path.Combine(carpeta, "ZalraRa-Setup-9.9.9.exe"));
        Assert.Equal(0, Entorno.Ejecutar(Entorno.ServicioExe, "--aplicar-actualizacion-pendiente").codigo);
        // The installer inside the updates folder is attempted, but the dummy bytes cannot start,
        // so the error is recorded, the request stays queued for a later try and apply.lock is
        // released, while the exit code is still 0.
        Assert.Contains("No se pudo iniciar el instalador silencioso", File.ReadAllText(Path.Combine(carpeta, "last-error.txt")));
        Assert.True(GestorInstalacionElevada.HaySolicitudPendiente());
        Assert.False(File.Exists(Path.Combine(carpeta, "apply.lock")));
    }

    [Fact]
    public async Task ConfigurarInicialIniciaSesionConElCodigoDelArchivo()
    {
        using var coord = new Coordinador();
        Entorno.Reiniciar(coord.Url);
        var bootstrap = Entorno.Datos("install-bootstrap.json");
        // Rewrites the bootstrap file with the given code; the anonymous object's property names
        // become the JSON keys.
        void Escribir(string clave) => File.WriteAllText(bootstrap, JsonSerializer.Serialize(new
        {
            urlCoordinador = coord.Url, usuario = Coordinador.Email, clave, aliasEquipo = "caja-1",
        }));

        // Before Escribir has run there is no bootstrap file, and setup exits with 1.
        Assert.Equal(1, Entorno.Ejecutar(Entorno.ServicioExe, $"--configurar-inicial \"{bootstrap}\"").codigo);

        // Asks the fake coordinator to issue a one-time code so that a login can be attempted.
        await new GestorRedes().SolicitarOtpAsync(Coordinador.Email);
        Escribir("000000-mal");
        // A wrong code exits with 2 and keeps the bootstrap file for another try.
        Assert.Equal(2, Entorno.Ejecutar(Entorno.ServicioExe, $"--configurar-inicial \"{bootstrap}\"").codigo);
        Assert.True(File.Exists(bootstrap));

        // UltimoCodigo gives the code the coordinator last issued; with it setup exits 0, stores
        // the URL, a token and the alias in config.json, and deletes the bootstrap file.
        Escribir(coord.UltimoCodigo());
        Assert.Equal(0, Entorno.Ejecutar(Entorno.ServicioExe, $"--configurar-inicial \"{bootstrap}\"").codigo);
        var cfg = new AlmacenConfiguracion().Cargar();
        Assert.Equal(coord.Url, cfg.UrlCoordinador);
        Assert.False(string.IsNullOrEmpty(cfg.Token));
        Assert.Equal("caja-1", cfg.AliasEquipo);
        Assert.False(File.Exists(bootstrap));
    }

    [Fact]
    public async Task BucleDelServicioAtiendeLasTresColasYEscribeResultados()
    {
        Entorno.Reiniciar();
        var ahora = DateTime.UtcNow.ToString("O");
        // Three queues are filled before the service starts: a TCP rule for port 5432, an ICMP
        // repair, and a tunnel start whose tunnel.request is written after tunnel.json as its
        // trigger.
        File.WriteAllText(Entorno.Datos("firewall-tcp.request"), JsonSerializer.Serialize(new { puerto = 5432, solicitadoUtc = ahora }));
        File.WriteAllText(Entorno.Datos("repair.request"),
            JsonSerializer.Serialize(new { accion = GestorAutoreparacionElevada.AccionFirewallIcmp, puerto = (int?)null, solicitadoUtc = ahora }));
        var tuneles = GestorTunelElevado.CarpetaTunelesElevados();
        File.WriteAllText(Path.Combine(tuneles, "tunnel.json"), JsonSerializer.Serialize(new
        {
            nombreInterfaz = "RH_Hub", rutaConf = Entorno.Datos("tuneles/RH_Hub.conf"), accion = "start", solicitadoUtc = ahora,
        }));
        File.WriteAllText(Path.Combine(tuneles, "tunnel.request"), ahora);

        // The service runs in this process with a null logger; StartAsync begins its loop, which
        // keeps working until StopAsync.
        var servicio = new ServicioZalraRa(NullLogger<ServicioZalraRa>.Instance, new GestorRedes());
        await servicio.StartAsync(CancellationToken.None);
        var resultados = new[] { Entorno.Datos("firewall-tcp.result"), Entorno.Datos("repair.result"), Path.Combine(tuneles, "tunnel.result") };
        var limite = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < limite && !resultados.All(File.Exists)) await Task.Delay(200);
        await servicio.StopAsync(CancellationToken.None);

        // Sin Firewall de Windows ni WireGuard cada cola informa del fallo.
        var fw = LeerJson(resultados[0]);
        Assert.False(fw.GetProperty("exito").GetBoolean());
        Assert.StartsWith("Firewall TCP 5432: ", fw.GetProperty("mensaje").GetString());
        var rep = LeerJson(resultados[1]);
        Assert.False(rep.GetProperty("exito").GetBoolean());
        Assert.StartsWith("Firewall ICMP: ", rep.GetProperty("mensaje").GetString());
        var tun = LeerJson(resultados[2]);
        // The tunnel result uses the key ok, not exito like the other two queues.
        Assert.False(tun.GetProperty("ok").GetBoolean());
        Assert.Equal("wireguard.exe no encontrado", tun.GetProperty("mensaje").GetString());
        // Each request file, the pending tunnel request and the tunnel lock must all be gone once
        // handled.
        Assert.False(File.Exists(Entorno.Datos("firewall-tcp.request")) || File.Exists(Entorno.Datos("repair.request"))
            || GestorTunelElevado.HaySolicitudPendiente() || File.Exists(Path.Combine(tuneles, "tunnel.lock")));
        Assert.Contains("Señales de túnel limpiadas al detener servicio", Log());
    }

    [Fact]
    public void ServicioSinArgumentosCorreSuBucleYParaConSigterm()
    {
        Entorno.Reiniciar();
        // Runs the service executable with no arguments under mono, so it runs its loop in the
        // foreground.
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{Entorno.ServicioExe}\"") { UseShellExecute = false })!;
        var limite = DateTime.UtcNow.AddSeconds(60);
        // Waits up to 60 s for a CicloVigilancia line, which shows the watch cycle has run at
        // least once.
        while (DateTime.UtcNow < limite && !(File.Exists(Entorno.Datos("logs.txt")) && Log().Contains("CicloVigilancia")))
            Thread.Sleep(200);
        // SIGTERM must stop the loop cleanly: exit code 0 within 30 s and the same tunnel cleanup
        // that StopAsync performs.
        Process.Start("kill", $"-TERM {p.Id}")!.WaitForExit();
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("Señales de túnel limpiadas al detener servicio", Log());
    }

    [Fact]
    public async Task BandejaRepararSilenciosoConsumeLaSolicitud()
    {
        Entorno.Reiniciar();
        // With no request queued, --reparar-silencioso exits with 1.
        Assert.Equal(1, Entorno.Ejecutar(Entorno.BandejaExe, "--reparar-silencioso").codigo);

        // Sin tarea programada la solicitud queda escrita para el reparador.
        Assert.False(await GestorAutoreparacionElevada.SolicitarReparacionUsuarioAsync(GestorAutoreparacionElevada.AccionFirewallIcmp));
        Assert.True(GestorAutoreparacionElevada.HaySolicitudPendiente());
        // The tray repairer then consumes that request, exits 1 again, and writes repair.result
        // reporting the ICMP failure.
        Assert.Equal(1, Entorno.Ejecutar(Entorno.BandejaExe, "--reparar-silencioso").codigo);
        Assert.False(GestorAutoreparacionElevada.HaySolicitudPendiente());
        var res = LeerJson(Entorno.Datos("repair.result"));
        Assert.False(res.GetProperty("exito").GetBoolean());
        Assert.StartsWith("Firewall ICMP: ", res.GetProperty("mensaje").GetString());
    }

    [Fact]
    public void TunelElevadoRechazaNombresYRutasQueRomperianLaOrdenYLimpiaSenalesViejas()
    {
        Entorno.Reiniciar();
        // Rejected names are an empty one, one with a space, one with a quote and ampersand, and
        // one of 33 characters; each gets the same message.
        foreach (var nombre in new[] { "", "RH Hub", "RH\"&calc", new string('a', 33) })
        {
            Assert.False(GestorTunelElevado.EjecutarAccionLocal(nombre, "/tmp/x.conf", AccionTunelElevado.Instalar, out var msg));
            Assert.Equal("Nombre de interfaz no válido", msg);
        }
        // A quote inside the .conf path is rejected the same way, with its own message.
        Assert.False(GestorTunelElevado.EjecutarAccionLocal("RH_Hub", "/tmp/x\" /quiet.conf", AccionTunelElevado.Instalar, out var msgRuta));
        Assert.Equal("Ruta de .conf no válida", msgRuta);

        // Una solicitud en disco con un .conf fuera de las carpetas de túneles se rechaza.
        var tuneles = GestorTunelElevado.CarpetaTunelesElevados();
        File.WriteAllText(Path.Combine(tuneles, "tunnel.json"), JsonSerializer.Serialize(new
        {
            nombreInterfaz = "RH_Hub", rutaConf = "/tmp/RH_Hub.conf", accion = "install", solicitadoUtc = DateTime.UtcNow.ToString("O"),
        }));
        File.WriteAllText(Path.Combine(tuneles, "tunnel.request"), "x");
        // The request names a valid interface but a .conf in /tmp; it is refused, the reason goes
        // to tunnel.result and the pending request is cleared.
        Assert.False(GestorTunelElevado.EjecutarSolicitudPendiente());
        Assert.Equal("Ruta de .conf no válida", LeerJson(Path.Combine(tuneles, "tunnel.result")).GetProperty("mensaje").GetString());
        Assert.False(GestorTunelElevado.HaySolicitudPendiente());

        var vieja = Path.Combine(tuneles, "tunnel.lock");
        var nueva = Path.Combine(tuneles, "tunnel.request");
        File.WriteAllText(vieja, "x");
        File.WriteAllText(nueva, "x");
        // A lock last written 4 minutes ago counts as stale and is removed, while the freshly
        // written request is kept.
        File.SetLastWriteTimeUtc(vieja, DateTime.UtcNow.AddMinutes(-4));
        GestorTunelElevado.LimpiarSenalesObsoletas();
        Assert.False(File.Exists(vieja));
        Assert.True(File.Exists(nueva));
    }
}
