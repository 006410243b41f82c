/*
 * Exercises, without Windows, the local admin password session, the hub VPN tunnel config and its
 * connect path, and the system tab helpers: start-up registry value, persistent service, WireGuard
 * install and auto-update, ProgramData permission mode, VPN requirements, diagnostics, the log
 * menu and the update check. Each test resets Entorno first, then acts through GestorRedes or a
 * static manager and often reads config.json back through AlmacenConfiguracion. Where a Windows
 * component is needed, the expected result is the failure value.
 */
using System.Net;
using System.Text;
using Microsoft.Win32;
using Xunit;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Pruebas;

// Clave local (G1), pestaña Conexión VPN (C1–C3) y pestaña Sistema (Y1–Y10, Y12, Y13) sin Windows.
public class PruebasSistema
{
    [Fact]
    public void ClaveLocalAbreSesionDeOchoHorasYSeCierra()
    {
        // The stored admin value is the hash of 4321, so only that password opens the session.
        Entorno.Reiniciar(ajustar: c => c.HashClaveAdmin = GestorClaveAdmin.CalcularHash("4321"));
        var sesion = new SesionAdministradorLocal();
        // The session checks passwords against the hash in the configuration loaded by
        // GestorRedes.
        sesion.VincularConfig(new GestorRedes().Configuracion);

        Assert.False(sesion.IniciarSesion("1234"));
        Assert.False(sesion.EstaActiva);
        Assert.True(sesion.IniciarSesion("4321"));
        Assert.True(sesion.EstaActiva);
        Assert.Equal("Modo: administrador activo (~7 h restantes)", sesion.TextoEstado());
        sesion.CerrarSesion();
        Assert.False(sesion.EstaActiva);
    }

    [Fact]
    public async Task ConectarDesconectarYReiniciarVpnSinWireGuard()
    {
        Entorno.Reiniciar();
        var gestor = new GestorRedes();
        // Saving the hub config also writes tuneles/RH_Hub.conf, which is read straight back
        // below.
        gestor.GuardarConfigHub(new ConfigHubWireGuard
        {
            IpCliente = "127.50.1.2",
            ClavePrivada = "cHJpdmFkYXByaXZhZGFwcml2YWRhcHJpdmFkYTA=",
            ClavePublicaHub = "cHVibGljYXB1YmxpY2FwdWJsaWNhcHVibGljYTA=",
            EndpointHub = "127.0.0.1:51820",
        });
        var conf = File.ReadAllText(Entorno.Datos(Path.Combine("tuneles", "RH_Hub.conf")));
        Assert.Contains("Address = 127.50.1.2/32", conf);
        Assert.Contains("Endpoint = 127.0.0.1:51820", conf);
        Assert.Contains("AllowedIPs = 10.50.1.0/24", conf);

        // Connecting needs WireGuard, so it throws even with UAC elevation allowed.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => gestor.ConectarHubAsync(permitirElevacionUac: true));
        Assert.Contains("WireGuard", ex.Message);

        // Stopping works without WireGuard and leaves no network marked connected in config.json.
        await gestor.PararHubAsync();
        Assert.DoesNotContain(new AlmacenConfiguracion().Cargar().Redes, r => r.Conectada);

        Assert.Equal(ResultadoInstalacionWireGuard.Fallido, await GestorInstalacionWireGuard.ReinstalarWireGuardAsync(permitirUac: true));

        // Clearing the hub for a new configuration leaves the saved hub config incomplete.
        await gestor.VaciarHubParaNuevaConfigAsync(true);
        Assert.False(new AlmacenConfiguracion().Cargar().Hub.EstaCompleto());
    }

    [Fact]
    public void InicioConWindowsEscribeYBorraElValorRun()
    {
        Entorno.Reiniciar();
        var exe = Entorno.BandejaExe;
        // Enabling start-up writes a ZalraRa value under the current user's Run key, holding the
        // quoted executable path followed by --minimizado.
        Assert.True(GestorInicioWindows.Configurar(true, exe, true, null));
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + exe + "\" --minimizado", run!.GetValue("ZalraRa"));
        Assert.True(GestorInicioWindows.RegistroApuntaARuta(exe, true));

