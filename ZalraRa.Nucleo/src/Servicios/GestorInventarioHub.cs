/*
 * Wraps the network manager's hub-station calls and adds an SSH fallback for putting a station's
 * peer on the VPS. Creating or registering a station first goes through the manager. If its answer
 * says the VPS was not reached, the station's name, VPN address and public key are pushed over
 * SSH. The SSH host and user come from the client configuration, and the key comes from the
 * credential store. After an SSH success the manager's registration call is repeated, and on
 * failure the two error texts are merged into what the caller gets back.
 */
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Operaciones de inventario del hub: alta de estaciones y registro SSH en el VPS.</summary>
public class GestorInventarioHub
{
    private readonly GestorRedes _gestor;

    public GestorInventarioHub(GestorRedes gestor)
    {
        _gestor = gestor;
    }

    public Task<List<EstacionHub>> ListarAsync() => _gestor.ListarEstacionesHubAsync();

    /// <summary>
    /// Returns the manager's response object after editing it. An SSH success sets RegistradoVps
    /// and clears ErrorVps. An SSH failure with a message appends that message to ErrorVps, so the
    /// caller sees both causes.
    /// </summary>
    public async Task<RespuestaAltaEstacionHub> CrearEstacionAsync(string nombre, string ipVpn = "", string alias = "")
    {
        RespuestaAltaEstacionHub resp = await _gestor.CrearEstacionHubAsync(nombre, ipVpn, alias);
        if (!resp.RegistradoVps)
        {
            (bool ok, string msg) = IntentarRegistrarPorSsh(resp.Estacion.Nombre, resp.Estacion.IpVpn, resp.ClavePublica);
            if (ok)
            {
                resp.RegistradoVps = true;
                resp.ErrorVps = "";
                // The response of this repeated call is not read; the flags set just above are
                // what the caller sees.
                await _gestor.RegistrarEstacionEnVpsAsync(resp.Estacion.Id);
            }
            else if (!string.IsNullOrWhiteSpace(msg))
                resp.ErrorVps = (resp.ErrorVps + " | SSH: " + msg).Trim(' ', '|');
        }
        return resp;
    }

    public Task EliminarAsync(string id) => _gestor.EliminarEstacionHubAsync(id);

    public Task<EstacionHub?> ActualizarAliasAsync(string id, string alias) =>
        _gestor.ActualizarAliasEstacionHubAsync(id, alias);

    /// <summary>
    /// Result order: the manager succeeds and returns its command text; else SSH succeeds and
    /// returns the SSH message; else returns false with the manager's error, or the SSH message
    /// when the manager gave none.
    /// </summary>
    public async Task<(bool Ok, string Mensaje)> RegistrarEnVpsAsync(EstacionHub estacion)
    {
        RespuestaRegistrarVpsHub resp = await _gestor.RegistrarEstacionEnVpsAsync(estacion.Id);
        if (resp.RegistradoVps)
            return (true, resp.ComandoVps);

        (bool ok, string sshMsg) = IntentarRegistrarPorSsh(estacion.Nombre, estacion.IpVpn, estacion.ClavePublica);
        if (ok)
        {
            await _gestor.RegistrarEstacionEnVpsAsync(estacion.Id);
            return (true, sshMsg);
        }

        string detalle = string.IsNullOrWhiteSpace(resp.ErrorVps) ? sshMsg : resp.ErrorVps;
        return (false, detalle);
    }

    /// <summary>
    /// Needs a non-blank host, user and stored key. If any is missing, it returns the fixed "not
    /// configured" message without attempting a connection; the key is loaded before the check.
    /// </summary>
    private (bool Ok, string Mensaje) IntentarRegistrarPorSsh(string nombre, string ipVpn, string clavePublica)
    {
        ConfiguracionCliente cfg = _gestor.Configuracion;
        string? clave = AlmacenCredencialesSshVps.IntentarCargarClave();
        if (string.IsNullOrWhiteSpace(cfg.SshVpsHost) || string.IsNullOrWhiteSpace(cfg.SshVpsUsuario)
            || string.IsNullOrWhiteSpace(clave))
            return (false, "SSH VPS no configurado.");
        return GestorSshVps.EjecutarAgregarPeer(
            cfg.SshVpsHost.Trim(),
            cfg.SshVpsUsuario.Trim(),
            clave,
            nombre,
            ipVpn,
            clavePublica);
    }
}
