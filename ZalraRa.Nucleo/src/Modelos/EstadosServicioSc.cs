/*
 * Holds the service-control view of a Windows service and of a tunnel service built on it, and
 * turns each into one log line. Describir takes the service part from ResumenInstalacionEjecucion
 * and adds the .conf state and any Win32 exit code.
 */
namespace ZalraRa.Nucleo.Modelos;

/// <summary>Estado mínimo para diagnóstico y agente de túnel.</summary>
public sealed class EstadoServicioSc
{
    public string NombreServicio { get; set; } = "";
    public bool Instalado { get; set; }
    public bool Corriendo { get; set; }
    public string EstadoTexto { get; set; } = "UNKNOWN";
    public string? BinPath { get; set; }
    public string? Win32ExitCode { get; set; }
    public string? ServiceExitCode { get; set; }

    /// <summary>
    /// Instalado is checked first, so Corriendo is ignored for a service that is not installed. For
    /// example, Instalado true, Corriendo false and EstadoTexto "STOPPED" give "instalado,
    /// STOPPED".
    /// </summary>
    public string ResumenInstalacionEjecucion()
    {
        if (!Instalado)
            return "no instalado";
        if (!Corriendo)
            return "instalado, " + EstadoTexto;
        return "instalado, RUNNING";
    }
}

public sealed class EstadoTunelInstallService
{
    public string NombreInterfaz { get; set; } = "";
    public bool ConfExiste { get; set; }
    public string? RutaConf { get; set; }
    public EstadoServicioSc Servicio { get; set; } = new();

    public string Describir()
    {
        var conf = ConfExiste ? $"conf OK ({RutaConf})" : "sin .conf";
        var codigoWin32 = "";
        // The Win32 code is appended only when it is not blank. For example, with nothing
        // installed and no .conf, the result is "installtunnelservice: no instalado; sin .conf".
        if (!string.IsNullOrWhiteSpace(Servicio.Win32ExitCode))
            codigoWin32 = "; " + Servicio.Win32ExitCode;
        return $"installtunnelservice: {Servicio.ResumenInstalacionEjecucion()}; {conf}{codigoWin32}";
    }
}
