/*
 * Runs quick reachability checks against a peer's virtual IP. One opens an interactive ping
 * console, one does a single ICMP ping that reports latency, and one tries a TCP connect to a
 * port. The ping console and the ICMP check both reject anything that does not parse as an IP
 * address before doing network work. The two async checks share the 4000 ms limit, and all three
 * report failure through their return value rather than by throwing.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalraRa.Nucleo.Servicios
{
    /// <summary>Pruebas rápidas de red hacia IPs virtuales de otros peers WireGuard.</summary>
    public static class ServicioPruebasRed
    {
        /// <summary>
        /// Used as the ICMP timeout and as the TCP connect deadline.
        /// </summary>
        private const int TimeoutMs = 4000;

        /// <summary>Abre cmd.exe con ping a la IP virtual y pausa para leer la salida.</summary>
        public static bool AbrirPingEnConsola(string ipVirtual)
        {
            if (string.IsNullOrWhiteSpace(ipVirtual))
                return false;
            // Only a parsed IP literal reaches the command line built below, so hostnames or text
            // carrying extra arguments are refused.
            if (!System.Net.IPAddress.TryParse(ipVirtual.Trim(), out _))
                return false;

            var destino = ipVirtual.Trim();
            try
            {
                // Falls back to plain "cmd.exe" when COMSPEC is unset or blank.
                var comspec = Environment.GetEnvironmentVariable("COMSPEC");
                if (string.IsNullOrWhiteSpace(comspec))
                    comspec = "cmd.exe";

                // /k keeps the console window open after ping ends, so the user can read the
                // output.
                var args = "/k ping " + destino;
                if (Process.Start(new ProcessStartInfo
                {
                    FileName = comspec,
                    Arguments = args,
                    UseShellExecute = true,
                }) != null)
                {
                    RegistroLogZalraRa.Info("PruebaRed", "Consola ping abierta hacia " + destino);
                    return true;
                }
            }
            catch (Exception ex)
            {
                RegistroLogZalraRa.Aviso("PruebaRed", "Abrir consola ping hacia " + destino + ": " + ex.Message);
            }

            return false;
        }

        public static async Task<(bool ok, int latenciaMs, string mensajeError)> ProbarPingAsync(string ipVirtual)
        {
            if (string.IsNullOrWhiteSpace(ipVirtual))
                return (false, 0, "IP vacía");
            if (!System.Net.IPAddress.TryParse(ipVirtual.Trim(), out var ip))
                return (false, 0, "IP inválida");

            try
            {
                using var ping = new Ping();
                // Timeouts and unreachable hosts come back as a non-Success status, not as an
                // exception, and are logged at Info level.
                var reply = await ping.SendPingAsync(ip, TimeoutMs);
                if (reply.Status == IPStatus.Success)
                    return (true, (int)reply.RoundtripTime, "");
                RegistroLogZalraRa.Info("PruebaRed", $"Ping a {ipVirtual}: {reply.Status}");
                return (false, 0, reply.Status.ToString());
            }
            catch (Exception ex)
            {
                RegistroLogZalraRa.Aviso("PruebaRed", "Ping a " + ipVirtual + ": " + ex.Message);
                return (false, 0, ex.Message);
            }
        }

        public static async Task<bool> ProbarPuertoTcpAsync(string ipVirtual, int puerto)
        {
            if (string.IsNullOrWhiteSpace(ipVirtual))
                return false;

            try
            {
                using var tcp = new TcpClient();
                var tarea = tcp.ConnectAsync(ipVirtual, puerto);
                // A refused connection completes the connect task faulted. WhenAny does not
                // rethrow that fault, so the result is decided by tcp.Connected. When the delay
                // wins, the method returns false without waiting for the connect.
                var completada = await Task.WhenAny(tarea, Task.Delay(TimeoutMs));
                if (completada != tarea)
                    return false;
                return tcp.Connected;
            }
            catch
            {
                return false;
            }
        }
    }
}
