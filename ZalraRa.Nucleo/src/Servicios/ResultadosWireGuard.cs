/*
 * Lists the outcomes of installing WireGuard, including a reboot or a cancelled UAC prompt, and of
 * updating it, including not yet due, disabled or lacking permission.
 */
using System.Net.Http.Headers;
using System.Security.Principal;
using System.ServiceProcess;

namespace ZalraRa.Nucleo.Servicios;

public enum ResultadoInstalacionWireGuard
{
    YaInstalado,
    Instalado,
    ReinicioRequerido,
    CanceladoUac,
    Fallido,
}

public enum ResultadoActualizacionWireGuard
{
    NoTocaAun,
    Desactivada,
    SinWireGuard,
    SinPermisos,
    AlDia,
    Actualizado,
    Fallido,
}
