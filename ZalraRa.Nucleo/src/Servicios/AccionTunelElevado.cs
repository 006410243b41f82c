/*
 * Lists the four tunnel actions: install, start, uninstall and stop.
 */
namespace ZalraRa.Nucleo.Servicios;

public enum AccionTunelElevado
{
    Instalar,
    Arrancar,
    Desinstalar,
    Parar,
}
