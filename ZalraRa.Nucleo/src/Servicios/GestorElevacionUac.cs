/*
 * Runs administrative service commands in one elevated PowerShell process and limits how often the
 * elevation prompt can appear. sc.exe-style arguments become PowerShell lines, each line is
 * normalized, and the lines are joined into one script with exit-code checks. The script is
 * Base64-encoded and launched with the runas verb through IniciarProcesoElevado, and the caller
 * waits up to two minutes for it. Before each launch a gate checks three fields under one shared
 * lock: a flag for a launch in progress, a cooldown set after a cancelled or failed launch, and a
 * minimum interval since the last launch, which an explicit user action skips.
 */
using System.Diagnostics;
using System.Text;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Evita solicitudes UAC repetidas: debounce, cooldown tras cancelación y un solo intento en curso.
/// </summary>
public static class GestorElevacionUac
{
    /// <summary>
    /// Guards the three fields below, so that a check and the marking of a launch happen as one
    /// step.
    /// </summary>
    private static readonly object Candado = new();
    /// <summary>
    /// Set only when a launch passes the gate; refused requests do not move it, so they do not
    /// extend the debounce window.
    /// </summary>
    private static DateTime? _ultimoIntentoUtc;
    /// <summary>
    /// Set only by RegistrarCancelacionUac and never cleared; once the time passes, it simply stops
    /// blocking.
    /// </summary>
    private static DateTime? _cooldownHastaUtc;
    /// <summary>
    /// True only while Process.Start runs; the finally block in IniciarProcesoElevado clears it
    /// before the script's wait begins.
    /// </summary>
    private static bool _uacEnCurso;

    /// <summary>
    /// Read at each check. For example, with the default 90 s, a launch at t=0 blocks a
    /// non-explicit request at t=60 and allows one at t=100.
    /// </summary>
    public static TimeSpan IntervaloMinimoEntreUac { get; set; } = TimeSpan.FromSeconds(90);

    public static TimeSpan CooldownTrasCancelacion { get; set; } = TimeSpan.FromMinutes(15);

    public static bool PuedeSolicitarUac(string motivo, bool accionExplicitaUsuario = false)
    {
        lock (Candado)
        {
            return PuedeSolicitarUacInterno(motivo, accionExplicitaUsuario);
        }
    }

    public static void RegistrarCancelacionUac(string motivo)
    {
        lock (Candado)
        {
            var ahora = DateTime.UtcNow;
            // The cooldown starts from the cancellation, not from the attempt, and it applies even
            // to explicit user actions.
            _cooldownHastaUtc = ahora.Add(CooldownTrasCancelacion);
            _uacEnCurso = false;
            RegistroLogZalraRa.Aviso(
                "UAC",
                $"Cancelado o fallido ({motivo}); cooldown {CooldownTrasCancelacion.TotalMinutes} min");
        }
    }

    /// <summary>
    /// Ejecuta argumentos estilo sc.exe (convertidos a PowerShell) en un solo UAC.
    /// </summary>
    public static int EjecutarLoteSc(string motivo, bool accionExplicitaUsuario, params string[] argumentosSc)
    {
        // An empty batch returns 0 without asking for elevation.
        if (argumentosSc.Length == 0)
        {
            return 0;
        }

        string[] lineas = argumentosSc.Select(ConvertirArgumentoScAPowerShell).ToArray();
        return EjecutarLoteElevado(motivo, accionExplicitaUsuario, lineas);
    }

    public static int EjecutarLoteSc(string motivo, params string[] argumentosSc)
    {
        return EjecutarLoteSc(motivo, false, argumentosSc);
    }

    /// <summary>
    /// Ejecuta varios comandos PowerShell/sc.exe en un único diálogo UAC.
    /// </summary>
    public static int EjecutarLoteElevado(string motivo, params string[] lineasComando)
    {
        return EjecutarLoteElevado(motivo, false, lineasComando);
    }

    public static int EjecutarLoteElevado(string motivo, bool accionExplicitaUsuario, params string[] lineasComando)
    {
        if (lineasComando.Length == 0)
        {
            return 0;
        }

        var script = new StringBuilder();
        script.AppendLine("$ErrorActionPreference = 'Continue'");
        foreach (var linea in lineasComando)
        {
            var normalizada = NormalizarLineaElevada(linea);
            script.AppendLine(normalizada);
            // Cmdlets leave $LASTEXITCODE unchanged, so a check after them would re-read the code
            // of an earlier native command; only lines that can run sc.exe or other programs are
            // followed by the check.
            if (!normalizada.Contains("Start-Service", StringComparison.OrdinalIgnoreCase)
                && !normalizada.Contains("Stop-Service", StringComparison.OrdinalIgnoreCase)
                && !normalizada.Contains("New-Service", StringComparison.OrdinalIgnoreCase))
            {
                // Codes below 8 let the script continue. A code of 8 or more ends it with that
                // code, which becomes the return value.
                script.AppendLine("if ($LASTEXITCODE -ge 8) { exit $LASTEXITCODE }");
            }
        }

        // Reaching the end means no checked command returned 8 or more, even if earlier commands
        // failed with lower codes.
        script.AppendLine("exit 0");

        // The script travels inside the command line (-EncodedCommand), so no file is left for
        // another process to rewrite while the UAC prompt waits.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = ArgumentosScriptCodificado(script.ToString()),
        };
        // Null means the gate refused or the launch failed; both cases return -1, the same value
        // as a timeout.
        var proceso = IniciarProcesoElevado(psi, motivo, accionExplicitaUsuario);
        if (proceso == null)
        {
            return -1;
        }

