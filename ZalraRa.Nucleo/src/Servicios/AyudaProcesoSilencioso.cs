using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Salida de una herramienta de consola ejecutada por <see cref="AyudaProcesoSilencioso"/>.
/// StdOut y StdErr nunca son null.
/// </summary>
public sealed class ResultadoProcesoSilencioso
{
    /// <summary>Exit code of the tool; -1 when it could not start or timed out.</summary>
    public int CodigoSalida { get; set; } = -1;

    public string StdOut { get; set; } = "";

    /// <summary>Error output of the tool, or the reason it could not start or was killed.</summary>
    public string StdErr { get; set; } = "";

    /// <summary>True only when the tool finished within the timeout with exit code 0.</summary>
    public bool Exito { get; set; }
}

/// <summary>
/// Ejecuta herramientas de consola (schtasks, sc, powershell, msiexec, wg…) sin ventana.
/// </summary>
public static class AyudaProcesoSilencioso
{
    private const string Categoria = "Proceso";

    /// <summary>Used by <see cref="EjecutarConEntrada"/> when the caller passes no timeout.</summary>
    private static readonly TimeSpan TimeoutPorDefecto = TimeSpan.FromSeconds(60);

    /// <summary>
    /// After the process exits or is killed, the output readers get this long to reach the end of
    /// the pipes; a grandchild that inherited them could otherwise keep them open.
    /// </summary>
    private const int EsperaLecturaMs = 5000;

    /// <summary>
    /// Runs a tool without a window and captures stdout/stderr. Never throws: a tool that cannot
    /// start or exceeds <paramref name="timeout"/> gives Exito false, CodigoSalida -1 and the
    /// reason in StdErr.
    /// </summary>
    public static ResultadoProcesoSilencioso Ejecutar(string archivo, string argumentos, TimeSpan timeout)
        => EjecutarInterno(archivo, argumentos, null, timeout);

    /// <summary>Same as <see cref="Ejecutar"/>, writing <paramref name="entrada"/> to stdin first.</summary>
    public static ResultadoProcesoSilencioso EjecutarConEntrada(
        string archivo,
        string argumentos,
        string entrada,
        TimeSpan? timeout = null)
        => EjecutarInterno(archivo, argumentos, entrada, timeout ?? TimeoutPorDefecto);

