/*
 * Runs once on Windows to remove or rename what the earlier product name left behind, gated by a
 * marker file in the data folder. EjecutarSiPendiente calls the steps in a fixed order: stop and
 * delete the old service, delete old scheduled tasks, remove Run entries, rename firewall rules
 * through PowerShell, rewrite the stored firewall-rule history, and delete the old folders. Only
 * the firewall rename and the folder deletion report success. If either fails, no marker is
 * written, so every step runs again on the next call. The service, task and Run steps check for or
 * tolerate already-missing items.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Migra restos del nombre anterior (reglas firewall, Run, tareas, servicio remoto) tras el renombre a ZalraRa.</summary>
[SupportedOSPlatform("windows")]
public static class GestorMigracionMarca
{
    /// <summary>
    /// Used as the Run value name, as the folder name under ProgramData and Program Files, and as
    /// the substring replaced in the stored rule history.
    /// </summary>
    private const string NombreAnterior = "RedHamachi";
    private const string ProcesoServicioAnterior = "RedHamachi.Servicio";
    private const string ServicioAnterior = "RedHamachiServicio";
    /// <summary>
    /// Only the existence of this file in the data folder is checked; its presence skips the whole
    /// migration.
    /// </summary>
    private const string NombreMarca = "migracion-redhamachi.ok";

    /// <summary>
    /// Each name is passed to schtasks /Delete /TN; the last entry includes a Task Scheduler folder
    /// before the task name.
    /// </summary>
    private static readonly string[] TareasAnteriores =
    {
        "RedHamachiActualizador",
        "RedHamachiReparador",
        "RedHamachiBandeja",
        "RedHamachiBandejaVigilancia",
        "RedHamachiBandejaRelanzar",
        "RedHamachiBandejaRelanzarTmp",
        "RedHamachiBandejaLanzador",
        "RedHamachi\\VigilanciaTunelHub"
    };

    public static void EjecutarSiPendiente()
    {
        string marca = Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreMarca);
        if (File.Exists(marca))
            return;

        EliminarServicioAnterior();
        EliminarTareasAnteriores();
        EliminarInicioAutomaticoAnterior();
        // The history update below runs whether or not this rename succeeded.
        bool reglas = RenombrarReglasFirewall();
        ActualizarHistorialFirewall();
        bool carpetas = EliminarCarpetasAnteriores();

        // Returning here without a marker means the next startup repeats the full sequence,
        // including steps that already succeeded.
        if (!reglas || !carpetas)
            return;

        try
        {
            // The UTC round-trip timestamp is informational; nothing reads it back.
            File.WriteAllText(marca, DateTime.UtcNow.ToString("O"));
            RegistroLogZalraRa.Marca("Migracion", "Restos de RedHamachi migrados");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Migracion", "No se pudo guardar marca: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when the old service is absent. Otherwise it stops the service with a 15 s
    /// timeout, kills leftover processes of the old executable, then deletes the service with
    /// sc.exe. The delete's exit code is only logged and does not affect the migration's success.
    /// </summary>
    private static void EliminarServicioAnterior()
    {
        if (!GestorServiciosScm.EstaInstalado(ServicioAnterior))
            return;

        GestorServiciosScm.Detener(ServicioAnterior, TimeSpan.FromSeconds(15));
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(ProcesoServicioAnterior))
        {
            // Kill failures, such as a process that already exited, are ignored; Dispose runs
            // either way.
            try { p.Kill(entireProcessTree: true); } catch { }
            finally { p.Dispose(); }
        }

        ResultadoProcesoSilencioso del = AyudaProcesoSilencioso.Ejecutar(
            "sc.exe",
            "delete " + ServicioAnterior,
            TimeSpan.FromSeconds(15));
        // Called after the delete so later queries through GestorServiciosScm for this name are
        // not answered from earlier state.
        GestorServiciosScm.InvalidarCache(ServicioAnterior);
        RegistroLogZalraRa.Info("Migracion", $"sc delete {ServicioAnterior}: exit={del.CodigoSalida}");
    }

    private static void EliminarTareasAnteriores()
    {
        foreach (string tarea in TareasAnteriores)
        {
            // /F forces the delete without a prompt. Tasks that no longer exist make schtasks
            // fail, and that case is simply not logged.
            ResultadoProcesoSilencioso r = AyudaProcesoSilencioso.Ejecutar(
                "schtasks.exe",
                $"/Delete /TN \"{tarea}\" /F",
                TimeSpan.FromSeconds(8));
            if (r.Exito)
                RegistroLogZalraRa.Info("Migracion", "Tarea eliminada: " + tarea);
        }
    }

    private static void EliminarInicioAutomaticoAnterior()
    {
        // Walks every subkey of HKEY_USERS. Subkeys without a Run key return null and are skipped.
        // Exceptions per hive are swallowed so one unreadable hive does not stop the rest.
        foreach (string sid in Registry.Users.GetSubKeyNames())
        {
            string rutaRun = $"{sid}\\Software\\Microsoft\\Windows\\CurrentVersion\\Run";
            try
            {
                using RegistryKey? run = Registry.Users.OpenSubKey(rutaRun, true);
                // A missing Run key and a missing value both take this branch, so `run` is
                // non-null below.
                if (run?.GetValue(NombreAnterior) == null)
                    continue;
                run.DeleteValue(NombreAnterior, throwOnMissingValue: false);
                RegistroLogZalraRa.Info("Migracion", $"Run {NombreAnterior} eliminado ({sid})");
            }
            catch
            {
            }
        }

        // Also removes the machine-wide Run value; any failure here is ignored.
        try
        {
            using RegistryKey? run = Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue(NombreAnterior, throwOnMissingValue: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false without deleting anything when the only config.json lives in the old folder,
    /// or when a WireGuard tunnel service still points into it. It also returns false if any
    /// existing folder fails to delete; absent folders count as success.
    /// </summary>
    private static bool EliminarCarpetasAnteriores()
    {
        string carpetaAnterior = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            NombreAnterior);
        string programFiles = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            NombreAnterior);

        // Example: the current data folder has no config.json but
        // ProgramData\RedHamachi\config.json exists. Nothing is deleted, false is returned, and no
        // marker is written.
        if (!File.Exists(Path.Combine(AlmacenConfiguracion.CarpetaDatos(), "config.json"))
            && File.Exists(Path.Combine(carpetaAnterior, "config.json")))
        {
            RegistroLogZalraRa.Aviso("Migracion", "config.json solo existe en ProgramData\\RedHamachi; no se borra");
            return false;
        }

        if (TunelUsaCarpeta(carpetaAnterior))
        {
            RegistroLogZalraRa.Aviso("Migracion", "Un túnel WireGuard aún usa ProgramData\\RedHamachi; no se borra");
            return false;
        }

        bool ok = true;
        // The Program Files folder is deleted only after both checks above, even though those
        // checks concern the ProgramData folder.
        foreach (string ruta in new[] { carpetaAnterior, programFiles })
        {
            if (!Directory.Exists(ruta))
                continue;
            try
            {
                Directory.Delete(ruta, recursive: true);
                RegistroLogZalraRa.Info("Migracion", "Carpeta eliminada: " + ruta);
            }
            catch (Exception ex)
            {
                RegistroLogZalraRa.Aviso("Migracion", $"No se pudo borrar {ruta}: {ex.Message}");
                ok = false;
            }
        }

        return ok;
    }

    /// <summary>
    /// Scans service keys whose names start with "WireGuardTunnel$" (case-insensitive). It reports
    /// true if any ImagePath contains the folder path as a case-insensitive substring, and false
    /// when the Services key cannot be opened.
    /// </summary>
    private static bool TunelUsaCarpeta(string carpeta)
    {
        using RegistryKey? servicios = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (servicios is null)
            return false;
        foreach (string nombre in servicios.GetSubKeyNames())
        {
            if (!nombre.StartsWith("WireGuardTunnel$", StringComparison.OrdinalIgnoreCase))
                continue;
            using RegistryKey? clave = servicios.OpenSubKey(nombre);
            string? imagen = clave?.GetValue("ImagePath") as string;
            if (imagen?.Contains(carpeta, StringComparison.OrdinalIgnoreCase) == true)
                return true;
        }

        return false;
    }

    private static bool RenombrarReglasFirewall()
    {
        // The script is fed through standard input because of "-Command -". Substring(11) drops
        // the 11-character "RedHamachi." prefix, so "RedHamachi.X" becomes "ZalraRa.X". If the
        // target name already exists, the old rule is removed instead of renamed. Each resulting
        // name is printed, and ErrorActionPreference Stop halts the script at the first cmdlet
        // error.
        const string script = @"$ErrorActionPreference = 'Stop'
Get-NetFirewallRule | Where-Object { $_.Name -like 'RedHamachi.*' } | ForEach-Object {
  $nuevo = 'ZalraRa.' + $_.Name.Substring(11)
  if (Get-NetFirewallRule -Name $nuevo -ErrorAction SilentlyContinue) {
    Remove-NetFirewallRule -Name $_.Name
  } else {
    Rename-NetFirewallRule -Name $_.Name -NewName $nuevo
    Set-NetFirewallRule -Name $nuevo -NewDisplayName ($_.DisplayName -replace 'RedHamachi', 'ZalraRa')
  }
  Write-Output $nuevo
}
";
        ResultadoProcesoSilencioso r = AyudaProcesoSilencioso.EjecutarConEntrada(
            "powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -",
            script,
            TimeSpan.FromSeconds(90));
        if (!r.Exito)
        {
            RegistroLogZalraRa.Aviso("Migracion", $"Renombrar reglas firewall falló ({r.CodigoSalida}): {r.StdErr.Trim()}");
            return false;
        }

        // Each non-empty output line is one migrated rule name written by the script.
        foreach (string linea in r.StdOut.Split(
                     new[] { '\r', '\n' },
                     StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0))
            RegistroLogZalraRa.Info("Migracion", "Regla firewall migrada: " + linea);

        return true;
    }

    private static void ActualizarHistorialFirewall()
    {
        // Replace is ordinal and case-sensitive, so a name such as "RedHamachi.X" becomes
        // "ZalraRa.X" in both the internal and the visible name. The store is saved only when at
        // least one record changed.
        List<ReglaFirewallLocalRegistro> lista = AlmacenReglasFirewallLocal.Cargar();
        bool cambio = false;
        foreach (ReglaFirewallLocalRegistro r in lista)
        {
            string interno = r.NombreInterno.Replace(NombreAnterior, "ZalraRa");
            string visible = r.NombreVisible.Replace(NombreAnterior, "ZalraRa");
            if (interno != r.NombreInterno || visible != r.NombreVisible)
            {
                r.NombreInterno = interno;
                r.NombreVisible = visible;
                cambio = true;
            }
        }

        if (cambio)
            AlmacenReglasFirewallLocal.Guardar(lista);
    }
}
