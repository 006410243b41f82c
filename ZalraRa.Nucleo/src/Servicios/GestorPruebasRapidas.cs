/*
 * Runs a shorter diagnostic pass and returns a list of ResultadoPruebaInstalacion entries, each
 * with a state, a detail message and a suggested action. The checks run in order: service state,
 * the first running RH_ tunnel, and the ICMP firewall rule, which is checked only when a tunnel is
 * up. Next come the adapter IP of the first connected network, coordinator health, and pings to
 * that network's own IP and to a gateway. The connected network picked once is reused by the
 * adapter check and both pings, so they all describe the same interface. If there is no such
 * network, the pings are skipped entirely.
 */
using System.Net;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Pruebas rápidas con diagnóstico de fallos (ipconfig + ping).</summary>
public static class GestorPruebasRapidas
{
    public static async Task<List<ResultadoPruebaInstalacion>> EjecutarAsync(GestorRedes gestor)
    {
        var lista = new List<ResultadoPruebaInstalacion>();
        var cfg = gestor.Configuracion;

        var servicio = GestorAprovisionamientoServicio.VerificarEstado();
        var estadoSvc = servicio.Operativo ? EstadoDiagnostico.Ok : servicio.Instalado ? EstadoDiagnostico.Aviso : EstadoDiagnostico.Error;
        var detSvc = $"RUNNING={servicio.Corriendo}, instalado={servicio.Instalado}, " +
                     $"runtimes={servicio.RuntimesOk}, exe={servicio.ExePresente}, bin={servicio.BinPath}";
        // The action is chosen in priority order: missing runtimes suggest a repair, then a
        // stopped service suggests activation, and anything else suggests repair or reinstall.
        var accSvc = servicio.Operativo ? "" :
            !servicio.RuntimesOk ? "Diagnóstico → Reparar (archivos incompletos en ProgramData)" :
            !servicio.Corriendo ? "Active el servicio persistente" : "Diagnóstico → Reparar o reinstale";
        lista.Add(Crear("ZalraRaServicio", estadoSvc, detSvc, accSvc));

        var tuneles = GestorTunelWireGuard.ListarEstadosTunelesZalraRa();
        // Only the first running tunnel matters here; other tunnels are not reported individually.
        var tunelUp = tuneles.FirstOrDefault(t => t.Servicio.Corriendo);
        if (tunelUp is null)
            lista.Add(Crear("Túnel VPN activo", tuneles.Count > 0 ? EstadoDiagnostico.Aviso : EstadoDiagnostico.Error,
                tuneles.Count > 0 ? "Hay túneles pero ninguno RUNNING" : "Sin túneles RH_*",
                "Conecte el hub VPN"));
        else
        {
            lista.Add(Crear("Túnel VPN activo", EstadoDiagnostico.Ok, $"{tunelUp.NombreInterfaz} RUNNING", ""));
            var firewall = GestorFirewallVpn.EvaluarEstadoReglaIcmpHub();
            // The firewall rule produces an entry only when it is not Ok, so a healthy rule adds
            // nothing to the list.
            if (firewall.Estado != EstadoDiagnostico.Ok)
                lista.Add(Crear("Firewall ICMP VPN", firewall.Estado, firewall.Detalle, firewall.Accion));
        }

        // Only the first connected network with a virtual IP is used, even if several are
        // connected.
        var redConectada = cfg.Redes.FirstOrDefault(r => r.Conectada && !string.IsNullOrWhiteSpace(r.IpVirtual));
        if (redConectada is null)
            lista.Add(Crear("IP en adaptador (ipconfig)", EstadoDiagnostico.Aviso, "Sin red conectada", "Conecte una red"));
        else
        {
            var esperada = UtilidadesDireccionVpn.SoloHost(redConectada.IpVirtual);
            var real = UtilidadesDireccionVpn.LeerDesdeAdaptador(redConectada.NombreInterfaz);
            // An adapter that cannot be read is an Error; a readable adapter whose IP differs from
            // the configuration is only an Aviso.
            if (real is null)
                lista.Add(Crear("IP en adaptador (ipconfig)", EstadoDiagnostico.Error,
                    $"No aparece {redConectada.NombreInterfaz} en ipconfig",
                    "Verifique WireGuardTunnel$… RUNNING"));
            else
            {
                var ok = string.Equals(real.Value.Ip, esperada, StringComparison.OrdinalIgnoreCase);
                lista.Add(Crear("IP en adaptador (ipconfig)", ok ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso,
                    $"Adaptador={real.Value.Ip}, config={esperada}", ""));
            }
        }

        var url = GestorRedes.NormalizarUrlCoordinador(cfg.UrlCoordinador) ?? cfg.UrlCoordinador;
        // A blank URL is reported as an Aviso instead of attempting a probe that could not
        // succeed.
        if (!string.IsNullOrWhiteSpace(url))
        {
            try
            {
                var cliente = new ClienteCoordinador(url, "");
                var ok = await cliente.ProbarSaludAsync();
                lista.Add(Crear("Coordinador", ok ? EstadoDiagnostico.Ok : EstadoDiagnostico.Error,
                    ok ? $"{url}/salud OK" : "Sin respuesta", ""));
            }
            catch (Exception ex)
            {
                // Probe exceptions become an Error entry so the pings below still run.
                lista.Add(Crear("Coordinador", EstadoDiagnostico.Error, ex.Message, ""));
            }
        }
        else
            lista.Add(Crear("Coordinador", EstadoDiagnostico.Aviso, "URL no configurada", ""));

        if (redConectada is not null)
        {
            var ipLocal = UtilidadesDireccionVpn.SoloHost(redConectada.IpVirtual);
            // Pinging the local VPN address checks that the adapter answers ICMP on itself,
            // separately from reaching any other host.
            var pingPropio = await ServicioPruebasRed.ProbarPingAsync(ipLocal);
            lista.Add(Crear($"Ping IP local {ipLocal}",
                pingPropio.ok ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso,
                pingPropio.ok ? $"{pingPropio.latenciaMs} ms" : "Sin respuesta ICMP", ""));

            var destinoGateway = ResolverDestinoGateway(redConectada);
            // The gateway step is skipped when no destination can be resolved.
            if (!string.IsNullOrWhiteSpace(destinoGateway))
            {
                var pingRemoto = await ServicioPruebasRed.ProbarPingAsync(destinoGateway);
                lista.Add(Crear($"Ping gateway {destinoGateway}",
                    pingRemoto.ok ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso,
                    pingRemoto.ok ? $"{pingRemoto.latenciaMs} ms" : "Sin respuesta ICMP", ""));
            }
        }

        return lista;
    }

    private static string? ResolverDestinoGateway(ConexionRedGuardada red)
    {
        var wg = UtilidadesDireccionVpn.LeerDesdeAdaptador(red.NombreInterfaz);
        if (wg is not null && !string.IsNullOrWhiteSpace(wg.Value.Gateway) && wg.Value.Gateway != "—"
            && IPAddress.TryParse(wg.Value.Gateway, out _))
            return wg.Value.Gateway;

        if (!IPAddress.TryParse(UtilidadesDireccionVpn.SoloHost(red.IpVirtual), out var local))
            return null;

        var bytes = local.GetAddressBytes();
        // Index 3 is the fourth byte of the address bytes, which for an IPv4 address is the last
        // octet.
        bytes[3] = 1;
        return new IPAddress(bytes).ToString();
    }

    private static ResultadoPruebaInstalacion Crear(string nombre, EstadoDiagnostico estado, string mensaje, string accion = "") =>
        new() { Nombre = nombre, Estado = estado, Mensaje = mensaje, Accion = accion };
}
