using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;
using MySqlConnector;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Decides how much of the system the repairer is allowed to touch.
/// </summary>
public enum ModoAutoreparacion
{
    /// <summary>Bandeja: túnel local (wg0.conf, servicio WireGuard, <c>wintun.dat</c>).</summary>
    Automatico,
    /// <summary>Monitor: solo salud de peers y servidor remoto; el túnel local no se toca.</summary>
    Manual,
}

/// <summary>
/// Identifies which log pane a message is routed to.
/// </summary>
public enum VentanaLogUi
{
    FirewallLocal,
    Diagnostico,
    PruebasRapidas,
}
