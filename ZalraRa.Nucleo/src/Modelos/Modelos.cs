using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Modelos
{
    /// <summary>
    /// JSON shape of one tunnel: an interface plus its peers, under snake_case property names.
    /// </summary>
    public class ConfigWireGuard
    {
        [JsonPropertyName("interfaz")]
        public InterfazWireGuard Interfaz { get; set; } = new();
        [JsonPropertyName("peers")]
        public List<PeerWireGuard> Peers { get; set; } = new();
    }

    public class InterfazWireGuard
    {
        [JsonPropertyName("clave_privada")]
        public string ClavePrivada { get; set; } = "";
        [JsonPropertyName("direccion")]
        public string Direccion { get; set; } = "";
        [JsonPropertyName("puerto_escucha")]
        public int PuertoEscucha { get; set; }
    }

    public class PeerWireGuard
    {
        [JsonPropertyName("clave_publica")]
        public string ClavePublica { get; set; } = "";
        [JsonPropertyName("endpoint")]
        public string? Endpoint { get; set; }
        [JsonPropertyName("allowed_ips")]
        public string AllowedIps { get; set; } = "";
        [JsonPropertyName("persistent_keepalive")]
        public int PersistentKeepalive { get; set; }
    }

    /// <summary>
    /// A network joined from this PC as stored locally, including that tunnel's private key.
    /// </summary>
    public class ConexionRedGuardada
    {
        public string RedId { get; set; } = "";
        public string NombreRed { get; set; } = "";
        public string AliasEquipo { get; set; } = "";
        public string IpVirtual { get; set; } = "";
        public string ClavePrivada { get; set; } = "";
        public string NombreInterfaz { get; set; } = "";
        public bool Conectada { get; set; }
    }

    /// <summary>
    /// Settings for the single tunnel to the hub. When nothing is stored, the endpoint, the allowed
    /// range and a 25-second keepalive come from these defaults.
    /// </summary>
    public class ConfigHubWireGuard
    {
        public string IpCliente { get; set; } = "";
        public string ClavePrivada { get; set; } = "";
        /// <summary>Clave pública del cliente (derivada de la privada); se usa al registrar la PC en el VPS.</summary>
        public string ClavePublicaCliente { get; set; } = "";
        public string ClavePublicaHub { get; set; } = "";
        public string EndpointHub { get; set; } = MarcaApp.EndpointHubPorDefecto;
        public string AllowedIPs { get; set; } = MarcaApp.SubredHubPorDefecto;
        public int PersistentKeepalive { get; set; } = 25;
        public int PuertoEscucha { get; set; }
        public string EstacionIdActivacion { get; set; } = "";

        /// <summary>
        /// A usable tunnel needs an address, its own private key, the hub key and the endpoint.
        /// ClavePublicaCliente and AllowedIPs are not checked.
        /// </summary>
        public bool EstaCompleto() =>
            !string.IsNullOrWhiteSpace(IpCliente) &&
            !string.IsNullOrWhiteSpace(ClavePrivada) &&
            !string.IsNullOrWhiteSpace(ClavePublicaHub) &&
            !string.IsNullOrWhiteSpace(EndpointHub);

        /// <summary>
        /// Same as EstaCompleto but without the private key, so a .conf that lacks one still
        /// passes.
        /// </summary>
        public bool EsImportableDesdeConf() =>
            !string.IsNullOrWhiteSpace(IpCliente) &&
            !string.IsNullOrWhiteSpace(ClavePublicaHub) &&
            !string.IsNullOrWhiteSpace(EndpointHub);
    }

    public class ConfiguracionCliente
    {
        public string UrlCoordinador { get; set; } = MarcaApp.UrlCoordinadorPorDefecto;
        public string Token { get; set; } = "";
        public string UsuarioCoordinador { get; set; } = "usuario@correo.example";
        public string AliasEquipo { get; set; } = "";
        [JsonPropertyName("hub")]
        public ConfigHubWireGuard Hub { get; set; } = new();
        public List<ConexionRedGuardada> Redes { get; set; } = new();
        public bool IniciarConWindows { get; set; } = true;
        /// <summary>Solo lo pone el usuario desde la interfaz (desinstalación por consola no cuenta).</summary>
        [JsonPropertyName("inicioWindowsDesactivadoPorUsuario")]
        public bool InicioWindowsDesactivadoPorUsuario { get; set; }

        /// <summary>
        /// Only the user's explicit opt-out counts here. IniciarConWindows is not consulted,
        /// despite its true default.
        /// </summary>
        public bool DebeIniciarConWindows() => !InicioWindowsDesactivadoPorUsuario;
        public bool IniciarMinimizado { get; set; } = true;
        public bool ServicioPersistente { get; set; } = true;
        public bool ReconexionAutomatica { get; set; } = true;
        /// <summary>
        /// Hash SHA-256 en Base64 del código de administrador (<see cref="Servicios.GestorClaveAdmin.CalcularHash"/>).
        /// Vacío: vale la clave de migración de <see cref="Servicios.GestorClaveAdmin.Validar"/> hasta establecer uno personal.
        /// </summary>
        [JsonPropertyName("hashClaveAdmin")]
        public string HashClaveAdmin { get; set; } = "";
        /// <summary>Descarga e instalación automática de WireGuard 0.5.2 desde el VPS si falta wg.exe.</summary>
        [JsonPropertyName("actualizarWireGuardAutomatico")]
        public bool ActualizarWireGuardAutomatico { get; set; } = true;
        /// <summary>
        /// Administrador: registrar estaciones en VPS vía SSH (sin dependencia del coordinador HTTP).
        /// Requiere clave SSH en la máquina: ssh-keygen y puerto 22 abierto en el VPS.
        /// </summary>
        [JsonPropertyName("sshVpsHost")]
        public string SshVpsHost { get; set; } = "";
        [JsonPropertyName("sshVpsUsuario")]
        public string SshVpsUsuario { get; set; } = "";
        /// <summary>
        /// Controla el acceso a funciones de administración dentro del programa.
        /// <see cref="ModoPermisosProgramData.Predeterminado"/> mantiene el comportamiento actual y
        /// <see cref="ModoPermisosProgramData.Usuarios"/> permite tareas normales para usuarios estándar.
        /// </summary>
        [JsonPropertyName("modoPermisos")]
        public ModoPermisosProgramData ModoPermisos { get; set; } = ModoPermisosProgramData.Usuarios;
        /// <summary>
        /// A JSON file without this key reads as false.
        /// </summary>
        [JsonPropertyName("seguridadInstalacionCompleta")]
        public bool SeguridadInstalacionCompleta { get; set; }
    }

    public static class UtilidadesNombrePeer
    {
        /// <summary>Nombre visible en el VPS: nombre del equipo + alias entre paréntesis.</summary>
        public static string ComponerNombreEnRed(string nombreEquipo, string? alias)
        {
            // nombreEquipo must not be null because Trim is called directly on it. A blank value
            // falls back to this machine's name.
            var equipo = nombreEquipo.Trim();
            if (string.IsNullOrWhiteSpace(equipo))
                equipo = Environment.MachineName;

            var aliasUsuario = alias?.Trim();
            // Example: "PC01" with alias "Caja" gives "PC01 (Caja)", and with no alias just
            // "PC01".
            if (string.IsNullOrEmpty(aliasUsuario))
                return equipo;

            return $"{equipo} ({aliasUsuario})";
        }

        public static bool EsAliasValido(string? alias)
        {
            // A null or blank alias is valid and means no alias.
            if (string.IsNullOrWhiteSpace(alias))
                return true;

            var texto = alias.Trim();
            // Length is counted after trimming, with 40 characters as the limit.
            if (texto.Length > 40)
                return false;

            foreach (var c in texto)
            {
                // Parentheses would be confused with the ones ComponerNombreEnRed puts around the
                // alias. '/' is rejected as well.
                if (c is '(' or ')' or '/')
                    return false;
            }

            return true;
        }
    }
}
