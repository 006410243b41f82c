/*
 * Sets up the shared test environment and runs the project's executables under mono. It finds the
 * solution root by walking up from the test binaries, wipes the data folder and writes a fresh
 * config aimed at a local coordinator, and picks free loopback ports. Coordinador starts the
 * simulated coordinator on one of those ports, waits until it accepts TCP connections, and keeps
 * its stdout lines so the OTP it prints can be read back. GestorConSesionAsync depends on both
 * parts: it resets the data folder to this coordinator's URL, then logs in with the printed code.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

// Todas las pruebas comparten ProgramData\ZalraRa (en Mono, /usr/share/ZalraRa): una a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRa.Pruebas;

/// <summary>Carpeta de datos limpia, rutas de los ejecutables y procesos bajo Mono.</summary>
internal static class Entorno
{
    /// <summary>
    /// Resolved once when the type initialises; if no ZalraRa.sln is found, the first use fails
    /// with a TypeInitializationException wrapping the InvalidOperationException.
    /// </summary>
    public static readonly string Raiz = BuscarRaiz();
    public static string ServicioExe => Path.Combine(Raiz, "bin", "Debug", "ZalraRa.Servicio.exe");
    public static string BandejaExe => Path.Combine(Raiz, "bin", "Debug", "ZalraRa.Bandeja.exe");
    public static string CoordinadorExe =>
        Path.Combine(Raiz, "stubs", "coordinador", "bin", "Debug", "net48", "ZalraRa.CoordinadorSimulado.exe");

    /// <summary>
    /// Vacía la carpeta de datos y deja un config.json que apunta al coordinador de esta máquina
    /// (nunca a la URL por defecto del código).
    /// </summary>
    public static ConfiguracionCliente Reiniciar(string urlCoordinador = "http://127.0.0.1:9", Action<ConfiguracionCliente>? ajustar = null)
    {
        var carpeta = AlmacenConfiguracion.CarpetaDatos();
        // Subfolders are deleted recursively and then loose files; the data folder itself is kept.
        foreach (var d in Directory.GetDirectories(carpeta)) Directory.Delete(d, true);
        foreach (var f in Directory.GetFiles(carpeta)) File.Delete(f);
        var cfg = new ConfiguracionCliente { UrlCoordinador = urlCoordinador };
        // Runs before Guardar, so whatever the caller changes is what gets written to config.json.
        ajustar?.Invoke(cfg);
        new AlmacenConfiguracion().Guardar(cfg);
        return cfg;
    }

    public static string Datos(string nombre) => Path.Combine(AlmacenConfiguracion.CarpetaDatos(), nombre);

    /// <summary>Ejecuta un .exe del proyecto bajo Mono y devuelve su código de salida y su salida.</summary>
    public static (int codigo, string salida) Ejecutar(string exe, string argumentos, int segundos = 60)
    {
        // The exe path is quoted so a path with spaces stays one argument; argumentos is passed
        // through as given.
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {argumentos}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // Both pipes are drained concurrently before the wait; reading one to the end first could
        // stall if the child fills the other.
        var salida = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // The timeout is in milliseconds: the default of 60 gives 60000.
        if (!p.WaitForExit(segundos * 1000))
        {
            p.Kill();
            throw new TimeoutException($"{Path.GetFileName(exe)} {argumentos} no terminó en {segundos} s");
        }
        // Stdout comes first, then stderr, not interleaved.
        return (p.ExitCode, salida.Result + error.Result);
    }

    public static int PuertoLibre()
    {
        // Port 0 lets the OS choose; the listener is stopped, so the port is free again for the
        // caller to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    private static string BuscarRaiz()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ZalraRa.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("No se encontró ZalraRa.sln");
    }
}

/// <summary>El coordinador simulado (stubs/coordinador) en un puerto libre de 127.0.0.1.</summary>
internal sealed class Coordinador : IDisposable
{
    public const string Email = "admin@coordinador.example";
    private readonly Process _proceso;
    private readonly List<string> _lineas = new();

    /// <summary>
    /// Property initialisers run before the constructor body, so the port is already chosen when
    /// the process command line is built.
    /// </summary>
    public int Puerto { get; } = Entorno.PuertoLibre();
    public string Url => $"http://127.0.0.1:{Puerto}";

    public Coordinador(string argumentosExtra = "")
    {
        var psi = new ProcessStartInfo("mono",
            $"\"{Entorno.CoordinadorExe}\" --puerto {Puerto} --emails {Email} {argumentosExtra}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _proceso = Process.Start(psi)!;
        // Only stdout lines are kept, under the same lock UltimoCodigo takes; stderr is read only
        // to keep its pipe drained.
        _proceso.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lineas) _lineas.Add(e.Data); };
        _proceso.BeginOutputReadLine();
        _proceso.BeginErrorReadLine();
        // Polls with a TCP connect every 200 ms for up to 30 s; the first connection that succeeds
        // ends the constructor.
        var limite = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < limite)
        {
            try
            {
                using var c = new TcpClient();
                c.Connect(IPAddress.Loopback, Puerto);
                return;
            }
            catch (SocketException) { Thread.Sleep(200); }
        }
        throw new TimeoutException("El coordinador simulado no arrancó");
    }

    /// <summary>El último código OTP que el coordinador "envió" (lo imprime en su consola).</summary>
    public string UltimoCodigo(string email = Email)
    {
        var limite = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < limite)
        {
            lock (_lineas)
            {
                // Scans from newest to oldest, so the latest code printed for that email wins; if
                // none is found it retries every 100 ms for up to 10 s.
                for (int i = _lineas.Count - 1; i >= 0; i--)
                {
                    var m = Regex.Match(_lineas[i], @"Código de acceso para (\S+): (\S+)");
                    if (m.Success && m.Groups[1].Value == email) return m.Groups[2].Value;
                }
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("El coordinador no imprimió ningún código");
    }

    /// <summary>Gestor con sesión iniciada en este coordinador, como tras "Iniciar sesión".</summary>
    public async Task<GestorRedes> GestorConSesionAsync()
    {
        Entorno.Reiniciar(Url);
        var gestor = new GestorRedes();
        await gestor.SolicitarOtpAsync(Email);
        Assert.True(await gestor.IniciarSesionConOtpAsync(Email, UltimoCodigo()));
        return gestor;
    }

    public void Dispose()
    {
        // Kill is wrapped because the process can exit between the HasExited check and the call.
        try { if (!_proceso.HasExited) _proceso.Kill(); } catch { /* ya terminó */ }
        _proceso.Dispose();
    }
}
