/*
 * Checks the tray's main window and its dialogs in-process, then starts the tray executable under
 * mono as a separate process. The window check collects the tab titles. Each dialog is shown,
 * given time to process messages, checked for visibility and child controls, then closed and
 * disposed. The child process must still be running after a fixed wait, and the log must hold its
 * startup line.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;
using ZalraRa.Bandeja;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Pruebas;

// La bandeja: ventana principal con sus pestañas, arranque del exe y cada diálogo que abre.
public class PruebasBandeja
{
    [Fact]
    public void VentanaPrincipalArrancaYSusDialogosSeMuestran()
    {
        Entorno.Reiniciar();
        using (var form = new FormPrincipal(false, true))
        {
            var pestañas = form.Controls.Find("tabPrincipal", true).OfType<TabControl>().Single()
                .TabPages.Cast<TabPage>().Select(t => t.Text).ToList();
            // Subset lets the window have extra tabs; only these three titles must be present.
            Assert.Subset(new HashSet<string>(pestañas), new HashSet<string> { "Equipos", "Conexión VPN", "Sistema" });
        }
        var gestor = new GestorRedes();
        var dialogos = new Form[]
        {
            new DialogoClaveAdmin("Clave de configuración local", "Ingresa la clave"),
            new DialogoConfiguracionHub(gestor, gestor.Configuracion.Hub),
            new DialogoAltaEstacionHub(new GestorInventarioHub(gestor), "PC-1"),
            new DialogoExportarConfEstacion("PC-1", new GestorExportacionConfHub.DatosExportacion { ConfCliente = "[Interface]" }),
            new DialogoEditarAliasEstacion("PC-1", "Caja"),
            new DialogoConfiguracionSshVps(gestor),
            new DialogoDiagnostico(gestor, () => ""),
            new DialogoPruebasRapidas(gestor),
            new DialogoFirewallLocal(),
        };
        // Servicios de estación carga del coordinador al mostrarse y avisa con un MessageBox modal si falla.
        using (var servicios = new DialogoServiciosEstacion(gestor, "e1", "PC-1", "127.50.1.2"))
            Assert.NotEmpty(servicios.Controls);
        foreach (var d in dialogos)
        {
            d.Show();
            // Ten rounds of DoEvents with 20 ms sleeps (about 200 ms) let the messages queued by
            // Show run before Visible is checked.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(d.Visible, d.GetType().Name);
            Assert.NotEmpty(d.Controls);
            d.Close();
            d.Dispose();
        }

        // El arranque completo (con sus avisos modales) en su propio proceso bajo el mismo Xvfb.
        var psi = new ProcessStartInfo("mono", $"\"{Entorno.BandejaExe}\" --sin-actualizaciones") { UseShellExecute = false };
        using var p = Process.Start(psi)!;
        try
        {
            // A fixed 8000 ms wait; a process that exits earlier fails the next assertion.
            Thread.Sleep(8000);
            Assert.False(p.HasExited);
            Assert.Contains("Arranque Bandeja", File.ReadAllText(RegistroLogZalraRa.RutaArchivoLog()));
        }
        finally
        {
            // Runs even when an assertion throws, so the child process does not outlive the test.
            if (!p.HasExited) p.Kill();
        }
    }
}
