/*
 * Finds the service executable by walking up from the tray application's folder, copies that build
 * output into a ProgramData folder, and installs, starts, stops and removes the Windows service by
 * name. Install and uninstall build `sc.exe` argument lists and hand them to `GestorElevacionUac`
 * as one elevated batch. Start and stop first try without elevation and fall back to an elevated
 * PowerShell call only when the service is still in the wrong state. Installed and running state
 * always comes from `GestorServiciosScm`, which caches each answer for two seconds. Copying must
 * stop the service and end any leftover service processes before files are overwritten.
 */
using System;
using System.IO;
using System.Linq;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Gestión del servicio demonio ZalraRa mediante CLI <c>sc.exe</c> (administrador).
/// Si los comandos directos fallan (p. ej. no elevado), se usa <c>powershell -Verb RunAs</c>.
/// </summary>
public static class GestorServicioWindows
{
    /// <summary>
    /// Service name passed to every `GestorServiciosScm` query and interpolated into the create,
    /// description, failure and start commands.
    /// </summary>
    public const string NombreServicio = "ZalraRaServicio";

    /// <summary>
    /// Unlike `ResolverRutaServicio`, this has no fallback path, so it is true only when the search
    /// finds an existing file.
    /// </summary>
    public static bool ExisteEjecutableServicio(string? rutaBandeja = null) =>
        !string.IsNullOrEmpty(BuscarEjecutableServicio(rutaBandeja));

    /// <summary>
    /// Returns the first existing executable found by the upward search. Otherwise it returns the
    /// expected path inside the tray folder, which may not exist; callers such as `Instalar` check
    /// for the file themselves.
    /// </summary>
    public static string ResolverRutaServicio(string? rutaBandeja = null)
    {
        var encontrado = BuscarEjecutableServicio(rutaBandeja);
        if (!string.IsNullOrEmpty(encontrado))
            return encontrado;

        var dirBandeja = NormalizarDirectorioBandeja(rutaBandeja);
        return Path.Combine(dirBandeja, "ZalraRa.Servicio.exe");
    }

    /// <summary>
    /// Accepts either a folder or the tray's own executable path. For example, "C:\App\ZalraRa.exe"
    /// becomes "C:\App", a folder is returned unchanged, and null uses the process base directory.
    /// </summary>
    private static string NormalizarDirectorioBandeja(string? rutaBandeja)
    {
        var dir = rutaBandeja ?? AppContext.BaseDirectory;
        if (dir.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            dir = Path.GetDirectoryName(dir) ?? AppContext.BaseDirectory;
        return dir;
    }

    /// <summary>Busca el ejecutable del servicio; devuelve null si no se encuentra.</summary>
    public static string BuscarRutaEjecutableServicio(string? rutaBandeja = null) =>
        BuscarEjecutableServicio(rutaBandeja);

    /// <summary>Valor de <c>HKLM\SYSTEM\CurrentControlSet\Services\ZalraRaServicio\ImagePath</c>.</summary>
    public static string ObtenerBinPathRegistrado() =>
        GestorServiciosScm.ObtenerBinPathRegistro(NombreServicio) ?? "";

    /// <summary>Argumentos de <c>sc.exe</c> en orden: parar, borrar, crear, descripción, política de fallos, arranque.</summary>
    public static string[] ObtenerComandosInstalacionSc(string rutaEjecutableServicio)
    {
        // Quotes the path so a folder with spaces stays a single `binPath=` value.
        var ruta = "\"" + rutaEjecutableServicio + "\"";
        var lista = new System.Collections.Generic.List<string>();
        // An existing service is stopped and deleted first so that `create` does not fail on a
        // name that is already registered.
        if (EstaInstalado())
        {
            lista.Add("stop ZalraRaServicio");
            lista.Add("delete ZalraRaServicio");
        }

        // `sc.exe` needs a space after each `option=` token, which is why the values are written
        // as "binPath= …" and "start= auto".
        lista.Add(
            $"create {NombreServicio} binPath= {ruta} start= auto "
            + $"DisplayName= \"ZalraRa Red Virtual\"");
        lista.Add(
            $"description {NombreServicio} "
            + $"\"Mantiene tuneles WireGuard ZalraRa\"");
        // `reset= 86400` clears the failure count after 24 hours, and each of the three actions
        // restarts the service 60000 ms after a failure.
        lista.Add(
            $"failure {NombreServicio} reset= 86400 "
            + "actions= restart/60000/restart/60000/restart/60000");
        lista.Add($"start {NombreServicio}");
        return lista.ToArray();
    }

    private static string? BuscarEjecutableServicio(string? rutaBandeja)
    {
        var dirBandeja = NormalizarDirectorioBandeja(rutaBandeja);

        var dir = dirBandeja;
        // Checks up to 8 folders, starting at the tray folder and moving to its parent each time;
        // the loop ends early at the root, where the parent is null. With the tray in
        // repo\ZalraRa.Bandeja\bin\Debug\net8.0-windows, the fifth pass reaches repo and finds
        // repo\ZalraRa.Servicio\bin\Debug\net8.0-windows\ZalraRa.Servicio.exe.
        for (var i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++)
        {
            var enDir = Path.Combine(dir, "ZalraRa.Servicio.exe");
            if (File.Exists(enDir))
                return enDir;

            // Debug is tested before Release, so a Debug build wins when both exist in the same
            // folder.
            foreach (var cfg in new[] { "Debug", "Release" })
            {
                var enProyecto = Path.Combine(dir, "ZalraRa.Servicio", "bin", cfg, "net8.0-windows", "ZalraRa.Servicio.exe");
                if (File.Exists(enProyecto))
                    return enProyecto;
            }

            dir = Directory.GetParent(dir)?.FullName;
        }

        return null;
    }

    /// <summary>Copia la salida del servicio a ProgramData y devuelve la ruta del ejecutable copiado.</summary>
    public static string PrepararServicioEnProgramData(string rutaEjecutableOrigen)
    {
        var carpeta = CarpetaServicioProgramData();
        // Throws when the path has no folder part, for example a bare root, because there would be
        // nothing to copy from.
        var dirOrigen = Path.GetDirectoryName(rutaEjecutableOrigen)
            ?? throw new InvalidOperationException("Ruta de servicio inválida");
        // Copies the whole folder that contains the source executable, not just the executable.
        // The returned path assumes the copy kept the file name ZalraRa.Servicio.exe.
        CopiarSalidaServicio(dirOrigen, carpeta);
        return Path.Combine(carpeta, "ZalraRa.Servicio.exe");
    }

    public static string CarpetaServicioProgramData() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZalraRa",
            "Servicio");