        // Disabling removes that value, so neither check finds it afterwards.
        Assert.True(GestorInicioWindows.Configurar(false, exe, true, null));
        Assert.False(GestorInicioWindows.RegistroApuntaARuta(exe, false));
        Assert.False(GestorInicioWindows.EstaConfigurado());
    }

    [Fact]
    public void ServicioPersistenteNoInstaladoYSuAprovisionamientoFalla()
    {
        Entorno.Reiniciar();
        // With no service manager the service reads as not installed, and neither provisioning
        // path succeeds.
        Assert.Equal(EstadoServicioPersistente.NoInstalado, GestorServicioWindows.ConsultarEstado());
        Assert.False(GestorServicioWindows.AsegurarSiHabilitado(true, Entorno.BandejaExe, permitirUac: true, ModoPermisosProgramData.Usuarios));
        Assert.False(GestorServicioWindows.InstalarDesdeBandeja(Entorno.BandejaExe, ModoPermisosProgramData.Usuarios));

        // En el lote elevado, binPath y DisplayName son un valor cada uno, en cualquier orden de opciones.
        var linea = GestorElevacionUac.ConvertirArgumentoScAPowerShell(
            "create ZalraRaServicio binPath= \"/opt/z/ZalraRa.Servicio.exe\" DisplayName= \"ZalraRa Red Virtual\" type= own start= auto");
        Assert.Contains("-BinaryPathName '/opt/z/ZalraRa.Servicio.exe' -DisplayName 'ZalraRa Red Virtual' -StartupType", linea);
    }

    [Fact]
    public async Task ActualizacionAutomaticaDeWireGuardSeGuardaYSinWireGuardNoActua()
    {
        Entorno.Reiniciar();
        var gestor = new GestorRedes();
        // Turning auto-update off is stored as actualizarWireGuardAutomatico false, and the
        // updater then returns Desactivada.
        gestor.GuardarActualizacionWireGuardAutomatica(false);
        Assert.Contains("\"actualizarWireGuardAutomatico\": false", File.ReadAllText(Entorno.Datos("config.json")));
        Assert.Equal(ResultadoActualizacionWireGuard.Desactivada, await GestorActualizacionWireGuard.EjecutarSiTocaAsync(default));

        // Once it is enabled, the missing WireGuard installation is what stops the update.
        gestor.GuardarActualizacionWireGuardAutomatica(true);
        Assert.Equal(ResultadoActualizacionWireGuard.SinWireGuard, await GestorActualizacionWireGuard.EjecutarSiTocaAsync(default));
    }

    [Fact]
    public void ModoPermisosSeGuardaComoNumeroYAplicarloFallaSinWindows()
    {
        Entorno.Reiniciar();
        // The enum is serialized as its number, 2 for Everyone, and reads back as the same value.
        new GestorRedes().GuardarModoPermisos(ModoPermisosProgramData.Everyone);
        Assert.Contains("\"modoPermisos\": 2", File.ReadAllText(Entorno.Datos("config.json")));
        Assert.Equal(ModoPermisosProgramData.Everyone, new AlmacenConfiguracion().Cargar().ModoPermisos);
        // Applying the permissions to the executable's folder fails off Windows.
        Assert.False(GestorAprovisionamientoServicio.AplicarPermisos(ModoPermisosProgramData.Everyone, Path.GetDirectoryName(Entorno.BandejaExe)));
    }

    [Fact]
    public void RequisitosVpnSinWireGuardDicenNoListo()
    {
        Entorno.Reiniciar();
        // With WireGuard absent at least one requirement is Error, and the console text contains
        // both the [FALTA] mark and NO LISTO.
        var items = GestorEstadoRequisitosSistema.ComprobarRequisitosVpn();
        Assert.Contains(items, i => i.Estado == EstadoDiagnostico.Error);
        var consola = GestorEstadoRequisitosSistema.FormatearConsolaEstado(items);
        Assert.Contains("[FALTA]", consola);
        Assert.Contains("RESULTADO: NO LISTO", consola);
    }

    [Fact]
    public async Task DiagnosticoYPruebasRapidasVenElCoordinador()
    {
        using var coord = new Coordinador();
        Entorno.Reiniciar(coord.Url);
        var gestor = new GestorRedes();

        // The fake coordinator answers /salud, so that check is Ok, while at least one other check
        // is still Error.
        var diag = await new GestorDiagnostico(gestor).EjecutarAsync();
        Assert.Contains(diag, i => i.Nombre == "Coordinador /salud" && i.Estado == EstadoDiagnostico.Ok);
        Assert.Contains(diag, i => i.Estado == EstadoDiagnostico.Error);

        // Quick tests report the coordinator's health URL as reachable, with that exact message.
        var rapidas = await GestorPruebasRapidas.EjecutarAsync(gestor);
        Assert.Contains(rapidas, r => r.Estado == EstadoDiagnostico.Ok && r.Mensaje == coord.Url + "/salud OK");
    }

    [Fact]
    public void MenuLogsSoloAbreLogsDelPrograma()
    {
        Entorno.Reiniciar();
        // Writing one line makes sure the general log file exists before listing.
        RegistroLogZalraRa.Info("Prueba", "menú logs");
        var logs = CatalogoLogsZalraRa.Listar().ToList();
        Assert.Contains(logs, l => l.Titulo == "Log general" && File.Exists(l.Ruta));
        // Every listed log passes the allow-list check, while config.json and a system file
        // outside the program's folders do not.
        Assert.All(logs, l => Assert.True(CatalogoLogsZalraRa.EsRutaPermitida(l.Ruta)));
        Assert.False(CatalogoLogsZalraRa.EsRutaPermitida(Entorno.Datos("config.json")));
        Assert.False(CatalogoLogsZalraRa.EsRutaPermitida("/etc/passwd"));
    }

    [Fact]
    public async Task BuscarActualizacionesDetectaVersionNueva()
    {
        Entorno.Reiniciar();
        var local = GestorActualizaciones.ObtenerVersionLocal();
        var version = "99.0.0";
        // A local HttpListener on a free port serves the update manifest.
        var puerto = Entorno.PuertoLibre();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        http.Start();
        // The background loop answers every request, whatever the path, with a manifest built from
        // the captured variable version, so reassigning that variable changes later responses.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                var cuerpo = Encoding.UTF8.GetBytes($"{{\"product\":\"ZalraRa\",\"version\":\"{version}\",\"installer\":\"ZalraRa-Setup.exe\"}}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                ctx.Response.Close();
            }
        });
        var act = new GestorActualizaciones($"http://127.0.0.1:{puerto}/latest.json");

        var manifiesto = await act.ObtenerManifiestoAsync();
        // 99.0.0 must compare as newer than the local version.
        Assert.True(GestorActualizaciones.EsVersionRemotaMasReciente(local, manifiesto!.Version));

        // Serving the local version makes the manual check report no changes.
        version = local;
        var (estado, mensaje) = await act.VerificarManualAsync();
        Assert.Equal(EstadoActualizacion.SinCambios, estado);
        Assert.Contains("Ya tienes la última versión", mensaje);
    }
}
