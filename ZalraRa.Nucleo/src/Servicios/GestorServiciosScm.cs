using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Helpers centralizados de Service Control Manager:
///   - Estado del servicio (instalado / corriendo / detenido) por API managed.
///   - Iniciar/parar servicios gestionados sin lanzar procesos externos.
///   - Listar con prefijo.
///   - Recuperar binPath del registro en una sola lectura.
/// Cache de 2 s para evitar martillear el SCM durante refrescos consecutivos del panel.
/// </summary>
public static class GestorServiciosScm
{
    /// <summary>
    /// A state read within 2 s of the last query is returned without touching the SCM. Start, stop
    /// and ImagePath writes made through this class drop the entry, but changes made elsewhere can
    /// show up to 2 s late.
    /// </summary>
    private static readonly TimeSpan TtlCache = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Keyed by service name with the default case-sensitive comparer. The incluirBinPath flag is
    /// not part of the key; a query that asks for the BinPath skips an installed entry stored
    /// without one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (EstadoServicioSc Estado, DateTime Vence)>
        Cache = new();

    /// <summary>
    /// Estado en una pasada con ServiceController.
    /// Si el servicio no existe, el estado devuelto tiene EstadoTexto "MISSING".
    /// </summary>
    public static EstadoServicioSc Consultar(string nombreServicio, bool incluirBinPath = true)
    {
        // A blank name gets MISSING right away and is never cached.
        if (string.IsNullOrWhiteSpace(nombreServicio))
            return new EstadoServicioSc { EstadoTexto = "MISSING" };

        // Expiry is kept in UTC, so local clock or zone changes do not stretch it.
        if (Cache.TryGetValue(nombreServicio, out var hit) && DateTime.UtcNow < hit.Vence
            && (!incluirBinPath || !hit.Estado.Instalado || hit.Estado.BinPath != null))
            return hit.Estado;

        var estado = ConsultarSinCache(nombreServicio, incluirBinPath);
        // Every result is cached, including MISSING and UNKNOWN.
        Cache[nombreServicio] = (estado, DateTime.UtcNow.Add(TtlCache));
        return estado;
    }

    public static bool EstaInstalado(string nombreServicio) =>
        Consultar(nombreServicio, incluirBinPath: false).Instalado;

    public static bool EstaCorriendo(string nombreServicio) =>
        Consultar(nombreServicio, incluirBinPath: false).Corriendo;

