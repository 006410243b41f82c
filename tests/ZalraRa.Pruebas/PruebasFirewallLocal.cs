/*
 * Checks that local firewall rule management, with no Windows Firewall available, lists nothing,
 * fails to create ICMP, MySQL 3306 or TCP port rules, and refuses to delete unknown names. It then
 * checks that deleting a rule that is recorded in the history but absent from Windows succeeds,
 * marks it deleted in firewall-local.json, and leaves it listed without the delete option.
 */
using Xunit;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;
using Resultado = ZalraRa.Nucleo.Servicios.GestorFirewallVpn.ResultadoReglaFirewall;

namespace ZalraRa.Pruebas;

// Firewall local (Y11): listar, ICMP, MySQL 3306, puerto TCP y eliminar, sin COM ni PowerShell.
public class PruebasFirewallLocal
{
    [Fact]
    public void ReglasLocalesFallanSinFirewallDeWindowsYEliminarMarcaElHistorial()
    {
        Entorno.Reiniciar();
        Assert.Empty(GestorReglasFirewallLocal.ListarParaUi());

        Assert.NotEqual(Resultado.Ok, GestorReglasFirewallLocal.AsegurarReglaIcmp(permitirElevacionUac: true));
        Assert.NotEqual(Resultado.Ok, GestorReglasFirewallLocal.AsegurarReglaMySql3306(permitirElevacionUac: true));
        Assert.NotEqual(Resultado.Ok, GestorReglasFirewallLocal.AsegurarReglaTcpPuerto(8080, true));
        // 70000 is above the TCP maximum of 65535, so this must be exactly Error, whereas 8080
        // above only has to be anything but Ok.
        Assert.Equal(Resultado.Error, GestorReglasFirewallLocal.AsegurarReglaTcpPuerto(70000, true));
        Assert.Equal(Resultado.Error, GestorReglasFirewallLocal.EliminarRegla("OtraApp.Regla", permitirElevacionUac: true));
        Assert.Empty(GestorReglasFirewallLocal.ListarParaUi());

        // Una regla del historial que ya no está en Windows se da por eliminada y queda marcada.
        AlmacenReglasFirewallLocal.RegistrarCreada(new ReglaFirewallLocalRegistro
        {
            NombreInterno = GestorReglasFirewallLocal.NombreReglaMySql3306,
            NombreVisible = GestorReglasFirewallLocal.DisplayNameReglaMySql3306,
            Protocolo = ProtocoloReglaFirewallLocal.Tcp,
            Puerto = 3306,
            CreadaUtc = DateTime.UtcNow,
        });
        Assert.Equal(Resultado.Ok, GestorReglasFirewallLocal.EliminarRegla(GestorReglasFirewallLocal.NombreReglaMySql3306, permitirElevacionUac: true));
        Assert.Contains("\"eliminada\": true", File.ReadAllText(Entorno.Datos("firewall-local.json")));
        // The marked rule is still shown, exactly once, but can no longer be deleted.
        Assert.False(Assert.Single(GestorReglasFirewallLocal.ListarParaUi()).PuedeEliminar);
    }
}
