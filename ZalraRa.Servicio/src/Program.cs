using Microsoft.Extensions.Hosting.WindowsServices;
using ZalraRa.Servicio;
using ZalraRa.Nucleo.Servicios;

internal class Program
{
    private static void Main(string[] args)
    {
        // Command-line modes are checked in order and each ends the process, so the Windows
        // service host is built only when none of these flags is present.
        var idxFin = Array.FindIndex(args, a => a.Equals("--finalizar-instalacion", StringComparison.OrdinalIgnoreCase));
        if (idxFin >= 0)
        {
            // A missing path after the flag becomes an empty string instead of an index error;
            // FinalizarDesdeSetup receives it as is.
            var ruta = idxFin + 1 < args.Length ? args[idxFin + 1] : "";
            string? usuarioLogon = null;
            var idxUser = Array.FindIndex(args, a => a.Equals("--usuario-logon", StringComparison.OrdinalIgnoreCase));
            if (idxUser >= 0 && idxUser + 1 < args.Length) usuarioLogon = args[idxUser + 1];
            // The exit code returned by setup finalization becomes the process exit code, so the
            // installer can tell whether it succeeded.
            Environment.Exit(GestorInstalacionSeguridad.FinalizarDesdeSetup(
                ruta, ZalraRa.Nucleo.Modelos.ModoPermisosProgramData.Usuarios, usuarioLogon));
            return;
        }
        // Si se pasa --lanzar-bandeja, lanza la app de bandeja y sale.
        if (args.Any(a => a.Equals("--lanzar-bandeja", StringComparison.OrdinalIgnoreCase)))
        {
            var minimizado = args.Any(a => a.Equals("--minimizado", StringComparison.OrdinalIgnoreCase));
            // Exit code 1 reports that the tray launcher could not be started.
            var ok = GestorInicioWindows.EjecutarLanzadorBandeja(minimizado);
            Environment.Exit(ok ? 0 : 1);
            return;
        }

        // Solicitud IPC: aplicar actualización pendiente con permisos elevados.
        if (args.Any(a => a.Equals("--aplicar-actualizacion-pendiente", StringComparison.OrdinalIgnoreCase)))
        {
            GestorInstalacionElevada.EjecutarInstalacionPendiente();
            return;
        }

        // Configuración inicial a partir de un archivo (por defecto, el de bootstrap).
        var idxCfg = Array.FindIndex(args, a => a.Equals("--configurar-inicial", StringComparison.OrdinalIgnoreCase));
        if (idxCfg >= 0)
        {
            // Without a path after the flag, the bootstrap file path is used.
            var ruta = idxCfg + 1 < args.Length ? args[idxCfg + 1] : GestorConfiguracionInicial.RutaArchivoBootstrap();
            // Main is synchronous, so the async setup is waited on here and its result becomes the
            // exit code.
            Environment.Exit(GestorConfiguracionInicial.EjecutarDesdeArchivoAsync(ruta).GetAwaiter().GetResult());
            return;
        }

        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options =>
        {
            // This is the name the Windows service control manager uses for this service.
            options.ServiceName = "ZalraRaServicio";
        });

        // Una única instancia del gestor para todo el servicio.
        builder.Services.AddSingleton<GestorRedes>();
        builder.Services.AddHostedService<ServicioZalraRa>();

        var host = builder.Build();
#if MONO
        // Under Mono, SIGTERM (and SIGINT without a terminal) never reaches the host's console
        // lifetime; both are turned into the same orderly stop that Ctrl+C gives.
        new Thread(() =>
        {
            Mono.Unix.UnixSignal.WaitAny(new[]
            {
                new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM),
                new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT),
            });
            host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        }) { IsBackground = true }.Start();
#endif
        host.Run();
    }
}
