/*
 * Builds the WireGuard client configuration exported for a monitored peer. It tries three sources
 * in order: the full local hub config when the peer is this station and the hub settings are
 * complete, then a cached config stored under the peer's id, then a partial config built from the
 * hub settings with placeholders. Each result carries the interface and peer blocks separately, a
 * flag for whether a private key is included, and a file name built from the peer's host name.
 */
using System.IO;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Conf estándar WireGuard para hosts remotos (equipo del peer).
/// </summary>
public static class GestorExportacionConfHub
{
    /// <summary>
    /// In this code, ComandoVps and ClaveActivacion are filled only from the cache, and Aviso is
    /// empty only when the full local config is returned.
    /// </summary>
    public class DatosExportacion
    {
        public bool TieneClavePrivada { get; set; }

        public string ConfCliente { get; set; } = "";

        public string BloqueInterface { get; set; } = "";

        public string BloquePeer { get; set; } = "";

        public string ComandoVps { get; set; } = "";

        public string ClaveActivacion { get; set; } = "";

        public string Aviso { get; set; } = "";

        public string NombreArchivoSugerido { get; set; } = "estacion-hub.conf";

        public string EstacionId { get; set; } = "";
    }

    public static DatosExportacion ObtenerDatos(GestorRedes gestor, PeerMonitoreo peer)
    {
        string nombreArchivo = SugerirNombreArchivo(peer);

        // This is the only branch that includes a private key. An own peer with incomplete hub
        // settings falls through to the cache and partial cases.
        if (peer.EsPropio && gestor.Configuracion.Hub.EstaCompleto())
        {
            string conf = GestorHubWireGuard.GenerarTextoConf(gestor.Configuracion.Hub);
            var (iface, bloquePeer) = DividirConf(conf);
            return new DatosExportacion
            {
                ConfCliente = conf,
                BloqueInterface = iface,
                BloquePeer = bloquePeer,
                TieneClavePrivada = true,
                NombreArchivoSugerido = nombreArchivo,
                EstacionId = peer.Id,
            };
        }

        ConfEstacionHubCache? cache = AlmacenConfEstacionesHub.IntentarObtener(peer.Id);
        // A cache entry with a blank ConfCliente is treated as missing, and the result is the
        // partial config.
        if (cache != null && !string.IsNullOrWhiteSpace(cache.ConfCliente))
        {
            return new DatosExportacion
            {
                ConfCliente = cache.ConfCliente,
                BloqueInterface = cache.BloqueInterface,
                BloquePeer = cache.BloquePeer,
                ComandoVps = cache.ComandoVps,
                ClaveActivacion = cache.ClaveActivacion,
                TieneClavePrivada = false,
                NombreArchivoSugerido = nombreArchivo,
                EstacionId = peer.Id,
                Aviso = "Sin clave privada. En el PC destino use la clave de activación en Hub VPN.",
            };
        }

        return ConstruirParcial(gestor, peer, nombreArchivo);
    }

    private static DatosExportacion ConstruirParcial(GestorRedes gestor, PeerMonitoreo peer, string nombreArchivo)
    {
        ConfigHubWireGuard hub = gestor.Configuracion.Hub;
        string endpoint = string.IsNullOrWhiteSpace(hub.EndpointHub) ? MarcaApp.EndpointHubPorDefecto : hub.EndpointHub.Trim();
        string pub = hub.ClavePublicaHub.Trim();
        string allowed = string.IsNullOrWhiteSpace(hub.AllowedIPs) ? MarcaApp.SubredHubPorDefecto : hub.AllowedIPs.Trim();
        string ipHost = peer.IpVirtual.Contains('/')
            ? peer.IpVirtual.Split('/')[0].Trim() + MarcaApp.SufijoMascaraInterfazClienteHub
            : peer.IpVirtual.Trim() + MarcaApp.SufijoMascaraInterfazClienteHub;

        string bloqueInterface = $"# ZalraRa-Estacion: {peer.Id}\n[Interface]\n# Active con clave de activación en la app\nPrivateKey = <ACTIVAR-CON-CLAVE>\nAddress = {ipHost}\n";
        // A blank hub key gives a placeholder line instead of an empty PublicKey, so the file
        // shows what still has to be filled in.
        string bloquePeer = "[Peer]\n"
            + (string.IsNullOrWhiteSpace(pub) ? "# PublicKey hub\nPublicKey = <CLAVE-PUBLICA-HUB>\n" : "PublicKey = " + pub + "\n")
            + "AllowedIPs = " + allowed + "\nEndpoint = " + endpoint + "\nPersistentKeepalive = 25\n";

        string conf = bloqueInterface + "\n" + bloquePeer;
        return new DatosExportacion
        {
            ConfCliente = conf,
            BloqueInterface = bloqueInterface,
            BloquePeer = bloquePeer,
            TieneClavePrivada = false,
            EstacionId = peer.Id,
            Aviso = "Conf sin clave privada. Lleve también la clave de activación al PC destino.",
            NombreArchivoSugerido = nombreArchivo,
        };
    }

    private static string SugerirNombreArchivo(PeerMonitoreo peer)
    {
        // Uses Nombre when NombreHost is blank, then turns invalid file-name characters and spaces
        // into underscores, so "PC 1" becomes PC_1.conf.
        string baseNombre = string.IsNullOrWhiteSpace(peer.NombreHost) ? peer.Nombre : peer.NombreHost;
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            baseNombre = baseNombre.Replace(c, '_');
        }

        baseNombre = baseNombre.Replace(' ', '_');
        if (string.IsNullOrWhiteSpace(baseNombre))
        {
            baseNombre = "estacion-hub";
        }

        return baseNombre + ".conf";
    }

    private static (string iface, string peerBlock) DividirConf(string conf)
    {
        // Splits at the first [Peer], ignoring case. Each half is trimmed and ends with exactly
        // one newline. Text without [Peer] is returned whole as the interface block, with an empty
        // peer block.
        int idx = conf.IndexOf("[Peer]", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return (conf, "");
        }

        return (conf[..idx].TrimEnd() + "\n", conf[idx..].TrimEnd() + "\n");
    }
}
