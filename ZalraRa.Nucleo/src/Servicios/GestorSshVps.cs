/*
 * Adds or removes WireGuard peers on a remote server by running sudo scripts over a
 * password-authenticated SSH session. Each public method checks the credentials, quotes every
 * argument for the remote shell, and sends one command through `EjecutarComando`. That method
 * returns an (ok, detail) pair instead of throwing.
 */
using System;
using Renci.SshNet;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Alta/baja de peers en el VPS por SSH con usuario y contraseña.
/// El usuario remoto necesita sudo sin contraseña para los scripts ZalraRa.
/// </summary>
public static class GestorSshVps
{
    public static (bool ok, string detalle) EjecutarAgregarPeer(
        string host,
        string usuario,
        string clave,
        string nombre,
        string ipVpn,
        string clavePublica)
    {
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(clave))
            return (false, "Credenciales SSH incompletas.");

        var ipConMascara = ipVpn.Contains('/') ? ipVpn : ipVpn + "/32";
        var remoto = $"sudo /opt/ZalraRa/scripts/agregar-peer-vps.sh {EscaparShell(nombre)} {EscaparShell(ipConMascara)} {EscaparShell(clavePublica)}";
        return EjecutarComando(host, usuario, clave, remoto);
    }

    public static (bool ok, string detalle) EjecutarEliminarPeer(
        string host,
        string usuario,
        string clave,
        string clavePublica)
    {
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(clave))
            return (false, "Credenciales SSH incompletas.");

        var remoto = $"sudo /opt/ZalraRa/scripts/eliminar-peer-vps.sh {EscaparShell(clavePublica)}";
        return EjecutarComando(host, usuario, clave, remoto);
    }

    private static (bool ok, string detalle) EjecutarComando(string host, string usuario, string clave, string remoto)
    {
        try
        {
            using var cliente = new SshClient(host, usuario, clave);
            // Connection setup is limited to 20 s, and the remote command to 45 s.
            cliente.ConnectionInfo.Timeout = TimeSpan.FromSeconds(20);
            cliente.Connect();
            using var cmd = cliente.CreateCommand(remoto);
            cmd.CommandTimeout = TimeSpan.FromSeconds(45);
            var salida = cmd.Execute();
            var err = cmd.Error ?? "";
            // The detail prefers stdout and falls back to stderr. A non-zero exit with both empty
            // reports "SSH exit N".
            var detalle = string.IsNullOrWhiteSpace(salida) ? err.Trim() : salida.Trim();
            if (cmd.ExitStatus != 0)
            {
                if (string.IsNullOrWhiteSpace(detalle))
                    detalle = $"SSH exit {cmd.ExitStatus}";
                return (false, detalle);
            }

            return (true, detalle);
        }
        catch (Exception ex)
        {
            // Connection, authentication and timeout exceptions are logged, and their message
            // becomes the failure detail.
            RegistroLogZalraRa.Aviso("SSH", ex.Message);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen), so "a'b" becomes 'a'\''b' and stays one argument.
    /// </summary>
    private static string EscaparShell(string valor) =>
        "'" + valor.Replace("'", "'\\''") + "'";
}
