/*
 * Turns a stored hub configuration into a WireGuard configuration and .conf text, and parses .conf
 * text back into a hub configuration. Parsing is one pass over the lines that tracks whether the
 * current line sits in [Interface] or [Peer], and it also takes a station id from marker comments;
 * the client public key is derived from the private key when that works. Saving writes RH_Hub.conf
 * to the tunnels folder, and a separate scan of the text decides whether the Interface Address
 * must move to a /32 mask.
 */
using System.IO;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Hub WireGuard ZalraRa. Cliente importa <see cref="ConfigHubWireGuard"/> desde un .conf.
/// </summary>
public static class GestorHubWireGuard
{
    /// <summary>
    /// Used as the adapter alias, the profile name and the file name RH_Hub.conf. It must keep the
    /// RH_ prefix for EsInterfazZalraRa to match.
    /// </summary>
    public const string NombreInterfaz = "RH_Hub";
public const string PrefijoInterfaz = "RH_";
/// <summary>
/// Case-insensitive prefix test, so "rh_x" matches; null, empty or whitespace names return false.
/// </summary>
public static bool EsInterfazZalraRa(string nombre)
{
    if (string.IsNullOrWhiteSpace(nombre))
        return false;
    return nombre.StartsWith(PrefijoInterfaz, StringComparison.OrdinalIgnoreCase);
}
    public const string RedIdHub = "hub-vps";

    /// <summary>IP fija del equipo en el hub; cada PC usa su propio .conf (IP única).</summary>
    public static ConfigWireGuard ConstruirConfigWireGuard(ConfigHubWireGuard hub)
    {
        // Throws instead of building a partial configuration; GenerarTextoConf and
        // GuardarConfEnDisco let the exception through. The result always has exactly one peer.
        if (!hub.EstaCompleto())
            throw new InvalidOperationException(
                "Configuración hub incompleta (IP, claves y endpoint).");

        return new ConfigWireGuard
        {
            Interfaz = new InterfazWireGuard
            {
                ClavePrivada = hub.ClavePrivada.Trim(),
                Direccion = FormatearDireccion(hub.IpCliente),
                PuertoEscucha = hub.PuertoEscucha
            },
            Peers =
            [
                new PeerWireGuard
                {
                    // Keys and endpoint are trimmed, and a blank AllowedIPs falls back to the
                    // default hub subnet.
                    ClavePublica = hub.ClavePublicaHub.Trim(),
                    AllowedIps = string.IsNullOrWhiteSpace(hub.AllowedIPs)
                        ? MarcaApp.SubredHubPorDefecto
                        : hub.AllowedIPs.Trim(),
                    Endpoint = hub.EndpointHub.Trim(),
                    PersistentKeepalive = hub.PersistentKeepalive
                }
            ]
        };
    }

    /// <summary>Par de claves nuevo e IP de plantilla.</summary>
    public static ConfigHubWireGuard GenerarPlantillaNueva(string? ipCliente = null)
    {
        // Each call makes a new key pair; IpCliente is empty when no IP is given, and the hub's
        // public key is not set.
        var (priv, pub) = GeneradorClavesWireGuard.GenerarPar();
        return new ConfigHubWireGuard
        {
            IpCliente = ipCliente?.Trim() ?? "",
            ClavePrivada = priv,
            ClavePublicaCliente = pub,
            EndpointHub = MarcaApp.EndpointHubPorDefecto,
            AllowedIPs = MarcaApp.SubredHubPorDefecto
        };
    }

    /// <summary>
    /// Lee un .conf WireGuard simple ([Interface] + un [Peer]).
    /// </summary>
    public static ConfigHubWireGuard? ParsearArchivoConf(string ruta)
    {
        // A missing file gives null, the same as unusable content; read errors from
        // File.ReadAllText are not caught.
        if (!File.Exists(ruta))
            return null;
        return ParsearTextoConf(File.ReadAllText(ruta));
    }

    /// <summary>
    /// Two accepted prefixes for the station-id comment; when several lines match, the last one
    /// wins.
    /// </summary>
    private static readonly string[] MarcadoresEstacion =
    [
        "# ZalraRa-Estacion:",
        "# RedHamachi-Estacion:"
    ];

