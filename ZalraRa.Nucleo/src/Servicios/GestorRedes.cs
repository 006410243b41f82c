/*
 * Keeps the client configuration loaded from AlmacenConfiguracion in memory and drives three areas
 * from it: the coordinator session (OTP login, token storage and the ClienteCoordinador used for
 * hub-station calls), WireGuard installation checks, and the hub tunnel's connect, reconnect, stop
 * and reset paths. Most state changes end in PersistirConfig, which removes duplicate saved
 * networks, adopts a session another process wrote to disk, and then saves. Coordinator calls go
 * through EjecutarConRenovacionAsync, which retries under a semaphore after a 401 and clears the
 * session if the retry is also refused. The hub entry in Redes, found by
 * GestorHubWireGuard.RedIdHub, carries the Conectada flag that decides what gets reconnected.
 */
using ZalraRa.Nucleo.Modelos;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Orquesta coordinador, VPN hub y tuneles WireGuard en segundo plano.
/// </summary>
public class GestorRedes
{
    /// <summary>
    /// The constructor does not build a ClienteCoordinador; AsegurarCliente creates one lazily on
    /// the first coordinator call, and RecargarDesdeDisco builds one directly.
    /// </summary>
    public GestorRedes()
    {
        _almacen = new AlmacenConfiguracion();
        _tuneles = new GestorTunelWireGuard();
        _config = _almacen.Cargar();
        // Records the token as read from disk, before any local change, so that
        // AdoptarSesionDeOtroProceso can later tell a local edit apart from a renewal written by
        // another process.
        _tokenEnDisco = _config.Token ?? "";
        // Defaults are filled in memory only. They reach disk on the next PersistirConfig, or
        // right away if the normalization below also changed something.
        AplicarValoresCoordinadorPorDefecto(_config);
        if (NormalizarRedesGuardadas(_config))
            _almacen.Guardar(_config);
    }

    public ConfiguracionCliente Configuracion => _config;

    /// <summary>
    /// Discards all in-memory state, including unsaved flags, and rebuilds the client. Without a
    /// token the client is built with an empty token, so only calls that need no session can
    /// succeed.
    /// </summary>
    public void RecargarDesdeDisco()
    {
        _config = _almacen.Cargar();
        _tokenEnDisco = _config.Token ?? "";
        AplicarValoresCoordinadorPorDefecto(_config);
        if (NormalizarRedesGuardadas(_config))
            _almacen.Guardar(_config);
        var url = NormalizarUrlCoordinador(_config.UrlCoordinador);
        if (url != null && !string.IsNullOrEmpty(_config.Token))
            _cliente = new ClienteCoordinador(url, _config.Token);
        else if (url != null)
            _cliente = new ClienteCoordinador(url, "");
        else
            _cliente = null;
    }

    /// <summary>
    /// Valores por defecto del coordinador y del usuario cuando la configuracion no los define.
    /// </summary>
    private static void AplicarValoresCoordinadorPorDefecto(ConfiguracionCliente config)
    {
        // Whitespace-only values count as missing, so a blank URL or user read from disk is
        // replaced by the default.
        if (string.IsNullOrWhiteSpace(config.UrlCoordinador))
            config.UrlCoordinador = MarcaApp.UrlCoordinadorPorDefecto;

        if (string.IsNullOrWhiteSpace(config.UsuarioCoordinador))
            config.UsuarioCoordinador = "admin@coordinador.example";
    }

