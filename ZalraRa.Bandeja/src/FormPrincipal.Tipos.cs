using System;
using System.Windows.Forms;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public partial class FormPrincipal : Form
{
    /// <summary>
    /// Wait between attempts to start the service.
    /// </summary>
    private static readonly TimeSpan IntervaloReintentoArranqueServicio = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How an available update is handled: announced, applied without prompting, or left to the
    /// user.
    /// </summary>
    private enum ModoFlujoActualizacion
    {
        Notificar,
        Silencioso,
        Manual,
    }

    private enum ModoPruebaPeer
    {
        /// <summary>Solo ping al peer configurado.</summary>
        SoloPing,
        /// <summary>Solo abrir SQL Server (no prueba ICMP).</summary>
        SoloSql,
        /// <summary>Ping y luego SQL.</summary>
        PingYSql,
    }
}