    public static ConfigHubWireGuard? ParsearTextoConf(string texto)
    {
        var hub = new ConfigHubWireGuard();
        var enInterface = false;
        var enPeer = false;

        // Splits on '\n' only; the Trim that follows removes the '\r' of CRLF files.
        foreach (var linea in texto.Split('\n'))
        {
            var l = linea.Trim();
            if (l.Length == 0 || l.StartsWith('#'))
            {
                // Metadato de estación en comentario del .conf.
                foreach (var marca in MarcadoresEstacion)
                    if (l.StartsWith(marca, StringComparison.OrdinalIgnoreCase))
                        hub.EstacionIdActivacion = l[marca.Length..].Trim();
                continue;
            }

            if (l.Equals("[Interface]", StringComparison.OrdinalIgnoreCase))
            {
                enInterface = true;
                enPeer = false;
                continue;
            }

            if (l.Equals("[Peer]", StringComparison.OrdinalIgnoreCase))
            {
                enInterface = false;
                enPeer = true;
                continue;
            }

            // Splits at the first '=' only, so base64 values with '=' padding stay whole:
            // "PrivateKey = abc=" gives the key "PrivateKey" and the value "abc=".
            var partes = l.Split('=', 2);
            if (partes.Length != 2)
                continue;

            var clave = partes[0].Trim();
            var valor = partes[1].Trim();

            // Keys that appear before any section header are ignored, since both flags start
            // false; unknown keys are skipped, and a repeated key or a second [Peer] overwrites
            // earlier values.
            if (enInterface)
            {
                // The <ACTIVAR-CON-CLAVE> placeholder of a partial conf is no key: it stays blank,
                // so the station still needs activation.
                if (clave.Equals("PrivateKey", StringComparison.OrdinalIgnoreCase))
                    hub.ClavePrivada = valor.StartsWith("<") ? "" : valor;
                else if (clave.Equals("Address", StringComparison.OrdinalIgnoreCase))
                    hub.IpCliente = valor.Split('/')[0].Trim();
                else if (clave.Equals("ListenPort", StringComparison.OrdinalIgnoreCase) &&
                         int.TryParse(valor, out var p))
                    hub.PuertoEscucha = p;
            }
            else if (enPeer)
            {
                // Peer values are stored untrimmed inside, as read; trimming happens later in
                // ConstruirConfigWireGuard.
                if (clave.Equals("PublicKey", StringComparison.OrdinalIgnoreCase))
                    hub.ClavePublicaHub = valor;
                else if (clave.Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase))
                    hub.AllowedIPs = valor;
                else if (clave.Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
                    hub.EndpointHub = valor;
                else if (clave.Equals("PersistentKeepalive", StringComparison.OrdinalIgnoreCase) &&
                         int.TryParse(valor, out var k))
                    hub.PersistentKeepalive = k;
            }
        }

        // The client public key is replaced only when derivation succeeds; otherwise it keeps its
        // default.
        if (!string.IsNullOrWhiteSpace(hub.ClavePrivada) &&
            GeneradorClavesWireGuard.IntentarDerivarPublica(hub.ClavePrivada, out var pubDerivada))
        {
            hub.ClavePublicaCliente = pubDerivada;
        }

        // Returns null unless ConfigHubWireGuard judges the result complete or importable.
        return hub.EstaCompleto() || hub.EsImportableDesdeConf() ? hub : null;
    }

    public static string GenerarTextoConf(ConfigHubWireGuard hub)
    {
        var cfg = ConstruirConfigWireGuard(hub);
        return GestorTunelWireGuard.GenerarTextoConfig(cfg, hub.ClavePrivada);
    }

    public static void GuardarConfEnDisco(ConfigHubWireGuard hub)
    {
        // Builds the same path as RutaConfHubEnDisco; any exception from ConstruirConfigWireGuard
        // happens before anything is written.
        var ruta = Path.Combine(AlmacenConfiguracion.CarpetaTuneles(), NombreInterfaz + ".conf");
        var texto = GenerarTextoConf(hub);
        GestorTunelWireGuard.EscribirTextoConf(ruta, texto);
    }

    /// <summary>Ruta del .conf del hub (<c>RH_Hub.conf</c>) en la carpeta de túneles.</summary>
    public static string RutaConfHubEnDisco() =>
        Path.Combine(AlmacenConfiguracion.CarpetaTuneles(), NombreInterfaz + ".conf");

    /// <summary>
    /// Detecta <c>Address</c> del bloque [Interface] sin máscara /32 (otra subred o sin subred).
    /// Devuelve true cuando hace falta migrar a /32.
    /// </summary>
    public static bool TextoConfRequiereMigracionMascaraAddress(string texto)
    {
        // Only the first Address line inside [Interface] decides, and any other header ends that
        // section. Example: "a/24" or a bare "a" returns true, "a/32" returns false, and an empty
        // value or no Address at all returns false.
        if (string.IsNullOrWhiteSpace(texto))
            return false;
        var enInterface = false;
        foreach (var cruda in texto.Split('\n'))
        {
            var l = cruda.Trim();
            if (l.Equals("[Interface]", StringComparison.OrdinalIgnoreCase)) { enInterface = true; continue; }
            if (l.StartsWith('[')) { enInterface = false; continue; }
            if (!enInterface || l.Length == 0 || l.StartsWith('#')) continue;
            var partes = l.Split('=', 2);
            if (partes.Length != 2 || !partes[0].Trim().Equals("Address", StringComparison.OrdinalIgnoreCase))
                continue;
            var val = partes[1].Trim();
            if (string.IsNullOrWhiteSpace(val)) return false;
            if (!val.Contains('/')) return true; // IP suelta sin máscara
            var sub = val.Split('/')[1].Trim();
            return !sub.Equals("32", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    public static bool ConfHubEnDiscoRequiereMigracionMascara()
    {
        var ruta = RutaConfHubEnDisco();
        // A missing file or a read failure both count as needing no migration.
        if (!File.Exists(ruta)) return false;
        try
        {
            return TextoConfRequiereMigracionMascaraAddress(File.ReadAllText(ruta));
        }
        catch
        {
            return false;
        }
    }

    private static string FormatearDireccion(string ip)
    {
        // Address = x.x.x.x/32 en el bloque [Interface]; se descarta cualquier máscara recibida.
        var texto = ip.Trim();
        var sinMascara = texto.Contains('/') ? texto.Split('/')[0].Trim() : texto;
        // Blank input, or input that is only a mask such as "/24", gives "" instead of a bare
        // suffix.
        if (string.IsNullOrWhiteSpace(sinMascara))
            return "";
        return $"{sinMascara}{MarcaApp.SufijoMascaraInterfazClienteHub}";
    }
}
