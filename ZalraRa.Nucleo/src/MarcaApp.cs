/*
 * Holds the brand name, the previous name kept for cleaning up legacy rules, and the compile-time
 * defaults for the coordinator, the hub endpoint and subnet, and the VPS scripts path.
 */
namespace ZalraRa.Nucleo;

public static class MarcaApp
{
    public const string Nombre = "ZalraRa";

    /// <summary>Nombre anterior; sirve para limpieza de reglas legadas.</summary>
    public const string NombreAnterior = "RedHamachi";

    public const string UrlCoordinadorPorDefecto = "http://203.0.113.10:8080";

    public const string UsuarioCoordinadorPorDefecto = "usuario@coordinador.example";

    public const string EndpointHubPorDefecto = "203.0.113.10:51820";

    public const string SubredHubPorDefecto = "10.50.1.0/24";

    /// <summary>
    /// A /32 mask covers one host, so the client interface is given just its own address.
    /// </summary>
    public const string SufijoMascaraInterfazClienteHub = "/32";

    public const string RutaScriptsVpsPorDefecto = "/opt/ZalraRa/scripts";

    /// <summary>
    /// Being a const, its value is copied into callers when they compile, so changing it needs
    /// those callers rebuilt.
    /// </summary>
    public const bool ModoDesarrolloSinPrivilegios = false;
}
