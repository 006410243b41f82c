using System.IO;
using System.Text;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Actualización automática de WireGuard for Windows desde el servicio (LocalSystem), una vez por
/// intervalo y solo si <c>ActualizarWireGuardAutomatico</c> está activo. El resultado queda en
/// <see cref="RutaResultado"/> para que la bandeja avise al usuario.
/// </summary>
public static class GestorActualizacionWireGuard
{
    private const string Categoria = "WireGuardUpdate";
    private const string NombreResultado = "wireguard-update.result";
    private const string NombreBloqueo = "wireguard-update.lock";
    private const string NombreMarcaComprobacion = "wireguard-update.check";

    /// <summary>At most one check per interval; the marker's write time records the last one.</summary>
    private static readonly TimeSpan IntervaloComprobacion = TimeSpan.FromHours(24);

    /// <summary>
    /// A lock older than this is left over from a process that died mid-update and no longer
    /// counts (download plus up to three msiexec runs of 5 minutes stay well below it).
    /// </summary>
    private static readonly TimeSpan EdadMaximaBloqueo = TimeSpan.FromHours(1);

    /// <summary>
    /// Result file read by the tray: <c>estado|desde|hasta</c>, where estado is "ok" when the
    /// version changed and "error" otherwise (hasta is then the version still installed).
    /// </summary>
    public static string RutaResultado() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreResultado);

    private static string RutaBloqueo() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreBloqueo);

    private static string RutaMarcaComprobacion() =>
        Path.Combine(AlmacenConfiguracion.CarpetaDatos(), NombreMarcaComprobacion);

    /// <summary>True while some process (service or tray) holds the update lock.</summary>
    public static bool ActualizacionEnCurso()
    {
        try
        {
            var ruta = RutaBloqueo();
            return File.Exists(ruta) && DateTime.UtcNow - File.GetLastWriteTimeUtc(ruta) < EdadMaximaBloqueo;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Called on every service cycle. Checks, in order: the setting, the interval, WireGuard
    /// present, elevated token; then compares the installed version with the installer's and runs
    /// the installer only when it is newer.
    /// </summary>
    public static async Task<ResultadoActualizacionWireGuard> EjecutarSiTocaAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var config = new AlmacenConfiguracion().Cargar();
        if (!config.ActualizarWireGuardAutomatico)
            return ResultadoActualizacionWireGuard.Desactivada;

        if (!TocaComprobar())
            return ResultadoActualizacionWireGuard.NoTocaAun;

        if (!GestorTunelWireGuard.WireGuardDisponible())
            return ResultadoActualizacionWireGuard.SinWireGuard;

        if (!GestorTunelElevado.ProcesoTieneTokenElevado())
            return ResultadoActualizacionWireGuard.SinPermisos;

        // Another process is already updating; its own run records the outcome.
        var bloqueo = AdquirirBloqueo();
        if (bloqueo is null)
            return ResultadoActualizacionWireGuard.NoTocaAun;

        try
        {
            // The check counts from here, so a failed attempt is retried after the interval, not
            // on the next cycle.
            MarcarComprobacion();

            var antes = GestorInstalacionWireGuard.ObtenerVersionWireGuardRegistro();
            if (string.IsNullOrWhiteSpace(antes))
                return Fallo("versión instalada desconocida (registro)", "?", "?");

            var instalador = await GestorInstalacionWireGuard.ResolverInstaladorAsync(ct);
            if (string.IsNullOrEmpty(instalador))
                return Fallo("no se pudo obtener el instalador", antes, antes);

            var disponible = VersionDesdeNombreInstalador(instalador);
            if (string.IsNullOrEmpty(disponible))
                return Fallo("versión del instalador desconocida: " + Path.GetFileName(instalador), antes, antes);

            if (!GestorActualizaciones.EsVersionRemotaMasReciente(antes, disponible))
            {
                RegistroLogZalraRa.Info(Categoria, $"WireGuard {antes} al día (instalador {disponible})");
                return ResultadoActualizacionWireGuard.AlDia;
            }

            RegistroLogZalraRa.Marca(Categoria, $"Actualizando WireGuard de {antes} a {disponible}");
            // Already elevated (checked above), so no UAC; the installer stops the manager and
            // tunnel services first, which are started again below.
            var resultado = await Task.Run(
                () => GestorInstalacionWireGuard.EjecutarInstalador(instalador, false, false));
            GestorTunelWireGuard.AsegurarServicioWireGuard();

            var despues = GestorInstalacionWireGuard.ObtenerVersionWireGuardRegistro();
            var instaladoOk = resultado is not (ResultadoInstalacionWireGuard.Fallido
                or ResultadoInstalacionWireGuard.CanceladoUac);
            if (!instaladoOk || string.IsNullOrWhiteSpace(despues)
                             || string.Equals(despues, antes, StringComparison.OrdinalIgnoreCase))
            {
                return Fallo(
                    $"instalador terminó con {resultado}",
                    antes,
                    string.IsNullOrWhiteSpace(despues) ? antes : despues);
            }

            EscribirResultado("ok", antes, despues);
            RegistroLogZalraRa.Marca(Categoria, $"WireGuard actualizado de {antes} a {despues} ({resultado})");
            return ResultadoActualizacionWireGuard.Actualizado;
        }
        finally
        {
            LiberarBloqueo(bloqueo);
        }
    }

    private static ResultadoActualizacionWireGuard Fallo(string motivo, string desde, string sigue)
    {
        RegistroLogZalraRa.Aviso(Categoria, $"Actualización de WireGuard fallida: {motivo} (sigue {sigue})");
        EscribirResultado("error", desde, sigue);
        return ResultadoActualizacionWireGuard.Fallido;
    }

    private static void EscribirResultado(string estado, string desde, string hasta)
    {
        try
        {
            File.WriteAllText(RutaResultado(), $"{estado}|{desde}|{hasta}", Encoding.UTF8);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso(Categoria, "No se pudo escribir el resultado: " + ex.Message);
        }
    }

    /// <summary>
    /// The version is the last dash-separated part of the installer name
    /// (<c>wireguard-amd64-1.1.msi</c> → 1.1); empty when that part is not a version.
    /// </summary>
    private static string VersionDesdeNombreInstalador(string rutaInstalador)
    {
        var nombre = Path.GetFileNameWithoutExtension(rutaInstalador) ?? "";
        var guion = nombre.LastIndexOf('-');
        var candidata = guion >= 0 ? nombre.Substring(guion + 1) : nombre;
        return Version.TryParse(candidata, out _) ? candidata : "";
    }

    private static bool TocaComprobar()
    {
        try
        {
            var ruta = RutaMarcaComprobacion();
            return !File.Exists(ruta) || DateTime.UtcNow - File.GetLastWriteTimeUtc(ruta) >= IntervaloComprobacion;
        }
        catch
        {
            return false;
        }
    }

    private static void MarcarComprobacion()
    {
        try
        {
            File.WriteAllText(RutaMarcaComprobacion(), DateTime.UtcNow.ToString("O"), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso(Categoria, "No se pudo marcar la comprobación: " + ex.Message);
        }
    }

    private static FileStream? AdquirirBloqueo()
    {
        var ruta = RutaBloqueo();
        try
        {
            // A lock left by a process that died mid-update is removed once it is old enough.
            if (File.Exists(ruta) && DateTime.UtcNow - File.GetLastWriteTimeUtc(ruta) >= EdadMaximaBloqueo)
                File.Delete(ruta);
            var flujo = new FileStream(ruta, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
            var marca = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("O"));
            flujo.Write(marca, 0, marca.Length);
            flujo.Flush();
            return flujo;
        }
        catch (IOException)
        {
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            RegistroLogZalraRa.Aviso(Categoria, "No se pudo crear el bloqueo: " + ex.Message);
            return null;
        }
    }

    private static void LiberarBloqueo(FileStream bloqueo)
    {
        // Close first, then delete, so the next run can create it again with CreateNew.
        bloqueo.Dispose();
        try
        {
            File.Delete(RutaBloqueo());
        }
        catch
        {
            /* Ignorar */
        }
    }
}
