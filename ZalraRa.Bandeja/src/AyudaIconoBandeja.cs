/*
 * Picks tray icons from embedded resources to match the taskbar's light or dark theme plus a
 * status badge, and builds the colours and texts that describe the service and network state. Tray
 * icons are cached by theme, badge and small-icon width, under a lock, so repeated refreshes reuse
 * the same Icon objects. The badge ranks failure ("x") above warning ("alerta") above "ok".
 * Tooltip text combines peer counts from PeerMonitoreo with the service state, and asks
 * GestorServicioWindows for that state when the caller does not pass it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Bandeja;

public static class AyudaIconoBandeja
{
    /// <summary>
    /// Prepended to every file name to form the manifest resource name.
    /// </summary>
    private const string PrefijoRecurso = "ZalraRa.Iconos.";
    private const string ClaveTema = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    /// <summary>
    /// Keys look like "bandeja-oscuro-ok.ico|16". Cached icons are shared between callers, so
    /// disposing one would break later lookups. A missing resource caches the fallback icon, so it
    /// is never looked up again.
    /// </summary>
    private static readonly Dictionary<string, Icon?> _cacheBandeja = new();
    private static readonly object _bloqueo = new();

    /// <summary>
    /// Loaded at the file's native size and never cached, so each call returns a new Icon; the
    /// system fallback is cloned for the same reason.
    /// </summary>
    public static Icon ObtenerIconoMarca() =>
        CargarRecurso("ZalraRa.ico", Size.Empty)
        ?? (Icon)SystemIcons.Application.Clone();

    public static Icon ObtenerIcono(EstadoBandeja estado, EstadoServicioPersistente servicio) =>
        ObtenerIconoBandeja(Insignia(estado, servicio));

    /// <summary>Icono de bandeja con la insignia «ok».</summary>
    public static Icon ObtenerIconoNeutro() => ObtenerIconoBandeja("ok");

    private static Icon ObtenerIconoBandeja(string insignia)
    {
        // The theme is read on every call, so after a theme change the key differs and the
        // matching icon set is loaded.
        var fondo = BarraTareasClara() ? "claro" : "oscuro";
        var tam = SystemInformation.SmallIconSize;
        // The width is part of the key because the same resource can be needed at a new size after
        // a DPI change.
        var clave = $"bandeja-{fondo}-{insignia}.ico|{tam.Width}";

        lock (_bloqueo)
        {
            // Stored values are never null, because a failed load stores SystemIcons.Application,
            // so the null-forgiving operator holds.
            if (_cacheBandeja.TryGetValue(clave, out var enCache))
                return enCache!;

            var nombre = $"bandeja-{fondo}-{insignia}.ico";
            var icono = CargarRecurso(nombre, tam) ?? SystemIcons.Application;
            _cacheBandeja[clave] = icono;
            return icono;
        }
    }

    private static string Insignia(EstadoBandeja estado, EstadoServicioPersistente servicio)
    {
        // Checked first, so NoInstalado gives "x" even when the network state is Alcanzable.
        if (servicio == EstadoServicioPersistente.NoInstalado
            || estado == EstadoBandeja.SinConexion
            || estado == EstadoBandeja.Error)
            return "x";

        if (servicio == EstadoServicioPersistente.Detenido
            || estado == EstadoBandeja.TunelDetenido
            || estado == EstadoBandeja.LatidoSinTunel)
            return "alerta";

        return "ok";
    }

    private static bool BarraTareasClara()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ClaveTema);
            // A missing value, a non-int value or any value other than 1 counts as a dark taskbar.
            return key?.GetValue("SystemUsesLightTheme") is int v && v == 1;
        }
        catch
        {
            // Any registry error also falls back to the dark icon set.
            return false;
        }
    }

    private static Icon? CargarRecurso(string nombre, Size tam)
    {
        using var stream = typeof(AyudaIconoBandeja).Assembly.GetManifestResourceStream(PrefijoRecurso + nombre);
        // Returns null when there is no such resource. An empty size keeps the icon's default
        // size; otherwise the image closest to tam is used.
        return stream == null
            ? null
            : tam.IsEmpty ? new Icon(stream) : new Icon(stream, tam);
    }

    /// <summary>
    /// Always passes NoInstalado, so this overload always shows the "x" badge whatever the network
    /// state.
    /// </summary>
    public static Icon ObtenerIcono(EstadoBandeja estado) =>
        ObtenerIcono(estado, EstadoServicioPersistente.NoInstalado);

    /// <summary>
    /// Unknown values share the red used for NoInstalado.
    /// </summary>
    public static Color ColorSemaforo(EstadoServicioPersistente servicio) =>
        servicio switch
        {
            EstadoServicioPersistente.NoInstalado => Color.FromArgb(200, 60, 60),
            EstadoServicioPersistente.Detenido => Color.FromArgb(220, 170, 30),
            EstadoServicioPersistente.EnEjecucion => Color.FromArgb(40, 180, 70),
            _ => Color.FromArgb(200, 60, 60),
        };

    /// <summary>
    /// Unknown values read "No instalado", matching the red colour above.
    /// </summary>
    public static string TextoSemaforoServicio(EstadoServicioPersistente servicio) =>
        servicio switch
        {
            EstadoServicioPersistente.NoInstalado => "No instalado",
            EstadoServicioPersistente.Detenido => "Detenido",
            EstadoServicioPersistente.EnEjecucion => "En ejecución",
            _ => "No instalado",
        };

    public static string TextoMenuServicio(EstadoServicioPersistente servicio)
    {
        var texto = TextoSemaforoServicio(servicio);
        // For example, Detenido gives "● ZalraRaServicio: Detenido".
        return $"● ZalraRaServicio: {texto}";
    }

    public static string TextoTooltip(
        EstadoBandeja estado,
        IReadOnlyList<PeerMonitoreo> peers,
        EstadoServicioPersistente servicio)
    {
        var red = TextoTooltipRed(estado, peers);
        var svc = TextoSemaforoServicio(servicio);
        return $"{red}\nServicio: {svc}";
    }

    public static string TextoTooltip(EstadoBandeja estado, IReadOnlyList<PeerMonitoreo> peers) =>
        TextoTooltip(estado, peers, GestorServicioWindows.ConsultarEstado());

    private static string TextoTooltipRed(EstadoBandeja estado, IReadOnlyList<PeerMonitoreo> peers)
    {
        // The local peer is left out of every count below.
        var remotos = peers.Where(p => !p.EsPropio).ToList();
        var reales = remotos.Count(p => p.EnLineaReal);
        // Peers the coordinator sees as online that are not reachable directly, i.e. a heartbeat
        // without a working tunnel.
        var soloLatido = remotos.Count(p => p.EnLineaCoordinador && !p.EnLineaReal);
        var okServicio = remotos.Count(p => p.AlgunServicioOk);

        // Only some states show a count; states not listed, such as SinConexion, fall through to
        // "Desconectado".
        return estado switch
        {
            EstadoBandeja.Alcanzable => $"ZalraRa — Servicios OK ({okServicio})",
            EstadoBandeja.PeersEnLinea => $"ZalraRa — {reales} peer(s), ping OK",
            EstadoBandeja.TunelActivo => "ZalraRa — Túnel activo",
            EstadoBandeja.TunelDetenido => "ZalraRa — Túnel detenido (reconectar)",
            EstadoBandeja.LatidoSinTunel => $"ZalraRa — {soloLatido} latido(s) sin VPN",
            EstadoBandeja.Error => "ZalraRa — Error",
            _ => "ZalraRa — Desconectado",
        };
    }
}