    /// <summary>Asegura que la URL incluya esquema http:// o https://.</summary>
    public static string? NormalizarUrlCoordinador(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        var trimmed = url.Trim();
        // Input without "://" is given http as its scheme, never https. An https address therefore
        // needs its scheme typed explicitly.
        if (!trimmed.Contains("://", StringComparison.Ordinal))
            trimmed = "http://" + trimmed;

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed))
            return null;

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            return null;

        // The trailing slash is removed so that the stored URL compares equal across saves and
        // ConfigurarCoordinador does not see a false change.
        return parsed.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Keeps one entry per RedId, comparing ids without regard to case, and returns true only when
    /// entries were dropped. This return value decides whether callers need to save.
    /// </summary>
    public static bool NormalizarRedesGuardadas(ConfiguracionCliente config)
    {
        // With zero or one network there can be no duplicates, so the list object is left
        // untouched.
        if (config.Redes.Count <= 1)
            return false;

        var antes = config.Redes.Count;
        var unicas = new List<ConexionRedGuardada>();
        foreach (var grupo in config.Redes.GroupBy(r => r.RedId, StringComparer.OrdinalIgnoreCase))
        {
            // True sorts before false in a descending order, so a connected duplicate wins. Among
            // equal flags the sort is stable and the earliest entry is kept. For example,
            // [hub(false), HUB(true), x(false)] becomes [HUB(true), x], and the method returns
            // true because the count went from 3 to 2.
            var elegida = grupo.OrderByDescending(r => r.Conectada).First();
            unicas.Add(elegida);
        }

        config.Redes = unicas;
        return config.Redes.Count != antes;
    }

    /// <summary>
    /// The shared save path. Adoption must run before the save so that a newer token on disk is not
    /// overwritten by the stale one in memory. _tokenEnDisco is updated afterwards because the file
    /// now holds _config.Token.
    /// </summary>
    private void PersistirConfig()
    {
        NormalizarRedesGuardadas(_config);
        AdoptarSesionDeOtroProceso();
        _almacen.Guardar(_config);
        _tokenEnDisco = _config.Token ?? "";
    }

    /// <summary>
    /// Adopta la sesion escrita por otro proceso sin sobreescribirla, para que
    /// un proceso no borre la sesion (usuario y token) guardada por otro. Solo se
    /// adopta cuando aqui no habia un cambio pendiente.
    /// </summary>
    private void AdoptarSesionDeOtroProceso()
    {
        // If the in-memory token differs from what was last read or written, a local change such
        // as a login or logout is pending, and the local value wins when saved.
        if (!string.Equals(_config.Token ?? "", _tokenEnDisco, StringComparison.Ordinal))
            return;

        var enDisco = _almacen.Cargar();
        var tokenEnDisco = enDisco.Token ?? "";
        // Another process counts as having renewed the session only when the disk token differs
        // from the last one seen. For example, with _tokenEnDisco "A" and memory "A", a disk value
        // of "B" is adopted; with memory "C", nothing is read and "C" is saved.
        if (string.Equals(tokenEnDisco, _tokenEnDisco, StringComparison.Ordinal))
            return;

        _config.Token = tokenEnDisco;
        // The user is taken from disk only when it is non-blank, so an empty value written
        // elsewhere does not erase the local user.
        if (!string.IsNullOrWhiteSpace(enDisco.UsuarioCoordinador))
            _config.UsuarioCoordinador = enDisco.UsuarioCoordinador;

        var url = NormalizarUrlCoordinador(_config.UrlCoordinador);
        // The client is rebuilt so that later calls use the adopted token. _tokenEnDisco is left
        // as it is here; PersistirConfig or the next save updates it.
        _cliente = url == null ? null : new ClienteCoordinador(url, tokenEnDisco);
        RegistroLogZalraRa.Info("Coordinador", "Sesión actualizada por otro proceso; se conserva al guardar");
        SesionCoordinadorCambiadaExternamente?.Invoke();
    }

    /// <summary>
    /// El token fue renovado en disco por otro proceso. La interfaz debe
    /// refrescar el estado de sesion.
    /// </summary>
    public event Action? SesionCoordinadorCambiadaExternamente;

    /// <summary>Guarda en disco el estado actual (p. ej. flags de conexión en memoria).</summary>
    public void GuardarEstadoEnDisco() => PersistirConfig();

    /// <summary>Guarda URL y token renovado sin vaciar la sesión (token vacío borraría el token actual).</summary>
    public void ConfigurarCoordinador(string url, string? token = null)
    {
        // The old values are kept so that the method saves only when the URL or the token really
        // changed, which avoids rewriting the file on every call.
        var urlAnterior = _config.UrlCoordinador;
        var tokenAnterior = _config.Token;
        var normalizada = NormalizarUrlCoordinador(url);
        // When normalization fails, the trimmed raw text is stored so the user's input is not
        // lost, but no client is created for it.
        _config.UrlCoordinador = normalizada ?? url.Trim();
        // A null token leaves the current session in place. An empty string, by contrast, replaces
        // the current token.
        if (token != null)
            _config.Token = token;

        if (normalizada == null)
        {
            _cliente = null;
        }
        else
        {
            _config.UrlCoordinador = normalizada;
            // The client always uses _config.Token, which is either the token just passed in or
            // the one kept from before.
            _cliente = new ClienteCoordinador(normalizada, _config.Token);
        }

        var cambioUrl = !string.Equals(urlAnterior, _config.UrlCoordinador, StringComparison.Ordinal);
        // A token change counts only when a token was passed, so a call with just a URL never
        // triggers a save because of the session.
        var cambioToken = token != null && !string.Equals(tokenAnterior, _config.Token, StringComparison.Ordinal);
        if (cambioUrl || cambioToken)
            PersistirConfig();
    }

    /// <summary>
    /// Clears the token. With borrarCredenciales set, it also clears the stored user and the
    /// credential store. A client with an empty token is kept when the URL is valid, so OTP
    /// requests and other calls that need no session still work.
    /// </summary>
    public void LimpiarSesion(bool borrarCredenciales = false)
    {
        _config.Token = "";
        if (borrarCredenciales)
        {
            _config.UsuarioCoordinador = "";
            AlmacenCredencialesCoordinador.Borrar();
        }

        var url = NormalizarUrlCoordinador(_config.UrlCoordinador);
        _cliente = url != null ? new ClienteCoordinador(url, "") : null;
        // Because the token in memory now differs from _tokenEnDisco, adoption is skipped and the
        // empty token is written to disk, ending the session for other processes as well, unless
        // the token was already empty.
        PersistirConfig();
    }

    public async Task SolicitarOtpAsync(string email)
    {
        var url = NormalizarUrlCoordinador(_config.UrlCoordinador);
        if (url == null)
            throw new InvalidOperationException("URL del coordinador inválida o vacía.");

        // Uses a throwaway client without a token instead of _cliente, so requesting a code does
        // not depend on or change the current session.
        var cliente = new ClienteCoordinador(url, "");
        await cliente.SolicitarOtpAsync(email);
    }

    public async Task<bool> IniciarSesionConOtpAsync(string email, string codigo)
    {
        // The operation scope is disposed when the method returns, including the early returns on
        // failure.
        using var oper = RegistroLogZalraRa.IniciarOperacion("Coordinador", "LoginOTP", "email=" + email.Trim());
            var url = NormalizarUrlCoordinador(_config.UrlCoordinador);
        if (url == null)
        {
            RegistroLogZalraRa.Error("Coordinador", "URL del coordinador inválida o vacía");
            return false;
        }

        RegistroLogZalraRa.Info("Coordinador", $"OTP login en {url} email={email.Trim()}");
        var cliente = new ClienteCoordinador(url, "");
        // An empty or null token means the code was rejected. In that case nothing is stored, and
        // the caller only sees false.
        var token = await cliente.VerificarOtpAsync(email, codigo);
        if (string.IsNullOrEmpty(token))
        {
            RegistroLogZalraRa.Aviso("Coordinador", "OTP rechazado");
            return false;
        }

        // The user and credentials are stored before ConfigurarCoordinador, so its save writes the
        // new user together with the token. Since the new token differs from _tokenEnDisco,
        // adoption is skipped and this login wins on disk.
        _config.UsuarioCoordinador = email.Trim();
        AlmacenCredencialesCoordinador.Guardar(email.Trim());
        ConfigurarCoordinador(url, token);
        RegistroLogZalraRa.Info("Coordinador", "Login OTP OK, token guardado");
        return true;
    }

    public Task<bool> IniciarSesionAsync(string email, string codigoOtp)
        => IniciarSesionConOtpAsync(email, codigoOtp);

    /// <summary>
    /// Always returns false, so in the retry paths below a second 401 always ends with
    /// LimpiarSesion and an ExcepcionHttpCoordinador.
    /// </summary>
    public Task<bool> IntentarRenovarSesionAsync()
    {
        RegistroLogZalraRa.Aviso("Coordinador", "Sesión expirada: se requiere nuevo OTP");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Each coordinator call below goes through EjecutarConRenovacionAsync, so each can trigger the
    /// 401 retry-and-clear sequence and can throw InvalidOperationException when the URL is not
    /// configured.
    /// </summary>
    public Task<List<EstacionHub>> ListarEstacionesHubAsync()
        => EjecutarConRenovacionAsync(c => c.ListarEstacionesHubAsync());

    public Task<RespuestaAltaEstacionHub> CrearEstacionHubAsync(string nombre, string ipVpn = "", string alias = "")
        => EjecutarConRenovacionAsync(c => c.CrearEstacionHubAsync(nombre, ipVpn, alias));

    public Task EliminarEstacionHubAsync(string id)
        => EjecutarConRenovacionAsync(c => c.EliminarEstacionHubAsync(id));

    public Task<RespuestaRegistrarVpsHub> RegistrarEstacionEnVpsAsync(string id)
        => EjecutarConRenovacionAsync(c => c.RegistrarEstacionEnVpsAsync(id));

    public Task<EstacionHub> ActualizarAliasEstacionHubAsync(string id, string alias)
        => EjecutarConRenovacionAsync(c => c.ActualizarAliasEstacionHubAsync(id, alias));

    public Task<List<ServicioEstacionHub>> ListarServiciosEstacionAsync(string id, bool incluirCredenciales)
        => EjecutarConRenovacionAsync(c => c.ListarServiciosEstacionAsync(id, incluirCredenciales));

    public Task<List<ServicioEstacionHub>> GuardarServiciosEstacionAsync(string id, List<ServicioEstacionInput> servicios)
        => EjecutarConRenovacionAsync(c => c.GuardarServiciosEstacionAsync(id, servicios));

    /// <summary>Guarda host, usuario y clave SSH del VPS.</summary>
    public void GuardarSshVps(string host, string usuario, string clave)
    {
        // Host and user are saved in the configuration, while the password goes only to
        // AlmacenCredencialesSshVps and never into _config.
        _config.SshVpsHost = host.Trim();
        _config.SshVpsUsuario = usuario.Trim();
        AlmacenCredencialesSshVps.Guardar(clave);
        PersistirConfig();
    }

    /// <summary>Asegura que WireGuard este instalado y que WireGuardManager este en ejecucion.</summary>
    public static async Task AsegurarWireGuardOperativoAsync(bool permitirUac, CancellationToken ct = default)
    {
        // UAC for installation is allowed only when the caller permits it and WireGuard was not
        // installed by the setup program.
        var uacInstalacion = permitirUac && !GestorInstalacionWireGuard.InstalacionWireGuardDesdeSetup();
        var estado = await GestorInstalacionWireGuard.AsegurarInstaladoAsync(uacInstalacion, ct);
        RegistroLogZalraRa.Info("WireGuard", $"AsegurarInstalado → {estado}, uac={uacInstalacion}");
        // Returns normally only when WireGuard is already installed or was just installed and
        // WireGuardManager is running. Every other outcome throws InvalidOperationException with a
        // message for the user.
        if (estado is ResultadoInstalacionWireGuard.YaInstalado or ResultadoInstalacionWireGuard.Instalado)
        {
            var estadoWg = GestorTunelWireGuard.ConsultarWireGuardManager();
            if (!estadoWg.Corriendo)
            {
                throw new InvalidOperationException(
                    "WireGuard está instalado pero WireGuardManager no está en ejecución. " +
                    "Pestaña Sistema → Comprobar estado.");
            }
            return;
        }

        if (estado == ResultadoInstalacionWireGuard.ReinicioRequerido)
        {
            RegistroLogZalraRa.Aviso("WireGuard", "Instalado pero requiere reinicio de Windows");
            throw new InvalidOperationException(
                "WireGuard se instaló; reinicia Windows para activar la red virtual.");
        }

        // For a failed setup-based install, the message points back to the setup program instead
        // of a manual install, and no error is logged.
        if (GestorInstalacionWireGuard.InstalacionWireGuardDesdeSetup())
        {
            throw new InvalidOperationException(
                "WireGuard no está disponible. Vuelve a ejecutar ZalraRa-Setup.exe como administrador " +
                "o descarga WireGuard desde https://actualizaciones.example/ZalraRa/.");
        }

        RegistroLogZalraRa.Error("WireGuard", $"WireGuard no disponible: {estado}");
        throw new InvalidOperationException(
            "Instala WireGuard for Windows (descarga desde https://actualizaciones.example/ZalraRa/).");
    }

    /// <summary>Guarda el alias del equipo en la configuracion local.</summary>
    public void GuardarAliasEquipo(string aliasEquipo)
    {
        _config.AliasEquipo = aliasEquipo.Trim();
        PersistirConfig();
    }

    public async Task DesconectarRedAsync(string redId)
    {
        // The check ignores case, but the lookup below compares with the constant, so any casing
        // of the hub id finds the same entry. Any other network id is ignored without error.
        if (!string.Equals(redId, GestorHubWireGuard.RedIdHub, StringComparison.OrdinalIgnoreCase))
            return;

        using var oper = RegistroLogZalraRa.IniciarOperacion("Conexion", "DesconectarRed", "redId=" + redId);
        var conexion = _config.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub);
        if (conexion == null)
            return;

        RegistroLogZalraRa.Info("Conexion", "Desconectar hub tunel=" + conexion.NombreInterfaz);
        await _tuneles.DesconectarAsync(conexion.NombreInterfaz);
        // Cleared only after the tunnel has disconnected without throwing. If DesconectarAsync
        // fails, the flag stays true and the hub remains eligible for reconnection.
        conexion.Conectada = false;
        PersistirConfig();
    }

    /// <summary>Guarda las preferencias de arranque y reconexión.</summary>
    public void GuardarPreferenciasInicio(bool iniciarConWindows, bool iniciarMinimizado, bool servicioPersistente, bool reconexionAutomatica)
    {
        // These preference setters each write their flags and save right away, so every change
        // goes through session adoption and deduplication.
        _config.IniciarConWindows = iniciarConWindows;
        _config.IniciarMinimizado = iniciarMinimizado;
        _config.ServicioPersistente = servicioPersistente;
        _config.ReconexionAutomatica = reconexionAutomatica;
        PersistirConfig();
    }

    public void GuardarActualizacionWireGuardAutomatica(bool activa)
    {
        _config.ActualizarWireGuardAutomatico = activa;
        PersistirConfig();
    }

    /// <summary>
    /// Guarda el flag IniciarConWindows y si el usuario desactivó el inicio automático.
    /// </summary>
    public void GuardarInicioWindows(bool activo, bool desactivadoPorUsuario)
    {
        _config.IniciarConWindows = activo;
        _config.InicioWindowsDesactivadoPorUsuario = desactivadoPorUsuario;
        PersistirConfig();
    }

    /// <summary>
    /// Alinea legacy sin decisión explícita del usuario: tratar inicio automático como activo por defecto.
    /// </summary>
    public void AsegurarInicioWindowsPorDefecto()
    {
        // An explicit opt-out by the user always takes precedence. The default is applied, and
        // saved, only when the user has not opted out and the flag is off.
        if (_config.InicioWindowsDesactivadoPorUsuario)
            return;
        if (_config.IniciarConWindows)
            return;

        _config.IniciarConWindows = true;
        PersistirConfig();
    }

    /// <summary>
    /// Persiste el modo de permisos de ProgramData.
    /// </summary>
    public void GuardarModoPermisos(ModoPermisosProgramData modo)
    {
        _config.ModoPermisos = modo;
        PersistirConfig();
    }

    public void MarcarSeguridadInstalacionCompleta()
    {
        _config.SeguridadInstalacionCompleta = true;
        // Also forces ServicioPersistente on. SeguridadInstalacionCompleta later stops
        // ConectarHubAsync from requesting UAC for WireGuard installation.
        _config.ServicioPersistente = true;
        PersistirConfig();
    }

    /// <summary>Reconecta el hub si la conexión guardada estaba activa.</summary>
    public async Task ReconectarUnaAsync(ConexionRedGuardada red, bool omitirSegundoArrancar = false)
    {
        // Only the hub entry is reconnected, and only when it was marked Conectada and the hub
        // configuration is complete. Other entries return without any action.
        if (!EsElegibleReconexion(red))
            return;

        if (red.RedId != GestorHubWireGuard.RedIdHub || !_config.Hub.EstaCompleto())
            return;

        try
        {
            // Runs without UAC, so a missing or non-running WireGuard throws here and ends up in
            // the catch below instead of prompting.
            await AsegurarWireGuardOperativoAsync(false);
            GestorServicioWindows.ArrancarSiInstalado();
            red.NombreInterfaz = GestorHubWireGuard.NombreInterfaz;

            // Fast path: if the tunnel service already exists but is stopped, the conf is reloaded
            // and the elevated helper is asked to start it, with a 35-second wait. Only success
            // returns early; failure falls through to a full connect.
            if (!omitirSegundoArrancar
                && GestorTunelWireGuard.ServicioTunelInstalado(red.NombreInterfaz)
                && !GestorTunelWireGuard.TunelEnEjecucion(red.NombreInterfaz))
            {
                var confArranque = GestorTunelWireGuard.RecargarConfTunel(red.NombreInterfaz);
                // A missing conf file skips the elevated request entirely and goes straight to the
                // full connect.
                var okArranque = System.IO.File.Exists(confArranque);
                if (okArranque)
                {
                    okArranque = await GestorTunelElevado.SolicitarYEsperarAsync(
                        red.NombreInterfaz, confArranque, AccionTunelElevado.Arrancar,
                        timeout: TimeSpan.FromSeconds(35));
                }

                if (okArranque)
                {
                    red.Conectada = true;
                    PersistirConfig();
                    RepararPerfilHubSiTunelActivo(false);
                    return;
                }
            }

            var hubConfig = GestorHubWireGuard.ConstruirConfigWireGuard(_config.Hub);
            await _tuneles.ConectarAsync(red, hubConfig, permitirElevacionUac: false);
            // The flag reflects whether the tunnel is actually running, so an unsuccessful connect
            // clears eligibility for later reconnect passes.
            red.Conectada = GestorTunelWireGuard.TunelEnEjecucion(red.NombreInterfaz);
            PersistirConfig();
            RepararPerfilHubSiTunelActivo(false);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("Reconexion", ex, "Hub " + (red.NombreInterfaz ?? GestorHubWireGuard.NombreInterfaz));
        }
    }

    /// <summary>
    /// Si la interfaz hub usa una máscara Address obsoleta, reescribe la conf del hub en disco
    /// y, si el túnel estaba activo, lo detiene y lo vuelve a conectar.
    /// </summary>
    public async Task MigrarMascaraAddressHubSiObsoletaAsync(bool permitirElevacionUac = true)
    {
        // Does nothing unless the hub configuration is complete and the interface's Address mask
        // is flagged for migration.
        if (!_config.Hub.EstaCompleto())
            return;

        const string nombre = GestorHubWireGuard.NombreInterfaz;
        if (!GestorTunelWireGuard.InterfazRequiereMigracionMascaraAddress(nombre))
            return;

        var estabaActivo = GestorTunelWireGuard.TunelEnEjecucion(nombre);
        RegistroLogZalraRa.Marca("Hub", "Migrando Address hub a /32 (config legada /24 u otra máscara)");
        // The conf is rewritten before anything else, so an inactive tunnel picks up the new mask
        // on its next start without further steps.
        GestorHubWireGuard.GuardarConfEnDisco(_config.Hub);

        if (!estabaActivo)
        {
            RegistroLogZalraRa.Marca("Hub", "Conf hub actualizada en disco (túnel inactivo)");
            return;
        }

        try
        {
            await _tuneles.DesconectarAsync(nombre);
            RegistroLogZalraRa.Marca("Hub", "Túnel hub detenido para aplicar nueva máscara");
        }
        catch (Exception ex)
        {
            // If the tunnel cannot be stopped, the method returns with the new conf on disk and
            // the tunnel still running the old mask until it restarts.
            RegistroLogZalraRa.Aviso("Hub", "No se pudo desconectar hub tras migración: " + ex.Message);
            return;
        }

        // Without UAC permission the tunnel stays stopped here, but Conectada is not changed.
        // ReconectarElegiblesAsync relies on this to bring the hub back right after the migration.
        if (!permitirElevacionUac)
            return;

        try
        {
            var hubConfig = GestorHubWireGuard.ConstruirConfigWireGuard(_config.Hub);
            var entrada = AsegurarEntradaHub();
            entrada.IpVirtual = _config.Hub.IpCliente.Trim();
            entrada.ClavePrivada = _config.Hub.ClavePrivada;
            entrada.NombreInterfaz = nombre;
            // The reconnect itself always runs without UAC, even when the caller allowed
            // elevation.
            await _tuneles.ConectarAsync(entrada, hubConfig, permitirElevacionUac: false);
            entrada.Conectada = GestorTunelWireGuard.TunelEnEjecucion(nombre);
            PersistirConfig();
            if (entrada.Conectada)
            {
                RepararPerfilHubSiTunelActivo(false);
                RegistroLogZalraRa.Marca("Hub", "Hub reconectado tras migración de máscara");
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Hub", "Reconexión tras migración de máscara: " + ex.Message);
        }
    }

    /// <summary>
    /// The migration must run first, because it may stop the hub tunnel. The eligibility check
    /// below then still finds Conectada true and reconnects it.
    /// </summary>
    public async Task ReconectarElegiblesAsync()
    {
        if (!_config.Hub.EstaCompleto())
            return;

        await MigrarMascaraAddressHubSiObsoletaAsync(permitirElevacionUac: false);

        var hub = _config.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub && EsElegibleReconexion(r));
        if (hub == null)
            return;

        // This check is outside the try, so a missing or stopped WireGuard propagates to the
        // caller. Errors inside ReconectarUnaAsync are already swallowed there.
        await AsegurarWireGuardOperativoAsync(false);
        try
        {
            await ReconectarUnaAsync(hub, omitirSegundoArrancar: false);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("Reconexion", ex, "ReconectarElegiblesAsync hub");
        }

        // Saves once more at the end, even when nothing changed or the reconnect failed.
        PersistirConfig();
    }

    /// <summary>
    /// Tras detener los procesos de WireGuard: asegura el servicio, lo despierta,
    /// detiene los túneles elegibles y vuelve a reconectarlos.
    /// </summary>
    public async Task ReinicializarTrasMatarProcesosWireGuardAsync(bool permitirUac)
    {
        // Nothing happens when WireGuard is not available. Only entries marked Conectada with an
        // interface name and an installed tunnel service are stopped.
        if (!GestorTunelWireGuard.WireGuardDisponible())
            return;

        GestorTunelWireGuard.AsegurarServicioWireGuard();
        GestorInstalacionWireGuard.AsegurarWireGuardDespierto(permitirUac);

        foreach (var red in _config.Redes.Where(r => EsElegibleReconexion(r) && !string.IsNullOrWhiteSpace(r.NombreInterfaz)))
        {
            var nombre = red.NombreInterfaz;
            if (!GestorTunelWireGuard.ServicioTunelInstalado(nombre))
                continue;
            GestorTunelWireGuard.EjecutarScConLog("stop WireGuardTunnel$" + nombre!);
            // The half-second pause between stop commands spaces out the service operations before
            // the reconnect pass.
            await Task.Delay(500);
        }

        try
        {
            // Reconnection goes through the normal eligible-hub path, so only the hub entry is
            // started again even if other entries were stopped above.
            await ReconectarElegiblesAsync();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Excepcion("WireGuard", ex, "ReinicializarTrasMatarProcesosWireGuard");
        }
    }

    public Task ReconectarTodasAsync() => ReconectarElegiblesAsync();

    /// <summary>
    /// Eligibility rests only on the saved Conectada flag. Whether the tunnel is actually running
    /// is checked by each reconnect path.
    /// </summary>
    private static bool EsElegibleReconexion(ConexionRedGuardada red) => red.Conectada;

    public void GuardarConfigHub(ConfigHubWireGuard hub)
    {
        // The in-memory hub, its conf file on disk and the saved configuration are all updated
        // together, so the three do not drift apart.
        _config.Hub = hub;
        GestorHubWireGuard.GuardarConfEnDisco(hub);
        PersistirConfig();
    }

    /// <summary>Prepara conexión hub en estado «conectada» sin instalar MSI ni tocar el túnel.</summary>
    public void PrepararHubParaReconexion()
    {
        // Only sets flags and saves, without touching WireGuard, so the next
        // ReconectarElegiblesAsync call will try to start the hub.
        var entrada = AsegurarEntradaHub();
        entrada.Conectada = true;
        entrada.NombreInterfaz = GestorHubWireGuard.NombreInterfaz;
        entrada.IpVirtual = _config.Hub.IpCliente.Trim();
        PersistirConfig();
    }

    /// <summary>Conecta únicamente la interfaz del hub VPN (sin overlays WireGuard).</summary>
    public async Task<ConexionRedGuardada> ConectarHubAsync(bool permitirElevacionUac = true)
    {
        using var oper = RegistroLogZalraRa.IniciarOperacion("Conexion", "ConectarHub", "modo=hub");
            // Steps run in order: validate the hub config, migrate an old mask, ensure WireGuard
            // is installed and running, wake it, then build or refresh the hub entry. UAC for
            // installation is refused once the secure installation has been marked complete.
            if (!_config.Hub.EstaCompleto())
            throw new InvalidOperationException("Configure el hub VPN (IP, clave privada, clave pública del VPS y endpoint).");

        await MigrarMascaraAddressHubSiObsoletaAsync(permitirElevacionUac);
        await AsegurarWireGuardOperativoAsync(permitirElevacionUac && !_config.SeguridadInstalacionCompleta);
        GestorInstalacionWireGuard.AsegurarWireGuardDespierto(permitirElevacionUac, permitirElevacionUac);

        var entrada = AsegurarEntradaHub();
        entrada.IpVirtual = _config.Hub.IpCliente.Trim();
        entrada.ClavePrivada = _config.Hub.ClavePrivada;
        entrada.NombreInterfaz = GestorHubWireGuard.NombreInterfaz;

        // If the hub tunnel is already healthy, no reconnect is done: the entry is marked
        // connected, the network adjustments are applied, and the method returns.
        if (GestorTunelWireGuard.TunelSaludable(entrada.NombreInterfaz, entrada.IpVirtual))
        {
            entrada.Conectada = true;
            PersistirConfig();
            AplicarAjustesRedHubTrasConexion(permitirElevacionUac);
            RegistroLogZalraRa.Info("Conexion", "Hub ya activo tunel=" + entrada.NombreInterfaz);
            return entrada;
        }

        // Other WireGuard tunnels are disconnected before the hub connects, so only the hub should
        // end up active.
        await _tuneles.DesconectarTunelesAjenosAsync();
        var hubConfig = GestorHubWireGuard.ConstruirConfigWireGuard(_config.Hub);
        await _tuneles.ConectarAsync(entrada, hubConfig, permitirElevacionUac);
        if (!GestorTunelWireGuard.TunelEnEjecucion(GestorHubWireGuard.NombreInterfaz))
        {
            // If the hub tunnel is not running but any other WireGuard tunnel is, the connection
            // is still treated as successful and the entry is marked connected.
            if (GestorTunelWireGuard.HayAlgunTunelWireGuardActivo())
            {
                entrada.Conectada = true;
                PersistirConfig();
                AplicarAjustesRedHubTrasConexion(permitirElevacionUac);
                RegistroLogZalraRa.Info("Conexion", "VPN activa vía WireGuard (otro túnel RUNNING)");
                return entrada;
            }

            // The false flag is saved before throwing, so a failed connect is not retried by later
            // reconnect passes.
            entrada.Conectada = false;
            PersistirConfig();
            throw new InvalidOperationException(
                "El túnel «RH_Hub» no quedó activo. Diagnóstico → Reparar o active el perfil en WireGuard.");
        }

        entrada.Conectada = true;
        PersistirConfig();
        AplicarAjustesRedHubTrasConexion(permitirElevacionUac);
        RegistroLogZalraRa.Info("Conexion", "OK hub ip=" + entrada.IpVirtual + " tunel=" + entrada.NombreInterfaz);
        return entrada;
    }

    /// <summary>
    /// The adjustments are applied on a best-effort basis. Failures in the profile or the ICMP rule
    /// are only logged and never undo or fail the connection.
    /// </summary>
    private static void AplicarAjustesRedHubTrasConexion(bool permitirElevacionUac)
    {
        RepararPerfilHubSiTunelActivo(permitirElevacionUac);
        try
        {
            GestorFirewallVpn.AsegurarReglaIcmpHubEntrante(permitirElevacionUac);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Firewall", "Regla ICMP hub: " + ex.Message);
        }
    }

    /// <summary>
    /// Internal and static so that code outside this class can also reapply the private network
    /// profile. Errors become warnings in the log.
    /// </summary>
    internal static void RepararPerfilHubSiTunelActivo(bool permitirElevacionUac)
    {
        try
        {
            GestorFirewallVpn.AsegurarPerfilHubPrivado(permitirElevacionUac);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("PerfilRed", "Perfil Private RH_Hub: " + ex.Message);
        }
    }

    public async Task DesconectarHubAsync() => await DesconectarRedAsync(GestorHubWireGuard.RedIdHub);

    /// <summary>Detiene el servicio de Windows del hub (conexión sin eliminar .conf).</summary>
    public async Task PararHubAsync()
    {
        using var oper = RegistroLogZalraRa.IniciarOperacion("Conexion", "PararHub", "solo stop");
        var conexion = _config.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub);
        // Falls back to the default hub interface name when no entry exists or its name is blank,
        // so the stop is attempted even without saved state.
        var nombre = string.IsNullOrWhiteSpace(conexion?.NombreInterfaz) ? GestorHubWireGuard.NombreInterfaz : conexion!.NombreInterfaz;
        RegistroLogZalraRa.Info("Conexion", "Parar hub tunel=" + nombre);
        await _tuneles.PararTunelAsync(nombre);
        if (conexion != null)
            conexion.Conectada = false;
        // Saves even when there is no hub entry. Unlike VaciarHubParaNuevaConfigAsync, it keeps
        // the .conf, the hub settings and the entry.
        PersistirConfig();
    }

    /// <summary>Deja el hub listo para agregar una nueva IP/clave (para servicio y quita RH_Hub).</summary>
    public async Task VaciarHubParaNuevaConfigAsync(bool permitirUac = true)
    {
        using var oper = RegistroLogZalraRa.IniciarOperacion("Conexion", "VaciarHub", "reset config");
            const string nombre = GestorHubWireGuard.NombreInterfaz;
        // The entry is marked disconnected and saved before the tunnel is touched, so if a later
        // step throws, the hub is no longer eligible for automatic reconnection.
        var conexion = _config.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub);
        if (conexion != null)
            conexion.Conectada = false;
        PersistirConfig();

        RegistroLogZalraRa.Info("Conexion", "Vaciar hub tunel=" + nombre);
        await _tuneles.PararTunelAsync(nombre);
        // The tunnel is stopped before its registrations are removed, and the configuration is
        // only cleared once both calls have returned without throwing.
        await _tuneles.EliminarRegistrosTunelHubCompletoAsync(nombre, permitirUac);
        LimpiarConfigHub();
        // Resets the reconnection failure count so that the new hub configuration starts from
        // zero.
        GestorAutoreparacionTunel.ReiniciarFallosReconexion();
        RegistroLogZalraRa.Info("Conexion", "Hub vaciado; listo para nueva configuración");
    }

    private void LimpiarConfigHub()
    {
        // Replaces the hub settings with a new default instance and removes the saved hub entry,
        // so later hub operations need a fresh GuardarConfigHub.
        _config.Hub = new ConfigHubWireGuard();
        var conexion = _config.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub);
        if (conexion != null)
            _config.Redes.Remove(conexion);
        PersistirConfig();
    }

    /// <summary>
    /// Returns the single hub entry, creating it if needed. A new entry is added to Redes but not
    /// saved here; every caller saves afterwards.
    /// </summary>
    private ConexionRedGuardada AsegurarEntradaHub()
    {
        var existente = _config.Redes.FirstOrDefault(r => r.RedId == GestorHubWireGuard.RedIdHub);
        if (existente != null)
        {
            // An existing entry always gets the current interface name, even if the stored one was
            // different or blank.
            existente.NombreInterfaz = GestorHubWireGuard.NombreInterfaz;
            return existente;
        }

        var nueva = new ConexionRedGuardada
        {
            RedId = GestorHubWireGuard.RedIdHub,
            NombreRed = "Hub VPS",
            NombreInterfaz = GestorHubWireGuard.NombreInterfaz,
            IpVirtual = _config.Hub.IpCliente,
            ClavePrivada = _config.Hub.ClavePrivada
        };
        _config.Redes.Add(nueva);
        return nueva;
    }

    /// <summary>
    /// The client is created lazily from the current URL and token. It is set to null when URL or
    /// session change and rebuilt on the next call here.
    /// </summary>
    private void AsegurarCliente()
    {
        if (_cliente != null)
            return;

        var url = NormalizarUrlCoordinador(_config.UrlCoordinador);
        if (url == null)
            throw new InvalidOperationException("Configure la URL del coordinador (VPS).");

        _cliente = new ClienteCoordinador(url, _config.Token);
    }

    /// <summary>
    /// Only an HttpRequestException with status 401 leads to a retry. Every other exception,
    /// including other HTTP statuses, reaches the caller unchanged.
    /// </summary>
    private async Task<T> EjecutarConRenovacionAsync<T>(Func<ClienteCoordinador, Task<T>> operacion)
    {
        AsegurarCliente();
        try
        {
            return await operacion(_cliente!);
        }
        catch (HttpRequestException ex) when (EsNoAutorizado(ex))
        {
            return await ReintentarTrasRenovarAsync(operacion);
        }
    }

    /// <summary>
    /// Same flow as the generic version, for operations that return no value.
    /// </summary>
    private async Task EjecutarConRenovacionAsync(Func<ClienteCoordinador, Task> operacion)
    {
        AsegurarCliente();
        try
        {
            await operacion(_cliente!);
        }
        catch (HttpRequestException ex) when (EsNoAutorizado(ex))
        {
            await ReintentarTrasRenovarAsync(operacion);
        }
    }

    private async Task<T> ReintentarTrasRenovarAsync<T>(Func<ClienteCoordinador, Task<T>> operacion)
    {
        // The semaphore lets only one caller at a time run the retry-and-renew sequence, so
        // concurrent 401s do not rebuild the client or clear the session at the same time.
        await _mutexRenovacionToken.WaitAsync();
        try
        {
            // The first retry rebuilds the client from _config.Token. That token may have been
            // set by a login since the failed call, or is adopted here from another process that
            // saved a newer one.
            AdoptarSesionDeOtroProceso();
            _cliente = null;
            AsegurarCliente();
            try
            {
                return await operacion(_cliente!);
            }
            catch (HttpRequestException ex) when (EsNoAutorizado(ex))
            {
                // Continuar hacia el fallback de renovación (igual que en el ReintentarTrasRenovarAsync void)
            }

            // A second 401 reaches this point. Since renewal always returns false, the session is
            // cleared and the caller gets ExcepcionHttpCoordinador with status 401.
            if (!await IntentarRenovarSesionAsync())
            {
                LimpiarSesion();
                throw new ExcepcionHttpCoordinador("Sesión del coordinador expirada. Vuelve a iniciar sesión.", null, HttpStatusCode.Unauthorized);
            }

            _cliente = null;
            AsegurarCliente();
            return await operacion(_cliente!);
        }
        finally
        {
            // Released in finally, so that the exception thrown after LimpiarSesion does not leave
            // later retries waiting forever.
            _mutexRenovacionToken.Release();
        }
    }

    private async Task ReintentarTrasRenovarAsync(Func<ClienteCoordinador, Task> operacion)
    {
        await _mutexRenovacionToken.WaitAsync();
        try
        {
            // Same retry flow as the generic version: adopt a session from disk, rebuild the
            // client, retry once, and on a second 401 clear the session and throw.
            AdoptarSesionDeOtroProceso();
            _cliente = null;
            AsegurarCliente();
            try
            {
                await operacion(_cliente!);
                return;
            }
            catch (HttpRequestException ex) when (EsNoAutorizado(ex))
            {
                // Continuar hacia el fallback de renovación (igual que en el ReintentarTrasRenovarAsync<T> genérico)
            }

            if (!await IntentarRenovarSesionAsync())
            {
                LimpiarSesion();
                throw new ExcepcionHttpCoordinador("Sesión del coordinador expirada. Vuelve a iniciar sesión.", null, HttpStatusCode.Unauthorized);
            }

            _cliente = null;
            AsegurarCliente();
            await operacion(_cliente!);
        }
        finally
        {
            _mutexRenovacionToken.Release();
        }
    }

    /// <summary>
    /// The check relies only on the StatusCode of the exception. A request that fails without a
    /// status never counts as unauthorized.
    /// </summary>
    private static bool EsNoAutorizado(HttpRequestException ex)
        => ex.StatusCode == HttpStatusCode.Unauthorized;

    private readonly AlmacenConfiguracion _almacen;
    private readonly GestorTunelWireGuard _tuneles;
    /// <summary>
    /// Created with one initial slot and a maximum of one, so it acts as a single-holder lock for
    /// the token retry paths only.
    /// </summary>
    private readonly SemaphoreSlim _mutexRenovacionToken = new(1, 1);
    /// <summary>
    /// Replaced as a whole by RecargarDesdeDisco, so other code should read it through
    /// Configuracion again rather than keep an old reference.
    /// </summary>
    private ConfiguracionCliente _config;
    /// <summary>
    /// Null until a coordinator call, a reload or a configuration change builds it. It is also null
    /// whenever the stored URL cannot be normalized.
    /// </summary>
    private ClienteCoordinador? _cliente;

    /// <summary>Token tal como esta en disco; detecta renovaciones de otro proceso.</summary>
    private string _tokenEnDisco = "";
}