        using (proceso)
        {
            // The wait is 120000 ms, two minutes. On timeout the whole process tree is killed so
            // that no elevated child keeps running.
            if (!proceso.WaitForExit(120000))
            {
                try
                {
                    proceso.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Ignorado
                }

                return -1;
            }

            return proceso.ExitCode;
        }
    }

    /// <summary>
    /// Argumentos de powershell.exe con el script en -EncodedCommand (UTF-16 en Base64): no pasa
    /// por un archivo temporal ni por el escapado de comillas de la línea de órdenes.
    /// </summary>
    public static string ArgumentosScriptCodificado(string script) =>
        "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "
        + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    public static Process? IniciarProcesoElevado(ProcessStartInfo psi, string motivo, bool accionExplicitaUsuario = false)
    {
        lock (Candado)
        {
            if (!PuedeSolicitarUacInterno(motivo, accionExplicitaUsuario))
            {
                return null;
            }

            _uacEnCurso = true;
            _ultimoIntentoUtc = DateTime.UtcNow;
        }

        try
        {
            // The runas verb only takes effect with shell execution, so both values override
            // whatever the caller set.
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            // Arguments from ArgumentosScriptCodificado already contain -WindowStyle, so the batch
            // path does not get -NonInteractive; only other PowerShell launches get both switches.
            if (psi.FileName.EndsWith("powershell.exe", StringComparison.OrdinalIgnoreCase)
                && !psi.Arguments.Contains("-WindowStyle", StringComparison.OrdinalIgnoreCase))
            {
                psi.Arguments = $"-WindowStyle Hidden -NonInteractive {psi.Arguments}".Trim();
            }

            var proceso = Process.Start(psi);
            if (proceso == null)
            {
                // A null process counts as a cancellation and starts the cooldown.
                RegistrarCancelacionUac(motivo);
                return null;
            }

            return proceso;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("UAC", $"{motivo}: {ex.Message}");
            // Declining the prompt makes Process.Start throw, so this path also starts the
            // cooldown.
            RegistrarCancelacionUac(motivo);
            return null;
        }
        finally
        {
            // The flag is cleared in all three outcomes, but _ultimoIntentoUtc stays set, so the
            // debounce still applies after a failure.
            lock (Candado)
            {
                _uacEnCurso = false;
            }
        }
    }

    /// <summary>
    /// The caller must already hold Candado. Checks run in order (in progress, cooldown, debounce),
    /// and each refusal is logged with the motivo.
    /// </summary>
    private static bool PuedeSolicitarUacInterno(string motivo, bool accionExplicitaUsuario = false)
    {
        if (_uacEnCurso)
        {
            RegistroLogZalraRa.Aviso("UAC", $"Omitido ({motivo}): otro UAC en curso");
            return false;
        }

        var ahora = DateTime.UtcNow;
        if (_cooldownHastaUtc is { } cooldown && ahora < cooldown)
        {
            RegistroLogZalraRa.Aviso("UAC", $"Omitido ({motivo}): cooldown activo");
            return false;
        }

        if (!accionExplicitaUsuario
            && _ultimoIntentoUtc is { } ultimo
            && ahora - ultimo < IntervaloMinimoEntreUac)
        {
            RegistroLogZalraRa.Aviso("UAC", $"Omitido ({motivo}): debounce");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Convierte sintaxis sc.exe estándar a PowerShell.
    /// </summary>
    public static string ConvertirArgumentoScAPowerShell(string argumentosSc)
    {
        // Only the first word selects a case, for example "stop wg0" becomes Stop-Service -Name
        // 'wg0' -Force. Any other verb is passed to sc.exe unchanged.
        var trim = argumentosSc.Trim();

        if (trim.StartsWith("stop ", StringComparison.OrdinalIgnoreCase))
        {
            var nombre = trim[5..].Trim();
            return $"Stop-Service -Name '{EscaparPs(nombre)}' -Force -ErrorAction SilentlyContinue";
        }

        if (trim.StartsWith("start ", StringComparison.OrdinalIgnoreCase))
        {
            var nombre = trim[6..].Trim();
            return $"Start-Service -Name '{EscaparPs(nombre)}' -ErrorAction SilentlyContinue";
        }

        if (trim.StartsWith("delete ", StringComparison.OrdinalIgnoreCase))
        {
            var nombre = trim[7..].Trim();
            // The existence check stops sc.exe delete from returning an error code for a missing
            // service, which would otherwise end the script.
            return $"if (Get-Service -Name '{EscaparPs(nombre)}' -ErrorAction SilentlyContinue) {{ sc.exe delete '{EscaparPs(nombre)}' | Out-Null }}";
        }

        if (trim.StartsWith("create ", StringComparison.OrdinalIgnoreCase))
        {
            return ConvertirCreateScANewService(trim);
        }

        if (trim.StartsWith("query ", StringComparison.OrdinalIgnoreCase))
        {
            var nombre = trim[6..].Trim();
            // The result is discarded, so a query line only runs the lookup and never stops the
            // script.
            return $"(Get-Service -Name '{EscaparPs(nombre)}' -ErrorAction SilentlyContinue) | Out-Null";
        }

        return $"sc.exe {trim} | Out-Null";
    }

    private static string ConvertirCreateScANewService(string args)
    {
        // For example, "create zr binPath= "C:\a b\x.exe" start= auto" gives the name zr and the
        // binary path C:\a b\x.exe.
        var resto = args["create ".Length..].Trim();
        var primerEspacio = resto.IndexOf(' ');
        if (primerEspacio < 0)
        {
            // With no text after the name, there are no options to map, so the line goes to sc.exe
            // as it is.
            return $"sc.exe {args} | Out-Null";
        }

        var nombre = resto[..primerEspacio].Trim();
        var binRaw = "";
        var binIdx = resto.IndexOf("binPath=", StringComparison.OrdinalIgnoreCase);
        if (binIdx >= 0)
        {
            // The path is one sc value, whatever options follow it. The start= value is ignored,
            // and StartupType is always Automatic.
            binRaw = ValorOpcionSc(resto[(binIdx + "binPath=".Length)..]);
        }

        var displayName = "ZalraRa Red Virtual";
        var displayIdx = resto.IndexOf("DisplayName=", StringComparison.OrdinalIgnoreCase);
        if (displayIdx >= 0)
        {
            displayName = ValorOpcionSc(resto[(displayIdx + "DisplayName=".Length)..]);
        }

        return
            $"New-Service -Name '{EscaparPs(nombre)}' -BinaryPathName '{EscaparPs(binRaw)}' -DisplayName '{EscaparPs(displayName)}' -StartupType Automatic -ErrorAction SilentlyContinue";
    }

    /// <summary>
    /// The value that opens <paramref name="texto"/>, as sc.exe reads it: up to the closing quote
    /// when it starts with one, else up to the next space.
    /// </summary>
    private static string ValorOpcionSc(string texto)
    {
        var valor = texto.TrimStart();
        if (valor.StartsWith("\"", StringComparison.Ordinal))
        {
            var cierre = valor.IndexOf('"', 1);
            // An unclosed quote takes the rest of the text, so "C:\a b gives C:\a b.
            return cierre < 0 ? valor.Trim('"') : valor[1..cierre];
        }

        var espacio = valor.IndexOf(' ');
        return espacio < 0 ? valor : valor[..espacio];
    }

    private static string NormalizarLineaElevada(string linea)
    {
        var trim = linea.Trim();
        if (trim.StartsWith("sc.exe ", StringComparison.OrdinalIgnoreCase))
        {
            return ConvertirArgumentoScAPowerShell(trim["sc.exe ".Length..]);
        }

        if (trim.StartsWith("sc ", StringComparison.OrdinalIgnoreCase))
        {
            return ConvertirArgumentoScAPowerShell(trim[3..]);
        }

        if (trim.StartsWith("Stop-Service", StringComparison.OrdinalIgnoreCase)
            || trim.StartsWith("Start-Service", StringComparison.OrdinalIgnoreCase)
            || trim.StartsWith("New-Service", StringComparison.OrdinalIgnoreCase)
            || trim.StartsWith("if (Get-Service", StringComparison.OrdinalIgnoreCase)
            || trim.StartsWith("(Get-Service", StringComparison.OrdinalIgnoreCase)
            || trim.StartsWith("$", StringComparison.Ordinal))
        {
            return trim;
        }

        // The call operator lets a line that starts with a quoted executable path run as a command
        // instead of being read as a string.
        return $"& {trim}";
    }

    private static string EscaparPs(string texto)
    {
        // Inside a single-quoted PowerShell string, a quote is written twice, so O'Neil becomes
        // O''Neil.
        return texto.Replace("'", "''");
    }
}
