/*
 * Produces the IPv4 address, mask and gateway text for a WireGuard interface. When asked, and when
 * the tunnel reports healthy, these are read from the live adapter. Otherwise they are computed
 * from the configured virtual IP and the network's CIDR. The gateway is "—" whenever none is
 * known. SoloHost strips the prefix for commands that take only the address.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalraRa.Nucleo.Servicios
{
    /// <summary>
    /// Resuelve IPv4 local del túnel para <c>route</c> en netsh.
    /// netsh rechaza <c>gateway=on-link</c> en interfaces WireGuard ("Parámetro incorrecto").
    /// </summary>
    public static class UtilidadesDireccionVpn
    {
        public static (string Ip, string Mascara, string? Gateway) Resolver(
            string ipVirtual,
            string subredRed,
            bool leerAdaptadorLocal,
            string nombreInterfaz)
        {
            // The live adapter is consulted only for a healthy tunnel. If no matching adapter has
            // an IPv4 address, the code falls through to the computed values.
            if (leerAdaptadorLocal
                && !string.IsNullOrWhiteSpace(nombreInterfaz)
                && GestorTunelWireGuard.TunelSaludable(nombreInterfaz))
            {
                var desdeAdaptador = LeerDesdeAdaptador(nombreInterfaz);
                if (desdeAdaptador != null)
                    return desdeAdaptador.Value;
            }

            var prefijoDefecto = ExtraerPrefijo(subredRed, 24);
            var (ip, prefijo) = SepararIpYPrefijo(ipVirtual, prefijoDefecto);
            // WireGuard .conf no incluye gateway; no usar gateway=on-link en netsh (Win11).
            return (ip, PrefijoAMascara(prefijo), "—");
        }

        /// <summary>Solo la IPv4 (sin /CIDR) para <c>interface ip set address</c>.</summary>
        public static string SoloHost(string ipVirtual)
        {
            if (string.IsNullOrWhiteSpace(ipVirtual))
                return "";
            return ipVirtual.Trim().Split('/')[0];
        }

        public static (string? Ip, string? Mascara, string? Gateway)? LeerDesdeAdaptador(string nombreInterfaz)
        {
            // Returns the first IPv4 address that is not loopback on the first matching adapter
            // that has one. The gateway is the adapter's first IPv4 gateway, or "—" if it has
            // none.
            foreach (var adaptador in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!CoincideInterfaz(adaptador, nombreInterfaz))
                    continue;

                var props = adaptador.GetIPProperties();
                foreach (var unicast in props.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    if (IPAddress.IsLoopback(unicast.Address))
                        continue;

                    var mascara = PrefijoAMascara(unicast.PrefixLength);
                    var gateway = props.GatewayAddresses
                        .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                        ?.Address.ToString();
                    if (string.IsNullOrWhiteSpace(gateway))
                        gateway = "—";

                    return (unicast.Address.ToString(), mascara, gateway);
                }
            }

            return null;
        }

        private static bool CoincideInterfaz(NetworkInterface adaptador, string nombreInterfaz)
        {
            if (adaptador.Name.Equals(nombreInterfaz, StringComparison.OrdinalIgnoreCase))
                return true;
            // A substring of the description also counts as a match, so enumeration order decides
            // between several adapters that match.
            if (adaptador.Description.Contains(nombreInterfaz, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        private static (string Ip, int Prefijo) SepararIpYPrefijo(string ipVirtual, int prefijoPorDefecto)
        {
            if (string.IsNullOrWhiteSpace(ipVirtual))
                return ("", prefijoPorDefecto);

            var limpio = ipVirtual.Trim();
            var barra = limpio.IndexOf('/');
            if (barra < 0)
                return (limpio, prefijoPorDefecto);

            var ip = limpio[..barra];
            if (int.TryParse(limpio[(barra + 1)..], out var prefijo) && prefijo is >= 0 and <= 32)
                return (ip, prefijo);

            return (ip, prefijoPorDefecto);
        }

        private static int ExtraerPrefijo(string subred, int porDefecto)
        {
            if (string.IsNullOrWhiteSpace(subred))
                return porDefecto;

            var barra = subred.IndexOf('/');
            if (barra < 0)
                return porDefecto;

            if (int.TryParse(subred[(barra + 1)..], out var prefijo) && prefijo is >= 0 and <= 32)
                return prefijo;

            return porDefecto;
        }

        private static string PrefijoAMascara(int prefijo)
        {
            if (prefijo is < 0 or > 32)
                return "";
            // C# masks a uint shift count to five bits, so shifting by 32 would shift by 0 and
            // return all ones. Prefix 0 is handled here to avoid that.
            if (prefijo == 0)
                return "0.0.0.0";

            // For example, prefix 20 gives 0xFFFFF000. The bytes are reversed to network order on
            // little-endian machines, giving 255.255.240.0.
            var mascara = uint.MaxValue << (32 - prefijo);
            var bytes = BitConverter.GetBytes(mascara);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return new IPAddress(bytes).ToString();
        }
    }
}
