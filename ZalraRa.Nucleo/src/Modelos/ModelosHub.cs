/*
 * JSON data shapes for exchanges with the coordinator, named through snake_case keys. There are
 * shapes for emailed one-time codes and the token they yield, for stations and their database
 * services, and for creating, activating and registering stations on the VPS. Every class is a
 * plain property bag. The only logic is the mapping between the free-text service type and
 * TipoServicioEstacion. String properties default to "", so a key missing from the JSON
 * deserializes as empty rather than null. The exceptions are the properties declared nullable,
 * where an explicit JSON null is stored as null.
 */
using System.Text.Json.Serialization;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Nucleo.Modelos
{
    public class SolicitudOtpSolicitar
    {
        [JsonPropertyName("email")]
        public string Email { get; set; } = "";
    }

    /// <summary>
    /// Carries the same email key as SolicitudOtpSolicitar, with the code added.
    /// </summary>
    public class SolicitudOtpVerificar
    {
        [JsonPropertyName("email")]
        public string Email { get; set; } = "";
        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = "";
    }

    public class UsuarioAutenticado
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = "";
        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = "";
    }

    /// <summary>
    /// Station as the coordinator reports it. Alias is nullable, so a JSON null overrides its ""
    /// default, and readers must handle null. RegistradoVps and Activada are independent flags.
    /// </summary>
    public class EstacionHub
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = "";
        /// <summary>Apodo ejecutivo: id numérico + alias del administrador.</summary>
        [JsonPropertyName("alias")]
        public string? Alias { get; set; } = "";
        [JsonPropertyName("ip_vpn")]
        public string IpVpn { get; set; } = "";
        [JsonPropertyName("clave_publica")]
        public string ClavePublica { get; set; } = "";
        [JsonPropertyName("registrado_vps")]
        public bool RegistradoVps { get; set; }
        [JsonPropertyName("activada")]
        public bool Activada { get; set; }
        /// <summary>Servicios administrativos en VPS (SQL Server, etc.).</summary>
        [JsonPropertyName("servicios")]
        public List<ServicioEstacionHub> Servicios { get; set; } = new();
        /// <summary>
        /// System.Text.Json reads this from an ISO 8601 string. A missing key leaves
        /// DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("creado_en")]
        public DateTime CreadoEn { get; set; }
    }

    /// <summary>
    /// Read model of one database service on a station. Tipo stays a raw string, and
    /// ObtenerTipoEnum interprets it.
    /// </summary>
    public class ServicioEstacionHub
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("estacion_id")]
        public string EstacionId { get; set; } = "";
        [JsonPropertyName("etiqueta")]
        public string Etiqueta { get; set; } = "";
        [JsonPropertyName("tipo")]
        public string Tipo { get; set; } = "";
        /// <summary>Equivalente a <c>servicio_sql</c>: puerto TCP del motor en la estación.</summary>
        [JsonPropertyName("puerto")]
        public int Puerto { get; set; }
        [JsonPropertyName("usuario")]
        public string Usuario { get; set; } = "";
        [JsonPropertyName("clave")]
        public string Clave { get; set; } = "";
        [JsonPropertyName("tiene_clave")]
        public bool TieneClave { get; set; }
        [JsonPropertyName("orden")]
        public int Orden { get; set; }

        /// <summary>
        /// The type is trimmed and lower-cased before matching, and null passes through ?. to the
        /// default arm. For example, " MySQL " gives MySql, while null, "" or "oracle" give
        /// SqlServer.
        /// </summary>
        public TipoServicioEstacion ObtenerTipoEnum() =>
            Tipo?.Trim().ToLowerInvariant() switch
            {
                "mysql" => TipoServicioEstacion.MySql,
                "postgres" => TipoServicioEstacion.Postgres,
                _ => TipoServicioEstacion.SqlServer,
            };

        /// <summary>
        /// Inverse of ObtenerTipoEnum for the three known values, and any other enum value becomes
        /// "sqlserver". A round trip of "oracle" therefore yields "sqlserver", not the original
        /// text.
        /// </summary>
        public static string TipoAString(TipoServicioEstacion tipo) =>
            tipo == TipoServicioEstacion.MySql ? "mysql"
            : tipo == TipoServicioEstacion.Postgres ? "postgres"
            : "sqlserver";
    }

    /// <summary>
    /// Write counterpart of ServicioEstacionHub, without estacion_id and tiene_clave. Tipo is free
    /// text, so values built with TipoAString are the ones ObtenerTipoEnum reads back exactly.
    /// </summary>
    public class ServicioEstacionInput
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("etiqueta")]
        public string Etiqueta { get; set; } = "";
        [JsonPropertyName("tipo")]
        public string Tipo { get; set; } = "";
        /// <summary>Equivalente a <c>servicio_sql</c> para SQL Server.</summary>
        [JsonPropertyName("puerto")]
        public int Puerto { get; set; }
        [JsonPropertyName("usuario")]
        public string Usuario { get; set; } = "";
        [JsonPropertyName("clave")]
        public string Clave { get; set; } = "";
        [JsonPropertyName("orden")]
        public int Orden { get; set; }
    }

    public class SolicitudGuardarServiciosEstacion
    {
        [JsonPropertyName("servicios")]
        public List<ServicioEstacionInput> Servicios { get; set; } = new();
    }

    /// <summary>
    /// Because IpVpn is nullable, null serializes as JSON null and "" as an empty string. These are
    /// two distinct payloads on the wire.
    /// </summary>
    public class SolicitudCrearEstacionHub
    {
        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = "";
        [JsonPropertyName("alias")]
        public string Alias { get; set; } = "";
        /// <summary>Vacío si el coordinador asigna la siguiente IP libre.</summary>
        [JsonPropertyName("ip_vpn")]
        public string? IpVpn { get; set; } = "";
    }

    public class SolicitudActualizarAliasEstacionHub
    {
        [JsonPropertyName("alias")]
        public string Alias { get; set; } = "";
    }

    /// <summary>
    /// Result of creating a station: the activation key, the public key, the client config as a
    /// whole and as Interface and Peer blocks, and the outcome of VPS registration.
    /// </summary>
    public class RespuestaAltaEstacionHub
    {
        [JsonPropertyName("estacion")]
        public EstacionHub Estacion { get; set; } = new();
        [JsonPropertyName("clave_activacion")]
        public string ClaveActivacion { get; set; } = "";
        [JsonPropertyName("clave_publica")]
        public string ClavePublica { get; set; } = "";
        [JsonPropertyName("conf_cliente")]
        public string ConfCliente { get; set; } = "";
        [JsonPropertyName("bloque_interface")]
        public string BloqueInterface { get; set; } = "";
        [JsonPropertyName("bloque_peer")]
        public string BloquePeer { get; set; } = "";
        [JsonPropertyName("bloque_peer_vps")]
        public string BloquePeerVps { get; set; } = "";
        [JsonPropertyName("registrado_vps")]
        public bool RegistradoVps { get; set; }
        [JsonPropertyName("comando_vps")]
        public string ComandoVps { get; set; } = "";
        [JsonPropertyName("error_vps")]
        public string ErrorVps { get; set; } = "";
    }

    /// <summary>
    /// ClaveActivacion uses the same clave_activacion key that RespuestaAltaEstacionHub returns.
    /// </summary>
    public class SolicitudActivarEstacionHub
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("ip_vpn")]
        public string IpVpn { get; set; } = "";
        [JsonPropertyName("clave_activacion")]
        public string ClaveActivacion { get; set; } = "";
    }

    /// <summary>
    /// Unlike the creation response, this one includes the private key under clave_privada.
    /// </summary>
    public class RespuestaActivarEstacionHub
    {
        [JsonPropertyName("estacion")]
        public EstacionHub Estacion { get; set; } = new();
        [JsonPropertyName("clave_privada")]
        public string ClavePrivada { get; set; } = "";
        [JsonPropertyName("clave_publica")]
        public string ClavePublica { get; set; } = "";
        [JsonPropertyName("conf_cliente")]
        public string ConfCliente { get; set; } = "";
        [JsonPropertyName("bloque_interface")]
        public string BloqueInterface { get; set; } = "";
        [JsonPropertyName("bloque_peer")]
        public string BloquePeer { get; set; } = "";
    }

    /// <summary>
    /// Contains only the three VPS fields of RespuestaAltaEstacionHub, with the same JSON keys.
    /// </summary>
    public class RespuestaRegistrarVpsHub
    {
        [JsonPropertyName("registrado_vps")]
        public bool RegistradoVps { get; set; }
        [JsonPropertyName("error_vps")]
        public string ErrorVps { get; set; } = "";
        [JsonPropertyName("comando_vps")]
        public string ComandoVps { get; set; } = "";
    }
}
