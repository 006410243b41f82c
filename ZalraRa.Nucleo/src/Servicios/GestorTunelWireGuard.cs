/*
 * Manages WireGuard for Windows tunnels, each installed as a Windows service whose name is a fixed
 * prefix plus the interface name. To connect, the class renders the .conf text and writes it to a
 * master folder and to a copy that the service reads. It then starts or reinstalls the service,
 * locally when elevated or through GestorTunelElevado's queue, with an optional UAC batch as a
 * last resort, and polls the SCM until the service runs. Instance methods share one semaphore so
 * connect, stop and removal never overlap within an instance. Every change is followed by
 * GestorServiciosScm.InvalidarCache so the next state query reads fresh SCM data. Conf lookups
 * prefer the /tunnelservice argument found in the service ImagePath.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Túneles WireGuard for Windows: detección de wireguard.exe/Wintun, servicios
/// <c>WireGuardTunnel$&lt;nombre&gt;</c>, archivos .conf y conexión/desconexión.
/// Conf maestro en <c>tuneles\</c>; copia que lee el servicio (LocalSystem) en <c>Tunnels\</c>.
/// </summary>
public class GestorTunelWireGuard
{
    /// <summary>
    /// Service name is this prefix plus the interface name, e.g. "wg0" gives "WireGuardTunnel$wg0";
    /// ListarConPrefijo yields names without the prefix, which is why
    /// ListarServiciosTunelesInstalados adds it back.
    /// </summary>
    private const string PrefijoServicioTunel = "WireGuardTunnel$";
    private const string NombreServicioManager = "WireGuardManager";
    private const string NombreServicioWintun = "Wintun";
    /// <summary>
    /// Size floor in bytes for EsWintunDllValida; a smaller file is rejected before its header or
    /// signature is read.
    /// </summary>
    private const long TamanoMinimoWintunDll = 100_000;
    /// <summary>
    /// Install is given 130 s through the elevated queue, while start, stop and uninstall get 35 s;
    /// wireguard.exe itself is run with a 120 s limit in EjecutarWireGuard.
    /// </summary>
    private static readonly TimeSpan TimeoutInstalar = TimeSpan.FromSeconds(130);
    private static readonly TimeSpan TimeoutArrancarParar = TimeSpan.FromSeconds(35);
    /// <summary>
    /// Passing false to UTF8Encoding means no byte order mark is written at the start of the .conf
    /// files.
    /// </summary>
    private static readonly UTF8Encoding Utf8SinBom = new(false);
    /// <summary>
    /// Static flag, so the "wireguard.exe not found" warning is logged once per process across all
    /// instances rather than on every lookup.
    /// </summary>
    private static bool _avisoSinWireGuard;

    /// <summary>Serializa conectar/desconectar de esta instancia.</summary>
    private readonly SemaphoreSlim _operacion = new(1, 1);

    public GestorTunelWireGuard()
    {
    }

    // ============================================================
    // Conexión (instancia, GestorRedes)
    // ============================================================

    /// <summary>
    /// Escribe el .conf del túnel y lo instala/arranca como servicio (inline si el proceso ya es
    /// elevado, si no vía cola de ZalraRaServicio y, si se permite, un UAC). Un arranque fallido
    /// solo se registra: los llamadores comprueban <see cref="TunelEnEjecucion"/>.
    /// </summary>
    public async Task ConectarAsync(ConexionRedGuardada red, ConfigWireGuard config, bool permitirElevacionUac = true)
    {
        if (red is null) throw new ArgumentNullException(nameof(red));
        if (config is null) throw new ArgumentNullException(nameof(config));
        // A null name becomes "" and fails NombreValido, which accepts 1 to 32 characters among
        // letters, digits and _ = + . -; because of this check the name can be embedded in paths,
        // service names and quoted command lines.
        var nombre = red.NombreInterfaz?.Trim() ?? "";
        if (!NombreValido(nombre))
            throw new ArgumentException("Nombre de interfaz no válido: " + nombre, nameof(red));

        // Checked before the semaphore is taken, so a missing WireGuard fails at once instead of
        // waiting behind another operation.
        if (!WireGuardDisponible())
        {
            RegistroLogZalraRa.Error("Tunel", $"Conectar {nombre}: WireGuard para Windows no disponible (wireguard.exe no encontrado)");
            throw new InvalidOperationException(
                "WireGuard para Windows no está disponible (no se encontró wireguard.exe). Instálelo desde Sistema → WireGuard.");
        }

        await _operacion.WaitAsync();
        try
        {
            // The saved network's own private key wins over the one in config; a blank key in the
            // network falls back to config.Interfaz.ClavePrivada.
            var clave = string.IsNullOrWhiteSpace(red.ClavePrivada) ? config.Interfaz.ClavePrivada : red.ClavePrivada;
            var texto = GenerarTextoConfig(config, clave);
            try
            {
                // The master copy is best effort: only IO and permission errors are swallowed
                // here, so connecting continues with just the service copy.
                EscribirTextoConf(RutaConfMaestra(nombre), texto);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // tuneles\ es de solo lectura para usuarios estándar; la copia del servicio basta.
                RegistroLogZalraRa.Aviso("Tunel", $"No se pudo escribir conf maestro {nombre}: {ex.Message}");
            }

            // Unlike the master copy, a failure here propagates and aborts the connect; the
            // finally block still releases the semaphore.
            var ruta = PrepararRutaConfParaServicioTunnel(nombre, texto);
            AsegurarServicioWireGuard();

            // Start is chosen only when the service exists, is stopped and its ImagePath already
            // points at this exact conf path. A running service, a missing one, or one pointing
            // elsewhere (for example at the master in tuneles\) is reinstalled so it picks up the
            // new file.
            var accion = ServicioTunelInstalado(nombre)
                         && !TunelEnEjecucion(nombre)
                         && MismaRuta(RutaConfDeBinPath(nombre), ruta)
                ? AccionTunelElevado.Arrancar
                : AccionTunelElevado.Instalar;
            RegistroLogZalraRa.Info("Tunel", $"Conectar {nombre}: {accion} ({ruta})");

            // A failed start is retried once as a full install; a failed install is not retried
            // here.
            var ok = await EjecutarAccionAsync(nombre, ruta, accion);
            if (!ok && accion == AccionTunelElevado.Arrancar)
                ok = await EjecutarAccionAsync(nombre, ruta, AccionTunelElevado.Instalar);

            // UAC is offered only when the fast path failed, the caller allows it and the process
            // is not already elevated, since an elevated process has already run the action
            // locally.
            if (!ok && permitirElevacionUac && !GestorTunelElevado.ProcesoTieneTokenElevado())
            {
                // The lines use PowerShell call-operator syntax with single-quoted paths, so each
                // embedded single quote is doubled to stay inside the string.
                var wg = ObtenerRutaWireGuard().Replace("'", "''");
                var lineas = new List<string>();
                // An existing service is uninstalled first so the install line registers it
                // against the current conf path.
                if (ServicioTunelInstalado(nombre))
                    lineas.Add($"& '{wg}' /uninstalltunnelservice '{nombre}'");
                lineas.Add($"& '{wg}' /installtunnelservice '{ruta.Replace("'", "''")}'");
                var codigo = await Task.Run(() =>
                    GestorElevacionUac.EjecutarLoteElevado("instalar túnel " + nombre, lineas.ToArray()));
                // The batch exit code is only logged; success is judged by the polling below.
                RegistroLogZalraRa.Info("Tunel", $"UAC installtunnelservice {nombre} → {codigo}");
            }

            // Invalidating the cache first makes the polling read live SCM state; 20 checks every
            // 500 ms wait up to about 10 seconds.
            GestorServiciosScm.InvalidarCache(NombreServicioTunel(nombre));
            for (var i = 0; i < 20 && !TunelEnEjecucion(nombre); i++)
                await Task.Delay(500);

            // A tunnel that never reaches RUNNING is only logged, not thrown, with the multi-line
            // service description flattened to one log line.
            if (TunelEnEjecucion(nombre))
                RegistroLogZalraRa.Info("Tunel", $"Túnel {nombre} RUNNING");
            else
                RegistroLogZalraRa.Error("Tunel", $"Túnel {nombre} no arrancó: {DescribirEstadoServicios(nombre).Replace('\n', ' ')}");
        }
        finally
        {
            _operacion.Release();
        }
    }

    /// <summary>Detiene el túnel (conserva servicio y .conf). Lanza si sigue en ejecución.</summary>
    public async Task DesconectarAsync(string nombreInterfaz)
    {
        // A blank name is a silent no-op rather than an error.
        if (string.IsNullOrWhiteSpace(nombreInterfaz))
            return;
        await _operacion.WaitAsync();
        try
        {
            // DetenerTunelAsync returns true when the tunnel was already stopped, so only a tunnel
            // still running after every stop attempt raises an exception here.
            if (!await DetenerTunelAsync(nombreInterfaz))
                throw new InvalidOperationException(
                    $"No se pudo detener el túnel «{nombreInterfaz}» (SCM={ObtenerEstadoTunelTexto(nombreInterfaz)}).");
        }
        finally
        {
            _operacion.Release();
        }
    }

    /// <summary>Detiene los túneles WireGuard activos que no son de ZalraRa (mejor esfuerzo).</summary>
    public async Task DesconectarTunelesAjenosAsync()
    {
        // Each tunnel is handled in its own try block so one failure does not stop the rest;
        // nothing is thrown to the caller.
        foreach (var ajeno in ListarTunelesAjenosActivos())
        {
            try
            {
                RegistroLogZalraRa.Info("Tunel", "Detener túnel ajeno " + ajeno);
                if (!await DetenerTunelAsync(ajeno))
                    RegistroLogZalraRa.Aviso("Tunel", "Túnel ajeno sigue activo: " + ajeno);
            }
            catch (Exception ex)
            {
                RegistroLogZalraRa.Aviso("Tunel", $"Detener túnel ajeno {ajeno}: {ex.Message}");
            }
        }
    }

    /// <summary>Solo stop: conserva el registro del servicio y los .conf. Sin servicio no hace nada.</summary>
    public async Task PararTunelAsync(string nombreInterfaz)
    {
        // Same stop sequence as DesconectarAsync, but a tunnel that is still running is only
        // logged.
        if (string.IsNullOrWhiteSpace(nombreInterfaz))
            return;
        await _operacion.WaitAsync();
        try
        {
            if (!await DetenerTunelAsync(nombreInterfaz))
                RegistroLogZalraRa.Aviso("Tunel", $"Parar {nombreInterfaz}: sigue {ObtenerEstadoTunelTexto(nombreInterfaz)}");
        }
        finally
        {
            _operacion.Release();
        }
    }

    /// <summary>
    /// Desinstala el servicio del túnel y borra sus .conf (tuneles\, Tunnels\ y el almacén de
    /// WireGuard). Lanza si el servicio o el conf maestro no se pueden quitar.
    /// </summary>
    public async Task EliminarRegistrosTunelHubCompletoAsync(string nombreInterfaz, bool permitirUac)
    {
        // Validation runs before the service name is built and before the semaphore is taken.
        if (!NombreValido(nombreInterfaz))
            throw new ArgumentException("Nombre de interfaz no válido: " + nombreInterfaz, nameof(nombreInterfaz));
        var servicio = NombreServicioTunel(nombreInterfaz);

        await _operacion.WaitAsync();
        try
        {
            // Removal order: the service first, then the conf files, so a running service is not
            // left pointing at a deleted file.
            if (ServicioTunelInstalado(nombreInterfaz))
            {
                bool ok;
                var wg = ObtenerRutaWireGuard();
                if (GestorTunelElevado.ProcesoTieneTokenElevado())
                {
                    // Elevated path: wireguard.exe /uninstalltunnelservice when the exe is found,
                    // otherwise a plain sc delete; success means exit code 0.
                    ok = wg.Length > 0
                        ? await Task.Run(() => EjecutarWireGuard(wg, $"/uninstalltunnelservice \"{nombreInterfaz}\"")) == 0
                        : await Task.Run(() => EjecutarScConLog("delete " + servicio)) == 0;
                }
                else
                {
                    // Without elevation the uninstall is queued for the elevated helper with an
                    // empty conf path, since uninstalling needs no file.
                    ok = await GestorTunelElevado.SolicitarYEsperarAsync(
                        nombreInterfaz, "", AccionTunelElevado.Desinstalar, TimeoutArrancarParar);
                }

                GestorServiciosScm.InvalidarCache(servicio);
                // The UAC fallback stops and deletes through sc, and runs only if the service is
                // still registered after the cache refresh.
                if (!ok && permitirUac && ServicioTunelInstalado(nombreInterfaz))
                {
                    var codigo = await Task.Run(() =>
                        GestorElevacionUac.EjecutarLoteSc("eliminar túnel " + nombreInterfaz, "stop " + servicio, "delete " + servicio));
                    RegistroLogZalraRa.Info("Tunel", $"UAC delete {servicio} → {codigo}");
                    GestorServiciosScm.InvalidarCache(servicio);
                }

                // The final check after every attempt is what decides failure; the individual exit
                // codes above are only logged.
                if (ServicioTunelInstalado(nombreInterfaz))
                    throw new InvalidOperationException($"No se pudo desinstalar el servicio {servicio}.");
                RegistroLogZalraRa.Info("Tunel", $"Servicio {servicio} desinstalado");
            }

            // Candidate files are the master, the service copy and both WireGuard store files
            // (.conf.dpapi and .conf); missing ones are skipped and the ones that cannot be
            // deleted are collected for an elevated retry.
            var maestro = RutaConfMaestra(nombreInterfaz);
            var pendientes = new List<string>();
            foreach (var ruta in new[] { maestro, RutaConfServicio(nombreInterfaz) }.Concat(RutasConfWireGuard(nombreInterfaz)))
            {
                if (!File.Exists(ruta))
                    continue;
                try
                {
                    File.Delete(ruta);
                    RegistroLogZalraRa.Info("Tunel", "Conf borrado: " + ruta);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    RegistroLogZalraRa.Aviso("Tunel", $"No se pudo borrar {ruta}: {ex.Message}");
                    pendientes.Add(ruta);
                }
            }

            // Remove-Item uses -ErrorAction SilentlyContinue so one failing path does not stop the
            // others; the batch result is not checked.
            if (pendientes.Count > 0 && permitirUac)
            {
                var lineas = pendientes
                    .Select(r => $"Remove-Item -LiteralPath '{r.Replace("'", "''")}' -Force -ErrorAction SilentlyContinue")
                    .ToArray();
                await Task.Run(() => GestorElevacionUac.EjecutarLoteElevado("borrar conf túnel " + nombreInterfaz, lineas));
            }

            // Only a leftover master causes an exception; a leftover service copy or store file
            // does not.
            if (File.Exists(maestro))
                throw new InvalidOperationException($"No se pudo borrar {maestro}.");
        }
        finally
        {
            _operacion.Release();
        }
    }

    /// <summary>
    /// Elevated processes run the action directly on a thread-pool thread and log its message;
    /// otherwise it is queued for the elevated helper, with the longer timeout for Instalar.
    /// </summary>
    private static async Task<bool> EjecutarAccionAsync(string nombre, string ruta, AccionTunelElevado accion)
    {
        if (GestorTunelElevado.ProcesoTieneTokenElevado())
        {
            return await Task.Run(() =>
            {
                var ok = GestorTunelElevado.EjecutarAccionLocal(nombre, ruta, accion, out var mensaje);
                RegistroLogZalraRa.Info("Tunel", $"{accion} {nombre} local: {(ok ? "OK" : "falló")} {mensaje}");
                return ok;
            });
        }

        return await GestorTunelElevado.SolicitarYEsperarAsync(
            nombre, ruta, accion, accion == AccionTunelElevado.Instalar ? TimeoutInstalar : TimeoutArrancarParar);
    }

    /// <summary>sc stop y, si sigue en ejecución sin privilegios, acción Parar por la cola elevada.</summary>
    private static async Task<bool> DetenerTunelAsync(string nombre)
    {
        // Already stopped counts as success without touching the SCM.
        if (!TunelEnEjecucion(nombre))
            return true;
        var servicio = NombreServicioTunel(nombre);
        // A plain sc stop is tried first because it may succeed without elevation.
        await Task.Run(() => EjecutarScConLog("stop " + servicio));
        GestorServiciosScm.InvalidarCache(servicio);
        if (!TunelEnEjecucion(nombre))
            return true;

        // The queued Parar request is sent only when not elevated; an elevated process whose sc
        // stop failed gets no second attempt, so the result depends on the final check.
        if (!GestorTunelElevado.ProcesoTieneTokenElevado())
            await GestorTunelElevado.SolicitarYEsperarAsync(nombre, "", AccionTunelElevado.Parar, TimeoutArrancarParar);
        GestorServiciosScm.InvalidarCache(servicio);
        return !TunelEnEjecucion(nombre);
    }

    // ============================================================
    // Detección WireGuard / Wintun
    // ============================================================

    /// <summary>Ruta completa de wireguard.exe, o "" si no está instalado.</summary>
    public static string ObtenerRutaWireGuard()
    {
        try
        {
            // ProgramW6432 gives the 64-bit Program Files folder even in a 32-bit process; the
            // special folder is the fallback when it is not set.
            var programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrWhiteSpace(programFiles))
                programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var candidatos = new List<string>();
            if (!string.IsNullOrWhiteSpace(programFiles))
                candidatos.Add(Path.Combine(programFiles, "WireGuard", "wireguard.exe"));
            // The WireGuardManager service ImagePath reduced to its executable, which covers
            // installs outside Program Files.
            candidatos.Add(PrimerTokenBinPath(GestorServiciosScm.ObtenerBinPathRegistro(NombreServicioManager)));
            candidatos.Add(@"C:\Program Files\WireGuard\wireguard.exe");

            // Candidates are tried in the order added and the first existing file wins; any
            // exception during lookup falls through to the not-found result.
            var ruta = candidatos.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && File.Exists(c));
            if (ruta != null)
                return ruta;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("WireGuard", "Buscar wireguard.exe: " + ex.Message);
        }

        if (!_avisoSinWireGuard)
        {
            _avisoSinWireGuard = true;
            RegistroLogZalraRa.Aviso("WireGuard", "wireguard.exe no encontrado (WireGuard para Windows no instalado)");
        }
        return "";
    }

    /// <summary>
    /// True only for a non-empty path to a file that exists.
    /// </summary>
    public static bool WireGuardDisponible()
    {
        var ruta = ObtenerRutaWireGuard();
        return ruta.Length > 0 && File.Exists(ruta);
    }

    /// <summary>Instalado, con Wintun y WireGuardManager en ejecución.</summary>
    public static bool WireGuardOperativoParaTuneles() =>
        WireGuardDisponible() && WintunDisponible() && ConsultarWireGuardManager().Corriendo;

    public static string RutaWintunSys() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "wintun.sys");

    public static bool WintunKernelInstalado() => GestorDiagnosticoWintun.WintunKernelEnDisco();

    /// <summary>
    /// wintun.dll must sit in the same folder as wireguard.exe and pass EsWintunDllValida.
    /// </summary>
    public static bool WintunDllJuntoAWireGuard()
    {
        var wg = ObtenerRutaWireGuard();
        return wg.Length > 0 && EsWintunDllValida(Path.Combine(Path.GetDirectoryName(wg)!, "wintun.dll"));
    }

    public static bool WintunEmbebidoSinKernelEnDisco() => WintunDllJuntoAWireGuard() && !WintunKernelInstalado();

    /// <summary>
    /// Either the kernel driver on disk or a valid DLL next to wireguard.exe is enough.
    /// </summary>
    public static bool WintunDisponible() => WintunKernelInstalado() || WintunDllJuntoAWireGuard();

    /// <summary>wintun.dll plausible: tamaño mínimo, cabecera MZ y, en Windows, firmada por WireGuard.</summary>
    public static bool EsWintunDllValida(string? ruta)
    {
        try
        {
            // Checks run from cheapest to costliest: existence, size, the "MZ" executable header,
            // then on Windows the Authenticode signer subject. An unsigned file makes
            // CreateFromSignedFile throw, and the catch turns that into false.
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                return false;
            if (new FileInfo(ruta).Length < TamanoMinimoWintunDll)
                return false;
            using (var fs = File.OpenRead(ruta))
            {
                if (fs.ReadByte() != 0x4D || fs.ReadByte() != 0x5A)
                    return false;
            }

            if (!OperatingSystem.IsWindows())
                return true;
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(ruta));
            return (cert.Subject ?? "").Contains("WireGuard", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only the presence of the Services\Wintun registry key is tested; a read failure is reported
    /// as not registered.
    /// </summary>
    public static bool WintunServicioRegistrado()
    {
        try
        {
            using var clave = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + NombreServicioWintun);
            return clave != null;
        }
        catch
        {
            return false;
        }
    }

    // ============================================================
    // Servicios (SCM)
    // ============================================================

    public static EstadoServicioSc ConsultarWireGuardManager() => GestorServiciosScm.Consultar(NombreServicioManager);

    public static EstadoServicioSc ConsultarWintun() => GestorServiciosScm.Consultar(NombreServicioWintun);

    public static EstadoServicioSc ConsultarZalraRaServicio() => GestorServiciosScm.Consultar(GestorServicioWindows.NombreServicio);

    /// <summary>
    /// Arranca WireGuardManager si está instalado y detenido; si no existe y el proceso es
    /// elevado, lo instala con <c>wireguard.exe /installmanagerservice</c>. No lanza.
    /// </summary>
    public static void AsegurarServicioWireGuard()
    {
        // Order of checks: no wireguard.exe means nothing is done; a running manager needs
        // nothing; an installed manager is started. Only a state reported exactly as "MISSING" in
        // an elevated process leads to an install, so any other unknown state is left alone.
        try
        {
            var wg = ObtenerRutaWireGuard();
            if (wg.Length == 0)
                return;
            var estado = ConsultarWireGuardManager();
            if (estado.Corriendo)
                return;
            if (estado.Instalado)
            {
                if (GestorServiciosScm.Iniciar(NombreServicioManager))
                    RegistroLogZalraRa.Info("WireGuard", "WireGuardManager iniciado");
                return;
            }

            if (estado.EstadoTexto != "MISSING" || !GestorTunelElevado.ProcesoTieneTokenElevado())
                return;
            var codigo = EjecutarWireGuard(wg, "/installmanagerservice");
            GestorServiciosScm.InvalidarCache(NombreServicioManager);
            RegistroLogZalraRa.Info("WireGuard", $"installmanagerservice → {codigo}");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("WireGuard", "AsegurarServicioWireGuard: " + ex.Message);
        }
    }

    /// <summary>Detiene WireGuardManager y los túneles y cierra wireguard.exe/wg.exe antes de reinstalar.</summary>
    public static void PrepararReinstalacionWireGuard(bool permitirUac)
    {
        // The manager is stopped first, then every running tunnel service, before the processes
        // are killed; sc results are only logged.
        EjecutarScConLog("stop " + NombreServicioManager);
        foreach (var t in ListarServiciosTunelesInstalados().Where(t => t.Corriendo))
            EjecutarScConLog("stop " + t.NombreServicio);

        // Solo en Windows: en otros sistemas "wireguard"/"wg" serían procesos ajenos.
        var quedan = false;
        // On Windows both process names are handled; elsewhere the array is empty, so no processes
        // are touched.
        foreach (var nombre in OperatingSystem.IsWindows() ? new[] { "wireguard", "wg" } : Array.Empty<string>())
        {
            Process[] procesos;
            try { procesos = Process.GetProcessesByName(nombre); }
            catch { continue; }
            foreach (var p in procesos)
            {
                using (p)
                {
                    try
                    {
                        p.Kill();
                        // Each process gets 3 s to exit after Kill; a timeout or any exception
                        // marks that some remain.
                        if (!p.WaitForExit(3000)) quedan = true;
                    }
                    catch (Exception ex)
                    {
                        quedan = true;
                        RegistroLogZalraRa.Aviso("WireGuard", $"No se pudo cerrar {nombre}.exe: {ex.Message}");
                    }
                }
            }
        }

        // The forced taskkill with /T, which also ends child processes, runs elevated only when
        // some process survived and UAC is allowed.
        if (quedan && permitirUac)
        {
            GestorElevacionUac.EjecutarLoteElevado(
                "preparar reinstalación WireGuard",
                true,
                "taskkill /F /IM wireguard.exe /T",
                "taskkill /F /IM wg.exe /T");
        }
        // Logged whether or not the processes were actually closed.
        RegistroLogZalraRa.Info("WireGuard", "Servicios WireGuard detenidos para reinstalación");
    }

    /// <summary>Ejecuta <c>sc &lt;argumentos&gt;</c> sin elevación y registra el código. No lanza.</summary>
    public static int EjecutarScConLog(string argumentosSc)
    {
        // An exception from sc becomes -1; zero is logged as info and any other code as a warning.
        int codigo;
        try
        {
            codigo = GestorServicioWindows.EjecutarScSinElevacion(argumentosSc);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("SCM", $"sc {argumentosSc}: {ex.Message}");
            codigo = -1;
        }

        if (codigo == 0)
            RegistroLogZalraRa.Info("SCM", $"sc {argumentosSc} → 0");
        else
            RegistroLogZalraRa.Aviso("SCM", $"sc {argumentosSc} → {codigo}");
        return codigo;
    }

    /// <summary>
    /// No validation here; callers are expected to pass an already checked name.
    /// </summary>
    public static string NombreServicioTunel(string nombreInterfaz) => PrefijoServicioTunel + nombreInterfaz;

    public static bool ServicioTunelInstalado(string nombreInterfaz) =>
        GestorServiciosScm.EstaInstalado(NombreServicioTunel(nombreInterfaz));

    public static bool TunelEnEjecucion(string nombreInterfaz) =>
        GestorServiciosScm.EstaCorriendo(NombreServicioTunel(nombreInterfaz));

    public static string ObtenerEstadoTunelTexto(string nombreInterfaz) =>
        GestorServiciosScm.Consultar(NombreServicioTunel(nombreInterfaz), false).EstadoTexto;

    /// <summary>
    /// Servicio RUNNING y adaptador <paramref name="nombreInterfaz"/> activo con una IPv4
    /// (la esperada, si se indica). No lanza.
    /// </summary>
    public static bool TunelSaludable(string nombreInterfaz, string? ipEsperada = null)
    {
        // Blank names and any exception give false, so callers can poll this freely.
        if (string.IsNullOrWhiteSpace(nombreInterfaz))
            return false;
        try
        {
            if (!TunelEnEjecucion(nombreInterfaz))
                return false;
            // The expected IP is passed through SoloHost; an empty result means any IPv4 address
            // on the adapter counts.
            var esperada = UtilidadesDireccionVpn.SoloHost(ipEsperada ?? "");
            foreach (var adaptador in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!adaptador.Name.Equals(nombreInterfaz, StringComparison.OrdinalIgnoreCase)
                    || adaptador.OperationalStatus != OperationalStatus.Up)
                    continue;
                var ips = adaptador.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => u.Address.ToString());
                return esperada.Length == 0 ? ips.Any() : ips.Contains(esperada, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", $"TunelSaludable {nombreInterfaz}: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// A null collection gives false through the == true comparison; entries without an interface
    /// name are skipped.
    /// </summary>
    public static bool AlgunaRedConTunelActivo(IEnumerable<ConexionRedGuardada> redes) =>
        redes?.Any(r => r != null
                        && !string.IsNullOrWhiteSpace(r.NombreInterfaz)
                        && TunelSaludable(r.NombreInterfaz, r.IpVirtual)) == true;

    public static bool HayAlgunTunelWireGuardActivo() =>
        GestorServiciosScm.ListarConPrefijo(PrefijoServicioTunel).Any(TunelEnEjecucion);

    /// <summary>Estado de WireGuardManager y del servicio del túnel, en varias líneas.</summary>
    public static string DescribirEstadoServicios(string nombreInterfaz)
    {
        try
        {
            // The text has two lines, manager state then tunnel state, plus a third when there is
            // a recorded 7024 error for the tunnel.
            var sb = new StringBuilder();
            sb.Append(NombreServicioManager).Append(": ")
              .Append(ConsultarWireGuardManager().ResumenInstalacionEjecucion()).Append('\n');
            sb.Append(NombreServicioTunel(nombreInterfaz)).Append(": ").Append(EstadoTunel(nombreInterfaz).Describir());
            var error7024 = GestorDiagnosticoWintun.ObtenerUltimoError7024Tunel(nombreInterfaz);
            if (!string.IsNullOrWhiteSpace(error7024))
                sb.Append("\n7024: ").Append(error7024);
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Never throws: a failure is returned as a one-line description with the exception
            // message.
            return $"{NombreServicioTunel(nombreInterfaz)}: estado no disponible ({ex.Message})";
        }
    }

    /// <summary>
    /// sc start del túnel; si no arranca y <paramref name="encolarSiElevacion"/>, lo pide a
    /// ZalraRaServicio (cola elevada) o, sin servicio, con un UAC.
    /// </summary>
    public static async Task<bool> IntentarIniciarServicioTunelAsync(string nombreInterfaz, bool encolarSiElevacion = false)
    {
        // An invalid name returns false before any sc call is made.
        if (!NombreValido(nombreInterfaz))
            return false;
        var servicio = NombreServicioTunel(nombreInterfaz);
        await Task.Run(() => EjecutarScConLog("start " + servicio));
        GestorServiciosScm.InvalidarCache(servicio);
        // Returns early when sc start worked or when the caller did not ask for escalation.
        if (TunelEnEjecucion(nombreInterfaz) || !encolarSiElevacion)
            return TunelEnEjecucion(nombreInterfaz);

        // When ZalraRaServicio is running, the start is queued together with the resolved conf
        // path; otherwise a UAC sc start batch is the only remaining route.
        if (GestorServicioWindows.EstaEnEjecucion())
            await GestorTunelElevado.SolicitarYEsperarAsync(
                nombreInterfaz, ResolverRutaConfActivaParaServicio(nombreInterfaz), AccionTunelElevado.Arrancar, TimeoutArrancarParar);
        else
            await Task.Run(() => GestorElevacionUac.EjecutarLoteSc("iniciar túnel " + nombreInterfaz, "start " + servicio));

        GestorServiciosScm.InvalidarCache(servicio);
        return TunelEnEjecucion(nombreInterfaz);
    }

    /// <summary>
    /// Hace que el ImagePath del servicio (<c>"…wireguard.exe" /tunnelservice &lt;conf&gt;</c>)
    /// apunte a <paramref name="rutaConf"/>. Requiere administrador; no lanza.
    /// </summary>
    public static void CorregirBinPathServicioTunel(string nombreInterfaz, string rutaConf)
    {
        // Does nothing when the new conf is missing, when the ImagePath has no /tunnelservice, or
        // when it already points at the same path.
        try
        {
            if (string.IsNullOrWhiteSpace(rutaConf) || !File.Exists(rutaConf))
                return;
            var servicio = NombreServicioTunel(nombreInterfaz);
            var actual = GestorServiciosScm.ObtenerBinPathRegistro(servicio);
            var indice = actual?.IndexOf("/tunnelservice", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (indice < 0 || MismaRuta(RutaConfDeBinPath(nombreInterfaz), rutaConf))
                return;

            // Everything before /tunnelservice is kept and the path is replaced and quoted, e.g.
            // "…\wireguard.exe" /tunnelservice "old.conf" becomes "…\wireguard.exe" /tunnelservice
            // "new.conf".
            var nuevo = $"{actual![..indice].TrimEnd()} /tunnelservice \"{rutaConf}\"";
            if (GestorServiciosScm.EstablecerBinPathRegistro(servicio, nuevo))
                RegistroLogZalraRa.Info("Tunel", $"ImagePath {servicio} → {nuevo}");
            else
                RegistroLogZalraRa.Aviso("Tunel", $"No se pudo corregir ImagePath de {servicio}");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", $"CorregirBinPath {nombreInterfaz}: {ex.Message}");
        }
    }

    // ============================================================
    // Listados
    // ============================================================

    /// <summary>Todos los WireGuardTunnel$* instalados (ZalraRa y ajenos), con nombre de servicio completo.</summary>
    public static IReadOnlyList<EstadoServicioSc> ListarServiciosTunelesInstalados() =>
        GestorServiciosScm.ListarConPrefijo(PrefijoServicioTunel)
            .Select(n => GestorServiciosScm.Consultar(PrefijoServicioTunel + n, false))
            .Where(e => e.Instalado)
            .ToList();

    /// <summary>
    /// Returns bare interface names, filtered by GestorHubWireGuard.EsInterfazZalraRa.
    /// </summary>
    public static IReadOnlyList<string> ListarTunelesZalraRaInstalados() =>
        GestorServiciosScm.ListarConPrefijo(PrefijoServicioTunel)
            .Where(GestorHubWireGuard.EsInterfazZalraRa)
            .ToList();

    /// <summary>Túneles RH_* con servicio instalado o con .conf en tuneles\.</summary>
    public static IReadOnlyList<EstadoTunelInstallService> ListarEstadosTunelesZalraRa()
    {
        // A case-insensitive SortedSet merges installed services and master conf files without
        // duplicates and in sorted order.
        var nombres = new SortedSet<string>(ListarTunelesZalraRaInstalados(), StringComparer.OrdinalIgnoreCase);
        try
        {
            // If the folder cannot be listed, the failure is logged and the list falls back to
            // installed services only.
            foreach (var conf in Directory.EnumerateFiles(AlmacenConfiguracion.CarpetaTuneles(), "*.conf"))
            {
                var nombre = Path.GetFileNameWithoutExtension(conf);
                if (GestorHubWireGuard.EsInterfazZalraRa(nombre))
                    nombres.Add(nombre);
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", "Listar .conf de túneles: " + ex.Message);
        }

        // EstadoTunel resolves each name's active conf and queries its service state.
        return nombres.Select(EstadoTunel).ToList();
    }

    /// <summary>Túneles WireGuard RUNNING que no son de ZalraRa (sin prefijo de servicio).</summary>
    public static IReadOnlyList<string> ListarTunelesAjenosActivos() =>
        GestorServiciosScm.ListarConPrefijo(PrefijoServicioTunel)
            .Where(n => !GestorHubWireGuard.EsInterfazZalraRa(n) && TunelEnEjecucion(n))
            .ToList();

    // ============================================================
    // Archivos .conf
    // ============================================================

    /// <summary>Texto .conf ([Interface] y un [Peer] por peer), con finales \n.</summary>
    public static string GenerarTextoConfig(ConfigWireGuard config, string clavePrivada)
    {
        var sb = new StringBuilder();
        // Same key fallback as ConectarAsync, so a blank argument uses the config's key.
        var clave = string.IsNullOrWhiteSpace(clavePrivada) ? config.Interfaz.ClavePrivada : clavePrivada;
        sb.Append("[Interface]\n");
        // PrivateKey is always written; Address and ListenPort are written only when set (a port
        // of zero or less is omitted).
        sb.Append("PrivateKey = ").Append(clave.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(config.Interfaz.Direccion))
            sb.Append("Address = ").Append(config.Interfaz.Direccion.Trim()).Append('\n');
        if (config.Interfaz.PuertoEscucha > 0)
            sb.Append("ListenPort = ").Append(config.Interfaz.PuertoEscucha).Append('\n');

        foreach (var peer in config.Peers)
        {
            // Each peer starts with a blank line. A peer with only a key and a keepalive of 25
            // renders as "[Peer]", then "PublicKey = …", then "PersistentKeepalive = 25".
            sb.Append("\n[Peer]\n");
            sb.Append("PublicKey = ").Append(peer.ClavePublica.Trim()).Append('\n');
            if (!string.IsNullOrWhiteSpace(peer.AllowedIps))
                sb.Append("AllowedIPs = ").Append(peer.AllowedIps.Trim()).Append('\n');
            if (!string.IsNullOrWhiteSpace(peer.Endpoint))
                sb.Append("Endpoint = ").Append(peer.Endpoint!.Trim()).Append('\n');
            if (peer.PersistentKeepalive > 0)
                sb.Append("PersistentKeepalive = ").Append(peer.PersistentKeepalive).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Escribe UTF-8 sin BOM vía .tmp + reemplazo; no toca el archivo si el contenido es igual.
    /// Los errores de E/S se propagan.
    /// </summary>
    public static void EscribirTextoConf(string ruta, string texto)
    {
        // The parent folder is created first so that a first write into a new folder works.
        var carpeta = Path.GetDirectoryName(ruta);
        if (!string.IsNullOrEmpty(carpeta))
            Directory.CreateDirectory(carpeta);
        try
        {
            // An exact text match leaves the file and its timestamp untouched; an unreadable file
            // falls through to a rewrite.
            if (File.Exists(ruta) && File.ReadAllText(ruta) == texto)
                return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ilegible: se intenta reescribir.
        }

        // The text is written to a temporary file and then moved over the target, so the target is
        // never half-written. If that fails, the temporary file is removed and the target is
        // written in place; an error on that last write propagates.
        var tmp = ruta + ".tmp";
        try
        {
            File.WriteAllText(tmp, texto, Utf8SinBom);
            File.Move(tmp, ruta, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin permiso para crear/borrar en la carpeta: sobrescribir directamente.
            try { File.Delete(tmp); } catch { /* ignorar */ }
            File.WriteAllText(ruta, texto, Utf8SinBom);
        }
    }

    /// <summary>
    /// Deja <paramref name="textoConf"/> en <c>Tunnels\&lt;nombre&gt;.conf</c> (el nombre del
    /// archivo da el del túnel) y devuelve esa ruta.
    /// </summary>
    public static string PrepararRutaConfParaServicioTunnel(string nombreInterfaz, string textoConf)
    {
        // The name becomes the file name, which the summary above says sets the tunnel name, so it
        // is validated before any path is built.
        if (!NombreValido(nombreInterfaz))
            throw new ArgumentException("Nombre de interfaz no válido: " + nombreInterfaz, nameof(nombreInterfaz));
        var ruta = RutaConfServicio(nombreInterfaz);
        try
        {
            EscribirTextoConf(ruta, textoConf);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", $"No se pudo escribir {ruta}: {ex.Message}");
            // The error is logged and rethrown unchanged; ConectarAsync relies on it to abort.
            throw;
        }
        return ruta;
    }

    /// <summary>
    /// Conf que usa el servicio ahora (argumento de /tunnelservice), si existe; si no, la copia
    /// del servicio o el maestro. Puede no existir.
    /// </summary>
    public static string ResolverRutaConfActivaParaServicio(string nombreInterfaz)
    {
        // Lookup order: the ImagePath argument if that file exists, then the service copy if it
        // exists, then the master path, which may be missing. An exception gives "".
        try
        {
            var activa = RutaConfDeBinPath(nombreInterfaz);
            if (!string.IsNullOrWhiteSpace(activa) && File.Exists(activa))
                return activa!;
            var servicio = RutaConfServicio(nombreInterfaz);
            return File.Exists(servicio) ? servicio : RutaConfMaestra(nombreInterfaz);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", $"Resolver conf {nombreInterfaz}: {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// <paramref name="rutaConf"/> si existe; si no, el conf activo del servicio o uno regenerado
    /// desde el maestro. Si no hay ninguno, devuelve <paramref name="rutaConf"/> (o "").
    /// </summary>
    public static string AsegurarRutaConfServicioExistente(string nombreInterfaz, string? rutaConf)
    {
        // Lookup order: the given path, the service's current path, then a copy rebuilt from the
        // master; each is used only if the file exists.
        if (!string.IsNullOrWhiteSpace(rutaConf) && File.Exists(rutaConf))
            return rutaConf!;
        var activa = RutaConfDeBinPath(nombreInterfaz);
        if (!string.IsNullOrWhiteSpace(activa) && File.Exists(activa))
            return activa!;
        var recargada = RecargarConfTunel(nombreInterfaz);
        if (!string.IsNullOrWhiteSpace(recargada) && File.Exists(recargada))
            return recargada;
        // When nothing exists, the original argument is returned (or "" for null), so callers must
        // still check for the file.
        RegistroLogZalraRa.Aviso("Tunel", $"Sin .conf para {nombreInterfaz}");
        return rutaConf ?? "";
    }

    /// <summary>Vuelve a copiar el maestro <c>tuneles\&lt;nombre&gt;.conf</c> a la ruta del servicio.</summary>
    public static string RecargarConfTunel(string nombreInterfaz)
    {
        try
        {
            // A readable master is rewritten through PrepararRutaConfParaServicioTunnel;
            // otherwise, or on error, the best existing path from
            // ResolverRutaConfActivaParaServicio is returned.
            var maestro = RutaConfMaestra(nombreInterfaz);
            if (File.Exists(maestro))
                return PrepararRutaConfParaServicioTunnel(nombreInterfaz, File.ReadAllText(maestro));
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", $"Recargar conf {nombreInterfaz}: {ex.Message}");
        }
        return ResolverRutaConfActivaParaServicio(nombreInterfaz);
    }

    /// <summary>Hay configuración del túnel en el almacén propio de WireGuard (Data\Configurations).</summary>
    public static bool TieneArchivosConfWireGuard(string nombreInterfaz)
    {
        try
        {
            // Any error while resolving paths or checking files is reported as no configuration.
            return RutasConfWireGuard(nombreInterfaz).Any(File.Exists);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Borra la configuración de WireGuard de un túnel sin servicio (solo funciona como
    /// LocalSystem). Conserva el maestro <c>tuneles\&lt;nombre&gt;.conf</c>. No lanza.
    /// </summary>
    public static void LimpiarTunelWireGuardHuerfano(string nombreInterfaz)
    {
        // Only the files in WireGuard's own store are removed; the master and the service copy
        // stay. The cache is invalidated even after errors.
        try
        {
            foreach (var ruta in RutasConfWireGuard(nombreInterfaz).Where(File.Exists))
            {
                try
                {
                    File.Delete(ruta);
                    RegistroLogZalraRa.Info("Tunel", "Conf huérfano borrado: " + ruta);
                }
                catch (Exception ex)
                {
                    RegistroLogZalraRa.Aviso("Tunel", $"No se pudo borrar {ruta}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", $"Limpiar túnel huérfano {nombreInterfaz}: {ex.Message}");
        }
        GestorServiciosScm.InvalidarCache(NombreServicioTunel(nombreInterfaz));
    }

    /// <summary>El Address de [Interface] del conf maestro o del activo no es /32.</summary>
    public static bool InterfazRequiereMigracionMascaraAddress(string nombreInterfaz)
    {
        try
        {
            // Distinct avoids reading the same file twice when the active conf is the master
            // itself.
            foreach (var ruta in new[] { RutaConfMaestra(nombreInterfaz), ResolverRutaConfActivaParaServicio(nombreInterfaz) }.Distinct())
            {
                if (File.Exists(ruta) && GestorHubWireGuard.TextoConfRequiereMigracionMascaraAddress(File.ReadAllText(ruta)))
                    return true;
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Tunel", $"Comprobar máscara {nombreInterfaz}: {ex.Message}");
        }
        return false;
    }

    // ============================================================
    // Precondiciones de conexión
    // ============================================================

    public static IReadOnlyList<ResultadoPrecondicionConexion> ValidarPrecondicionesConexion()
    {
        // Wintun is checked only when WireGuard is found, so at most one of those two blocking
        // entries appears. The operation in progress and the foreign tunnels are checked
        // independently.
        var lista = new List<ResultadoPrecondicionConexion>();
        try
        {
            if (!WireGuardDisponible())
                lista.Add(new ResultadoPrecondicionConexion
                {
                    Bloqueante = true,
                    Mensaje = "WireGuard para Windows no está instalado",
                    Accion = "Instale WireGuard (Sistema → WireGuard)"
                });
            else if (!WintunDisponible())
                lista.Add(new ResultadoPrecondicionConexion
                {
                    Bloqueante = true,
                    Mensaje = "Wintun no disponible (ni wintun.sys ni wintun.dll junto a wireguard.exe)",
                    Accion = "Reinstale WireGuard o reinicie Windows"
                });

            if (GestorTunelElevado.HayOperacionEnCurso())
                lista.Add(new ResultadoPrecondicionConexion
                {
                    Bloqueante = true,
                    Mensaje = "Hay una operación de túnel en curso; espere unos segundos",
                    Accion = "Esperar operación de túnel"
                });

            // Foreign running tunnels are listed as non-blocking, which tells the caller they will
            // be stopped.
            var ajenos = ListarTunelesAjenosActivos();
            if (ajenos.Count > 0)
                lista.Add(new ResultadoPrecondicionConexion
                {
                    Bloqueante = false,
                    Mensaje = "Se detendrán túneles WireGuard ajenos: " + string.Join(", ", ajenos),
                    Accion = "Detener túneles ajenos"
                });
        }
        catch (Exception ex)
        {
            // An exception returns whatever entries were gathered up to that point.
            RegistroLogZalraRa.Aviso("Tunel", "Precondiciones de conexión: " + ex.Message);
        }

        foreach (var p in lista.Where(p => p.Bloqueante))
            RegistroLogZalraRa.Aviso("Tunel", "Precondición: " + p.Mensaje);
        return lista;
    }

    /// <summary>
    /// A null list, or one without blocking entries, allows the connection; null items are ignored.
    /// </summary>
    public static bool PuedeConectarTrasPrecondiciones(IEnumerable<ResultadoPrecondicionConexion> precondiciones) =>
        precondiciones?.Any(p => p != null && p.Bloqueante) != true;

    // ============================================================
    // Auxiliares
    // ============================================================

    private static bool NombreValido(string? nombre) =>
        !string.IsNullOrEmpty(nombre) && Regex.IsMatch(nombre, @"^[A-Za-z0-9_=+.\-]{1,32}$");

    /// <summary>
    /// The master lives under AlmacenConfiguracion.CarpetaTuneles(); the service copy lives under
    /// GestorTunelElevado.CarpetaTunelesElevados().
    /// </summary>
    private static string RutaConfMaestra(string nombre) =>
        Path.Combine(AlmacenConfiguracion.CarpetaTuneles(), nombre + ".conf");

    private static string RutaConfServicio(string nombre) =>
        Path.Combine(GestorTunelElevado.CarpetaTunelesElevados(), nombre + ".conf");

    /// <summary>Conf en el almacén de WireGuard (junto a wireguard.exe, Data\Configurations).</summary>
    private static string[] RutasConfWireGuard(string nombre)
    {
        // Without wireguard.exe there is no store folder, so the list is empty. Both the
        // .conf.dpapi and the plain .conf names are returned.
        var wg = ObtenerRutaWireGuard();
        if (wg.Length == 0)
            return Array.Empty<string>();
        var carpeta = Path.Combine(Path.GetDirectoryName(wg)!, "Data", "Configurations");
        return new[] { Path.Combine(carpeta, nombre + ".conf.dpapi"), Path.Combine(carpeta, nombre + ".conf") };
    }

    /// <summary>Argumento de /tunnelservice en el ImagePath del servicio del túnel, o null.</summary>
    private static string? RutaConfDeBinPath(string nombre)
    {
        // Returns whatever follows /tunnelservice, trimmed of spaces and quotes, e.g.
        // …wireguard.exe" /tunnelservice "D:\t\wg0.conf" gives D:\t\wg0.conf. It returns null when
        // there is no ImagePath or no switch.
        var bin = GestorServiciosScm.ObtenerBinPathRegistro(NombreServicioTunel(nombre));
        var indice = bin?.IndexOf("/tunnelservice", StringComparison.OrdinalIgnoreCase) ?? -1;
        return indice < 0 ? null : bin![(indice + "/tunnelservice".Length)..].Trim().Trim('"');
    }

    /// <summary>Ejecutable de un ImagePath (entre comillas o hasta ".exe").</summary>
    private static string PrimerTokenBinPath(string? bin)
    {
        // A quoted path returns the text between the first pair of quotes, or "" when the quote is
        // unclosed or the quotes are empty. Otherwise it cuts after the first ".exe", e.g.
        // C:\WG\wireguard.exe /managerservice gives C:\WG\wireguard.exe, and text without ".exe"
        // is returned whole.
        if (string.IsNullOrWhiteSpace(bin))
            return "";
        var texto = bin!.Trim();
        if (texto.StartsWith("\""))
        {
            var cierre = texto.IndexOf('"', 1);
            return cierre > 1 ? texto[1..cierre] : "";
        }
        var exe = texto.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe < 0 ? texto : texto[..(exe + 4)];
    }

    /// <summary>
    /// Case-insensitive after trimming spaces and quotes; a blank value on either side is never a
    /// match.
    /// </summary>
    private static bool MismaRuta(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a!.Trim().Trim('"'), b!.Trim().Trim('"'), StringComparison.OrdinalIgnoreCase);

    private static int EjecutarWireGuard(string rutaExe, string argumentos)
    {
        // Success maps to 0. A failure keeps its nonzero exit code, and a failure that reports
        // exit code 0 becomes -1 so callers comparing with 0 still see it fail.
        var res = AyudaProcesoSilencioso.Ejecutar(rutaExe, argumentos, TimeSpan.FromSeconds(120));
        var codigo = res.Exito ? 0 : res.CodigoSalida != 0 ? res.CodigoSalida : -1;
        if (codigo != 0)
            RegistroLogZalraRa.Aviso("Tunel", $"wireguard.exe {argumentos} → {codigo} {res.StdErr}".Trim());
        return codigo;
    }

    private static EstadoTunelInstallService EstadoTunel(string nombre)
    {
        // ConfExiste reflects the resolved path, which can be the master path even when that file
        // is missing.
        var ruta = ResolverRutaConfActivaParaServicio(nombre);
        return new EstadoTunelInstallService
        {
            NombreInterfaz = nombre,
            RutaConf = ruta,
            ConfExiste = ruta.Length > 0 && File.Exists(ruta),
            Servicio = GestorServiciosScm.Consultar(NombreServicioTunel(nombre)),
        };
    }
}