    /// <summary>
    /// Returns false when the service is absent or any call throws. If it is already running, it
    /// returns true without waiting. The default wait is 15 s.
    /// </summary>
    public static bool Iniciar(string nombreServicio, TimeSpan? timeout = null)
    {
        var tiempo = timeout ?? TimeSpan.FromSeconds(15);
        try
        {
            using var sc = AbrirControlador(nombreServicio);
            if (sc is null) return false;
            if (sc.Status == ServiceControllerStatus.Running) return true;
            sc.Start();
            // WaitForStatus throws when the wait runs out. The catch then returns false and the
            // cache entry is left in place.
            sc.WaitForStatus(ServiceControllerStatus.Running, tiempo);
            InvalidarCache(nombreServicio);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("SCM", $"Start {nombreServicio}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A missing service counts as stopped and returns true, unlike Iniciar.
    /// </summary>
    public static bool Detener(string nombreServicio, TimeSpan? timeout = null)
    {
        var tiempo = timeout ?? TimeSpan.FromSeconds(15);
        try
        {
            using var sc = AbrirControlador(nombreServicio);
            if (sc is null) return true;
            if (sc.Status == ServiceControllerStatus.Stopped) return true;
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, tiempo);
            InvalidarCache(nombreServicio);
            return sc.Status == ServiceControllerStatus.Stopped;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("SCM", $"Stop {nombreServicio}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Helper para CLI legacy: devuelve 0 (true) o -1 (false) como el código `sc start`.</summary>
    public static int IniciarConLog(string nombreServicio)
    {
        // Maps the result to 0 or -1, which are the codes EjecutarScSinElevacion passes back for
        // start.
        if (!Iniciar(nombreServicio))
        {
            RegistroLogZalraRa.Aviso("SCM", $"start {nombreServicio} → falló");
            return -1;
        }
        return 0;
    }

    public static int DetenerConLog(string nombreServicio)
    {
        if (!Detener(nombreServicio))
        {
            RegistroLogZalraRa.Aviso("SCM", $"stop {nombreServicio} → falló");
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Lista servicios cuyo nombre empieza con el prefijo dado.
    /// ServiceController.GetServices devuelve todo el catálogo del SCM, así que
    /// filtramos managed y devolvemos solo los nombres-sufijo.
    /// </summary>
    public static IReadOnlyList<string> ListarConPrefijo(string prefijo)
    {
        // An empty prefix returns nothing rather than the whole catalogue.
        if (string.IsNullOrEmpty(prefijo))
            return Array.Empty<string>();
        try
        {
            var resultado = new List<string>();
            foreach (var sc in ServiceController.GetServices())
            {
                // Each controller from GetServices is disposed, including the ones skipped by the
                // filter.
                using (sc)
                {
                    if (!sc.ServiceName.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Only the suffix is kept, e.g. prefix "ZalraRa" on "ZalraRaServicio" gives
                    // "Servicio". The match ignores case, so slicing by prefix length stays
                    // aligned.
                    resultado.Add(sc.ServiceName[prefijo.Length..]);
                }
            }
            // Names that differ only in case collapse into one entry.
            return resultado.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("SCM", $"ListarConPrefijo {prefijo}: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    /// <summary>Lee binPath del registro en una sola pasada.</summary>
    public static string? ObtenerBinPathRegistro(string nombreServicio)
    {
        try
        {
            var clave = @"SYSTEM\CurrentControlSet\Services\" + nombreServicio;
            using var key = Registry.LocalMachine.OpenSubKey(clave);
            // Null when the key or the value is absent. The value comes back raw: quotes and
            // arguments stay in, and only whitespace is trimmed.
            return key?.GetValue("ImagePath")?.ToString()?.Trim();
        }
        catch
        {
            // Any registry error, such as denied access, reads the same as "no path".
            return null;
        }
    }

    /// <summary>Escribe ImagePath en el registro (requiere privilegios de Administrador).</summary>
    public static bool EstablecerBinPathRegistro(string nombreServicio, string binPath)
    {
        try
        {
            var clave = @"SYSTEM\CurrentControlSet\Services\" + nombreServicio;
            using var key = Registry.LocalMachine.OpenSubKey(clave, writable: true);
            if (key is null) return false;
            // ExpandString keeps environment variables in the path expandable when the SCM reads
            // it.
            key.SetValue("ImagePath", binPath, RegistryValueKind.ExpandString);
            InvalidarCache(nombreServicio);
            return true;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("SCM", $"Set ImagePath {nombreServicio}: {ex.Message}");
            return false;
        }
    }

    public static void InvalidarCache(string nombreServicio) =>
        Cache.TryRemove(nombreServicio, out _);

    // ============================================================
    // Implementación interna
    // ============================================================

    private static EstadoServicioSc ConsultarSinCache(string nombreServicio, bool incluirBinPath)
    {
        var resultado = new EstadoServicioSc { NombreServicio = nombreServicio };
        try
        {
            using var sc = AbrirControlador(nombreServicio);
            if (sc is null)
            {
                resultado.EstadoTexto = "MISSING";
                return resultado;
            }
            resultado.Instalado = true;
            // Statuses not listed fall back to the upper-cased enum name, e.g. ContinuePending
            // gives "CONTINUEPENDING".
            resultado.EstadoTexto = sc.Status switch
            {
                ServiceControllerStatus.Running => "RUNNING",
                ServiceControllerStatus.Stopped => "STOPPED",
                ServiceControllerStatus.StartPending => "START_PENDING",
                ServiceControllerStatus.StopPending => "STOP_PENDING",
                ServiceControllerStatus.Paused => "PAUSED",
                _ => sc.Status.ToString().ToUpperInvariant(),
            };
            resultado.Corriendo = sc.Status == ServiceControllerStatus.Running;
            if (incluirBinPath)
                resultado.BinPath = ObtenerBinPathRegistro(nombreServicio);
            return resultado;
        }
        catch (InvalidOperationException)
        {
            // ServiceController lanza InvalidOperationException cuando el servicio no existe.
            resultado.EstadoTexto = "MISSING";
            return resultado;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("SCM", $"Query {nombreServicio}: {ex.Message}");
            resultado.EstadoTexto = "UNKNOWN";
            return resultado;
        }
    }

    /// <summary>
    /// Null covers both "does not exist" and "cannot be opened". The caller owns disposal of a
    /// non-null result.
    /// </summary>
    private static ServiceController? AbrirControlador(string nombreServicio)
    {
        try
        {
            var sc = new ServiceController(nombreServicio);
            // Forzar acceso para detectar si el servicio existe — la propiedad Status lanza InvalidOperationException si no.
            _ = sc.Status;
            return sc;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Aplica la política de reinicio persistente: tres reinicios a los 60 s de cada fallo,
    /// con el contador de fallos reiniciado cada 24 h.
    /// No hace nada si el servicio no está instalado.
    /// </summary>
    public static void ConfigurarPoliticaReinicio(string nombreServicio)
    {
        // The installed check goes through the cache, so it can be up to 2 s old.
        if (string.IsNullOrWhiteSpace(nombreServicio) || !EstaInstalado(nombreServicio))
            return;

        // reset= is in seconds (86400 = 24 h) and each restart delay is in ms (60000 = 60 s).
        // Three actions means the third failure within a day is the last one restarted.
        var args =
            $"failure \"{nombreServicio}\" reset= 86400 actions= restart/60000/restart/60000/restart/60000";
        var resultado = AyudaProcesoSilencioso.Ejecutar(
            "sc.exe",
            args,
            timeout: TimeSpan.FromSeconds(10));

        // A non-zero exit, e.g. when not elevated, is only logged. The caller is never told.
        if (resultado.Exito)
            RegistroLogZalraRa.Info("SCM", $"Política reinicio aplicada: {nombreServicio}");
        else
            RegistroLogZalraRa.Aviso(
                "SCM",
                $"No se pudo aplicar failure en {nombreServicio} (exit={resultado.CodigoSalida})");
    }
}
