using System.Diagnostics.Eventing.Reader;


namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Consulta eventos del SCM y estado del driver Wintun sin ejecutar sc como primer intento.
/// </summary>
public static class GestorDiagnosticoWintun
{
    /// <summary>
    /// Indica si wintun.sys existe en %WINDIR%\System32\drivers (coherente con <see cref="GestorTunelWireGuard.WintunKernelInstalado"/>).
    /// </summary>
    public static bool WintunKernelEnDisco()
    {
        // SpecialFolder.System is the System32 folder, so this checks System32\drivers\wintun.sys.
        // A missing file gives false, never an exception.
        string windir = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string rutaSys = Path.Combine(windir, "drivers", "wintun.sys");
        return File.Exists(rutaSys);
    }

    /// <summary>
    /// Última descripción del evento 7024 del Service Control Manager relacionada con el túnel, o <see langword="null"/>.
    /// </summary>
    public static string? ObtenerUltimoError7024Tunel(string nombreInterfaz)
    {
        // The event log reader API only works on Windows. Elsewhere this returns null, the same as
        // finding no matching event.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // Filtrar por proveedor y ID en el log System (evita cargar todo el log)
            const string xPathQuery =
                "*[System[Provider[@Name='Service Control Manager'] and (EventID=7024)]]";

            // ReverseDirection reads newest first, so the first match is the latest 7024 event.
            var query = new EventLogQuery("System", PathType.LogName, xPathQuery)
            {
                ReverseDirection = true,
            };

            using var reader = new EventLogReader(query);
            EventRecord? record;
            while ((record = reader.ReadEvent()) != null)
            {
                // Each record is disposed before the next read, including non-matching ones.
                using (record)
                {
                    // FormatDescription can return null when the message text cannot be rendered.
                    // Those records then match nothing.
                    string mensaje = record.FormatDescription() ?? "";
                    // WireGuard registra el nombre del túnel en el mensaje del SCM
                    if (mensaje.Contains(nombreInterfaz, StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("WireGuard Tunnel", StringComparison.OrdinalIgnoreCase))
                    {
                        // An empty nombreInterfaz matches every message, because Contains("") is
                        // true. The generic "WireGuard Tunnel" text also matches events from any
                        // tunnel, not only this one.
                        return mensaje.Trim();
                    }
                }
            }
        }
        catch
        {
            // Canal sin permisos o lectura fallida
        }

        // A log read failure also ends up here, so callers cannot tell it apart from "no event".
        return null;
    }

    public static string MensajeFaltaWintunKernel()
    {
        return "Wintun embebido (wintun.dll): wintun.sys no se usa en WireGuard reciente; conecte un túnel desde la bandeja o importe en WireGuard.";
    }
}
