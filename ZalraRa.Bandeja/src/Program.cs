/*
 * Starts the tray application: reads command-line flags and, in repair mode, runs a pending
 * elevated repair and exits; otherwise it uses a named mutex so only one instance runs
 * FormPrincipal.
 */
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

internal static class Program
{
    private const string MutexNombre = "ZalraRa.Bandeja.SingleInstance";
    private static Mutex? _mutex;

    [STAThread]
    private static void Main(string[] args)
    {
        bool arranqueMinimizado = args.Any(a =>
            a.Equals("--minimizado", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        bool omitirActSilenciosas = GestorEjecucionLocal.OmitirActualizacionesSilenciosas(args);

        // Repair mode exits with code 0 on success or 1 on failure, before logging or taking the
        // mutex.
        if (args.Any(a => a.Equals(
                "--reparar-silencioso",
                StringComparison.OrdinalIgnoreCase)))
        {
            bool ok = GestorAutoreparacionElevada.EjecutarReparacionPendiente();
            Environment.Exit(ok ? 0 : 1);
            return;
        }

        try { RegistroLogZalraRa.Arranque("Bandeja"); }
        catch { /* ignore */ }

        bool relanzadoAdmin = args.Any(a =>
            a.Equals("--relanzado-admin", StringComparison.OrdinalIgnoreCase));

        // primeraInstancia is true only if this call created the mutex and took ownership.
        _mutex = new Mutex(true, MutexNombre, out bool primeraInstancia);

        // A process started with --relanzado-admin waits for the current holder to release the
        // mutex instead of quitting.
        if (!primeraInstancia && relanzadoAdmin)
        {
            primeraInstancia = EsperarInstanciaAnterior(_mutex);
        }

        if (!primeraInstancia)
        {
            RegistroLogZalraRa.Aviso("Bandeja", "Segunda instancia ignorada (mutex)");
            return;
        }

        ApplicationConfiguration.Initialize();
        // A relaunched instance always shows its window, even when --minimizado is also given.
        Application.Run(new FormPrincipal(arranqueMinimizado && !relanzadoAdmin, omitirActSilenciosas));
    }

    private static bool EsperarInstanciaAnterior(Mutex mutex)
    {
        try
        {
            // Returns false if the mutex is still held after 20 seconds.
            return mutex.WaitOne(TimeSpan.FromSeconds(20));
        }
        catch (AbandonedMutexException)
        {
            // The wait acquires an abandoned mutex, so this counts as ownership.
            return true;
        }
    }
}