    /// <summary>
    /// Starts a tool hidden, without redirection, and does not wait. Null when it could not start.
    /// </summary>
    public static Process? Iniciar(string archivo, string argumentos)
    {
        var psi = new ProcessStartInfo
        {
            FileName = archivo,
            Arguments = argumentos,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        return IniciarSinEsperar(psi);
    }

    /// <summary>
    /// Starts a program through the shell, so <paramref name="estiloVentana"/> applies to GUI
    /// programs, and does not wait. Null when it could not start.
    /// </summary>
    public static Process? IniciarSinRedireccion(
        string archivo,
        string argumentos,
        string? directorio,
        ProcessWindowStyle estiloVentana)
    {
        var psi = new ProcessStartInfo
        {
            FileName = archivo,
            Arguments = argumentos,
            UseShellExecute = true,
            WindowStyle = estiloVentana,
        };
        if (!string.IsNullOrWhiteSpace(directorio))
            psi.WorkingDirectory = directorio;
        return IniciarSinEsperar(psi);
    }

    /// <summary>
    /// Runs a program without redirection and returns its exit code. A failed start, a timeout
    /// (the process tree is killed) or any other failure returns -1.
    /// </summary>
    public static int EjecutarEsperarCodigo(string archivo, string argumentos, TimeSpan timeout, bool ocultarVentana)
    {
        var psi = new ProcessStartInfo
        {
            FileName = archivo,
            Arguments = argumentos,
            UseShellExecute = false,
            CreateNoWindow = ocultarVentana,
        };
        if (ocultarVentana)
            psi.WindowStyle = ProcessWindowStyle.Hidden;

        try
        {
            using var proceso = Process.Start(psi);
            if (proceso is null)
            {
                RegistroLogZalraRa.Aviso(Categoria, $"No se pudo iniciar {Path.GetFileName(archivo)}");
                return -1;
            }

            if (!proceso.WaitForExit(Milisegundos(timeout)))
            {
                MatarArbol(proceso);
                RegistroLogZalraRa.Aviso(Categoria, $"{Path.GetFileName(archivo)} superó {timeout.TotalSeconds:0} s y se terminó");
                return -1;
            }

            return proceso.ExitCode;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso(Categoria, $"{Path.GetFileName(archivo)} falló: {ex.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Opens a URL, document or folder with its associated program. Throws if the shell cannot
    /// open it, so the caller knows it did not open.
    /// </summary>
    public static void AbrirEnShell(string destino)
    {
        using var proceso = Process.Start(new ProcessStartInfo
        {
            FileName = destino,
            UseShellExecute = true,
        });
    }

    /// <summary>Starts the process without waiting; a failed start is logged and gives null.</summary>
    private static Process? IniciarSinEsperar(ProcessStartInfo psi)
    {
        try
        {
            return Process.Start(psi);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso(Categoria, $"No se pudo iniciar {Path.GetFileName(psi.FileName)}: {ex.Message}");
            return null;
        }
    }

    private static ResultadoProcesoSilencioso EjecutarInterno(
        string archivo,
        string argumentos,
        string? entrada,
        TimeSpan timeout)
    {
        var nombre = Path.GetFileName(archivo);
        var psi = new ProcessStartInfo
        {
            FileName = archivo,
            Arguments = argumentos,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = entrada is not null,
        };
        // Windows console tools write in the OEM code page (localised schtasks output, for
        // example); elsewhere the default encoding is kept.
        var codificacion = CodificacionConsola();
        if (codificacion is not null)
        {
            psi.StandardOutputEncoding = codificacion;
            psi.StandardErrorEncoding = codificacion;
        }

        Process? proceso;
        try
        {
            proceso = Process.Start(psi);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso(Categoria, $"No se pudo iniciar {nombre}: {ex.Message}");
            return Fallo(ex.Message);
        }

        if (proceso is null)
        {
            RegistroLogZalraRa.Aviso(Categoria, $"No se pudo iniciar {nombre}");
            return Fallo("No se pudo iniciar " + nombre);
        }

        using (proceso)
        {
            try
            {
                // Both pipes are drained in the background from the start, so a tool that fills
                // one of them cannot block while we wait.
                var lecturaSalida = proceso.StandardOutput.ReadToEndAsync();
                var lecturaError = proceso.StandardError.ReadToEndAsync();

                if (entrada is not null)
                {
                    try
                    {
                        proceso.StandardInput.Write(entrada);
                        proceso.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                        // The tool exited before reading its input; its exit code tells the rest.
                    }
                }

                if (!proceso.WaitForExit(Milisegundos(timeout)))
                {
                    MatarArbol(proceso);
                    var motivo = $"{nombre} superó {timeout.TotalSeconds:0} s y se terminó";
                    RegistroLogZalraRa.Aviso(Categoria, motivo);
                    EsperarLecturas(lecturaSalida, lecturaError);
                    return new ResultadoProcesoSilencioso
                    {
                        CodigoSalida = -1,
                        Exito = false,
                        StdOut = TextoLeido(lecturaSalida),
                        StdErr = motivo,
                    };
                }

                EsperarLecturas(lecturaSalida, lecturaError);
                var codigo = proceso.ExitCode;
                return new ResultadoProcesoSilencioso
                {
                    CodigoSalida = codigo,
                    Exito = codigo == 0,
                    StdOut = TextoLeido(lecturaSalida),
                    StdErr = TextoLeido(lecturaError),
                };
            }
            catch (Exception ex)
            {
                MatarArbol(proceso);
                RegistroLogZalraRa.Aviso(Categoria, $"{nombre} falló: {ex.Message}");
                return Fallo(ex.Message);
            }
        }
    }

    private static ResultadoProcesoSilencioso Fallo(string motivo) => new()
    {
        CodigoSalida = -1,
        Exito = false,
        StdErr = motivo,
    };

    private static Encoding? CodificacionConsola()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        catch
        {
            return null;
        }
    }

    private static int Milisegundos(TimeSpan timeout)
    {
        if (timeout < TimeSpan.Zero)
            return Timeout.Infinite;
        return (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue);
    }

    private static void EsperarLecturas(Task<string> salida, Task<string> error)
    {
        try
        {
            Task.WaitAll(new Task[] { salida, error }, EsperaLecturaMs);
        }
        catch
        {
            // A failed read leaves that stream empty.
        }
    }

    private static string TextoLeido(Task<string> lectura)
        => lectura.Status == TaskStatus.RanToCompletion ? lectura.Result ?? "" : "";

    private static void MatarArbol(Process proceso)
    {
        try
        {
            if (proceso.HasExited)
                return;
            proceso.Kill(entireProcessTree: true);
        }
        catch
        {
            try
            {
                proceso.Kill();
            }
            catch
            {
                // The process already exited or cannot be killed; nothing more to do.
            }
        }
    }
}