    /// <summary>True si el servicio en ejecución puede tener abierta la carpeta de ProgramData.</summary>
    public static bool ServicioBloqueaCarpetaProgramData()
    {
        var dest = CarpetaServicioProgramData();
        // Only an installed, running service can hold files open, so any other state answers false
        // straight away.
        if (!EstaInstalado() || !EstaEnEjecucion())
            return false;

        // ImagePath is usually stored in quotes. Trimming them lets `StartsWith` compare against
        // the ProgramData folder, and any trailing arguments do not affect the prefix check.
        var registrado = ObtenerBinPathRegistrado().Trim().Trim('"');
        if (!string.IsNullOrEmpty(registrado)
            && registrado.StartsWith(dest, StringComparison.OrdinalIgnoreCase))
            return true;

        // If ImagePath points elsewhere, an executable already copied into ProgramData is still
        // treated as possibly locked.
        return File.Exists(Path.Combine(dest, "ZalraRa.Servicio.exe"));
    }

    /// <summary>Detiene el servicio antes de copiar binarios (evita robocopy parcial).</summary>
    public static void PararAntesDeCopiarProgramData(bool permitirUac = true) =>
        AsegurarDetenidoAntesDeCopiar(permitirUac);

    /// <summary>Detiene SCM y procesos huérfanos antes de robocopy a ProgramData.</summary>
    public static void AsegurarDetenidoAntesDeCopiar(bool permitirUac = true)
    {
        if (EstaInstalado())
        {
            // The first stop attempt never prompts. The 1.5 s pause gives the SCM time to report
            // the new state before it is checked again.
            Parar(permitirUac: false);
            System.Threading.Thread.Sleep(1500);

            // Escalates to an elevated `sc stop` only when the service is still running and the
            // caller allows a prompt, then waits 2.5 s more.
            if (EstaEnEjecucion() && permitirUac)
            {
                GestorElevacionUac.EjecutarLoteSc(
                    "parar ZalraRaServicio antes de copiar",
                    new[] { "stop ZalraRaServicio" });
                System.Threading.Thread.Sleep(2500);
            }
        }

        // Runs even when the service is not installed, so processes left outside SCM control are
        // also ended before the copy.
        TerminarProcesosServicioHuerfanos();
        System.Threading.Thread.Sleep(400);
    }

    private static void TerminarProcesosServicioHuerfanos()
    {
        // Matches processes under both executable names, given without the ".exe" extension.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("ZalraRa.Servicio")
                     .Concat(System.Diagnostics.Process.GetProcessesByName("RedHamachi.Servicio")))
        {
            try
            {
                // The name is read before `Kill` because `ProcessName` throws once the process has
                // exited; `Id` can still be read afterwards for the log.
                var nombre = p.ProcessName;
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
                RegistroLogZalraRa.Aviso("Sistema", $"Proceso huérfano {nombre} terminado (PID {p.Id})");
            }
            catch
            {
                /* intentar copiar igualmente */
            }
            finally
            {
                // Releases the handle for every process, whether or not it was killed.
                p.Dispose();
            }
        }
    }

    /// <summary>
    /// Robocopy exit codes 0–7 report success combinations (files copied, extra files, mismatches);
    /// 8 and above report failures.
    /// </summary>
    private static bool RobocopyExitoso(int codigo) =>
        codigo >= 0 && codigo <= 7;

    private static int SincronizarCarpetaServicioConRobocopy(string origenDir, string destinoDir)
    {
        try
        {
            // `/E` includes subfolders, even empty ones, `/XF *.pdb` skips symbol files, and the
            // remaining switches silence per-file and summary output. The run gets 120 s.
            return AyudaProcesoSilencioso.Ejecutar(
                "robocopy.exe",
                $"\"{origenDir}\" \"{destinoDir}\" /E /XF *.pdb /NFL /NDL /NJH /NJS /NC /NS /NP",
                timeout: TimeSpan.FromSeconds(120)).CodigoSalida;
        }
        catch
        {
            // If robocopy cannot be run at all, this returns 16, robocopy's fatal-error code, so
            // the caller falls back to the manual copy.
            return 16;
        }
    }

    private static void CopiarSalidaServicio(string origenDir, string destinoDir)
    {
        // Stopping must come first; otherwise files the running service holds open could leave a
        // partial copy.
        AsegurarDetenidoAntesDeCopiar();
        Directory.CreateDirectory(destinoDir);

        // When robocopy succeeds, the destination is already in sync and nothing more is done.
        if (RobocopyExitoso(SincronizarCarpetaServicioConRobocopy(origenDir, destinoDir)))
            return;

        try
        {
            if (Directory.Exists(destinoDir))
            {
                // The fallback deletes the whole destination before copying, so files missing from
                // the source do not remain. Exceptions other than the two caught below propagate
                // unchanged.
                Directory.Delete(destinoDir, recursive: true);
            }
        }
        catch (IOException ex)
        {
            RegistroLogZalraRa.Aviso("Sistema", "Carpeta servicio bloqueada: " + ex.Message);
            // A locked folder becomes an `InvalidOperationException` whose message tells the user
            // how to stop the service and retry; the original exception is kept as the inner
            // exception.
            throw new InvalidOperationException(
                "No se pudo actualizar ZalraRaServicio en ProgramData. Use el menú de bandeja → "
                + "Servicio → Detener, espere unos segundos e intente Arreglar de nuevo.",
                ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            RegistroLogZalraRa.Aviso("Sistema", "Permiso denegado en carpeta servicio: " + ex.Message);
            throw new InvalidOperationException(
                "No se pudo actualizar ZalraRaServicio en ProgramData. Detenga el servicio desde la "
                + "bandeja (Servicio → Detener) o ejecute ZalraRa como administrador.",
                ex);
        }

        // Recreates the folder the delete just removed before the manual copy.
        Directory.CreateDirectory(destinoDir);
        CopiarDirectorioServicio(origenDir, destinoDir);
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and creates each subfolder at any depth. It
    /// skips .pdb files, matching the robocopy exclusion.
    /// </summary>
    private static void CopiarDirectorioServicio(string origenDir, string destinoDir)
    {
        /* Excluir PDB: depuración opcional y evita fallos de copia por bloqueo en debug */
        foreach (var archivo in Directory.GetFiles(origenDir))
        {
            var nombre = Path.GetFileName(archivo);
            if (nombre.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
                continue;
            File.Copy(archivo, Path.Combine(destinoDir, nombre), overwrite: true);
        }

        foreach (var carpeta in Directory.GetDirectories(origenDir))
        {
            var nombreCarpeta = Path.GetFileName(carpeta);
            var destinoCarpeta = Path.Combine(destinoDir, nombreCarpeta);
            Directory.CreateDirectory(destinoCarpeta);
            CopiarDirectorioServicio(carpeta, destinoCarpeta);
        }
    }

    public static bool EstaInstalado() =>
        GestorServiciosScm.EstaInstalado(NombreServicio);

    public static bool EstaEnEjecucion() =>
        GestorServiciosScm.EstaCorriendo(NombreServicio);

    public static bool Instalar(
        string rutaEjecutableServicio,
        ModoPermisosProgramData modoPermisos = ModoPermisosProgramData.Predeterminado)
    {
        // A missing executable returns false without running any elevated command.
        if (!File.Exists(rutaEjecutableServicio))
            return false;

        var partes = new System.Collections.Generic.List<string>();
        // Extra ACL lines are added only for a non-default permission mode. They run first, before
        // the `sc` commands, on the executable's folder.
        if (modoPermisos != ModoPermisosProgramData.Predeterminado)
        {
            var destinoPermisos = Path.GetDirectoryName(rutaEjecutableServicio);
            partes.AddRange(GestorPermisosProgramData.ObtenerLineasPowerShellAcl(modoPermisos, destinoPermisos));
        }

        foreach (var arg in ObtenerComandosInstalacionSc(rutaEjecutableServicio))
        {
            // Each `sc` argument line is converted to PowerShell so the ACL lines and the service
            // commands run in a single elevated batch.
            partes.Add(GestorElevacionUac.ConvertirArgumentoScAPowerShell(arg));
        }

        var codigo = GestorElevacionUac.EjecutarLoteElevado("instalar ZalraRaServicio", partes.ToArray());

        // Success needs both a zero batch exit code and a running service afterwards; a batch that
        // exits 0 but leaves the service stopped returns false.
        return codigo == 0 && EstaEnEjecucion();
    }

    public static void Desinstalar()
    {
        // Does nothing when the service is not installed.
        if (!EstaInstalado())
            return;

        GestorElevacionUac.EjecutarLoteSc("desinstalar ZalraRaServicio", new[]
        {
            "stop ZalraRaServicio",
            "delete ZalraRaServicio",
        });
    }

    public static void ReiniciarSiInstalado()
    {
        if (!EstaInstalado())
            return;

        GestorElevacionUac.EjecutarLoteSc("reiniciar ZalraRaServicio", new[]
        {
            "stop ZalraRaServicio",
            "start ZalraRaServicio",
        });
    }

    public static EstadoServicioPersistente ConsultarEstado()
    {
        if (!EstaInstalado())
            return EstadoServicioPersistente.NoInstalado;

        // Maps the two SCM checks onto three states; "not installed" is checked first because a
        // missing service is also not running.
        return EstaEnEjecucion()
            ? EstadoServicioPersistente.EnEjecucion
            : EstadoServicioPersistente.Detenido;
    }

    /// <summary>
    /// Returns false only when the service is not installed. Otherwise it tries an unelevated `sc
    /// start`, then the elevated path if allowed, and reports the final running state.
    /// </summary>
    public static bool Iniciar(bool permitirUac = true, bool accionExplicitaUsuario = false)
    {
        if (!EstaInstalado())
            return false;
        if (EstaEnEjecucion())
            return true;

        GestorTunelWireGuard.EjecutarScConLog("start ZalraRaServicio");
        if (EstaEnEjecucion())
            return true;

        if (permitirUac)
            ArrancarConUacSiInstalado(accionExplicitaUsuario);

        return EstaEnEjecucion();
    }

    /// <summary>
    /// A service that is not installed or already stopped counts as stopped, so both cases return
    /// true.
    /// </summary>
    public static bool Parar(bool permitirUac = true)
    {
        if (!EstaInstalado())
            return true;
        if (!EstaEnEjecucion())
            return true;

        GestorTunelWireGuard.EjecutarScConLog("stop ZalraRaServicio");
        if (!EstaEnEjecucion())
            return true;

        if (permitirUac)
            PararConUacSiInstalado();

        return !EstaEnEjecucion();
    }

    public static bool InstalarDesdeBandeja(
        string? rutaBandejaEjecutable = null,
        ModoPermisosProgramData modoPermisos = ModoPermisosProgramData.Predeterminado)
        => GestorAprovisionamientoServicio.InstalarYArrancar(rutaBandejaEjecutable, modoPermisos, accionUsuario: true);

    /// <summary>
    /// Aprovisiona automáticamente el servicio demonio cuando el usuario tiene "red activada".
    /// Usa el pipeline autónomo de <see cref="GestorAprovisionamientoServicio"/> (copia en
    /// ProgramData para no requerir permisos de admin sobre el directorio del EXE).
    /// </summary>
    public static bool AsegurarSiHabilitado(
        bool debeEstarActivo,
        string? rutaBandejaEjecutable = null,
        bool permitirUac = false,
        ModoPermisosProgramData modoPermisos = ModoPermisosProgramData.Predeterminado)
    {
        if (!debeEstarActivo)
            return true; // El usuario no pidió el servicio — no hacemos nada.

        // Unlike `InstalarDesdeBandeja`, the prompt is allowed only when the caller passes
        // `permitirUac`, which defaults to false.
        return GestorAprovisionamientoServicio.AsegurarOperativo(rutaBandejaEjecutable, modoPermisos, permitirUac);
    }

    public static void PararConUacSiInstalado()
    {
        if (!EstaInstalado() || !EstaEnEjecucion())
            return;

        // `Stop-Service -Force` also stops dependent services. The last argument, false, marks
        // this as not an explicit user action.
        using var proc = GestorElevacionUac.IniciarProcesoElevado(
            new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command "
                    + "\"Stop-Service -Name 'ZalraRaServicio' -Force -ErrorAction SilentlyContinue\"",
            },
            "stop ZalraRaServicio",
            false);

        // Returns quietly when no elevated process is returned.
        if (proc is null)
            return;

        // Waits at most 15 s; on timeout it kills the PowerShell tree and returns without logging
        // an exit code.
        if (!proc.WaitForExit(15000))
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* ignorar */ }
            return;
        }

        RegistroLogZalraRa.Info("Sistema", $"ZalraRaServicio UAC stop exit={proc.ExitCode}");
    }

    /// <summary>
    /// Unelevated start only; it never prompts and does not report whether the start worked.
    /// </summary>
    public static void ArrancarSiInstalado()
    {
        if (!EstaInstalado() || EstaEnEjecucion())
            return;

        GestorTunelWireGuard.EjecutarScConLog("start ZalraRaServicio");
    }

    public static void ArrancarConUacSiInstalado(bool accionExplicitaUsuario = false)
    {
        if (!EstaInstalado() || EstaEnEjecucion())
            return;

        // Same pattern as the elevated stop, except that `accionExplicitaUsuario` is passed
        // through to the elevation helper.
        using var proc = GestorElevacionUac.IniciarProcesoElevado(
            new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command "
                    + "\"Start-Service -Name 'ZalraRaServicio'\"",
            },
            "start ZalraRaServicio",
            accionExplicitaUsuario);

        if (proc is null)
            return;

        if (!proc.WaitForExit(15000))
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* ignorar */ }
            return;
        }

        RegistroLogZalraRa.Info("Sistema", $"ZalraRaServicio UAC start exit={proc.ExitCode}");
    }

    public static int EjecutarScSinElevacion(string argumentos)
    {
        // Rutas internas llaman a query/stop/start — todas usan la API managed sin elevación.
        var normalizado = argumentos.Trim();
        // "query NAME" becomes an installed check: 0 when the service exists, otherwise 1060, the
        // Win32 "service does not exist" code. For example, "query ZalraRaServicio" slices off the
        // first 6 characters, leaving "ZalraRaServicio".
        if (normalizado.StartsWith("query ", StringComparison.OrdinalIgnoreCase))
        {
            var nombre = normalizado[6..].Trim();
            return GestorServiciosScm.EstaInstalado(nombre) ? 0 : 1060;
        }
        if (normalizado.StartsWith("start ", StringComparison.OrdinalIgnoreCase))
        {
            var nombre = normalizado[6..].Trim();
            // Start and stop go through the managed SCM helpers, which return 0 on success and -1
            // on failure.
            return GestorServiciosScm.IniciarConLog(nombre);
        }
        if (normalizado.StartsWith("stop ", StringComparison.OrdinalIgnoreCase))
        {
            var nombre = normalizado[5..].Trim();
            return GestorServiciosScm.DetenerConLog(nombre);
        }

        // Any other `sc` command is converted to PowerShell. Inner double quotes are escaped with
        // a backtick so they survive inside the `-Command "…"` string.
        var powerShell = GestorElevacionUac.ConvertirArgumentoScAPowerShell(normalizado);
        var resultado = AyudaProcesoSilencioso.Ejecutar(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + powerShell.Replace("\"", "`\"") + "\"",
            timeout: TimeSpan.FromSeconds(30));
        // Returns 0 on success; otherwise it returns PowerShell's exit code.
        return resultado.Exito ? 0 : resultado.CodigoSalida;
    }
}
