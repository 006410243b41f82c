using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Bandeja;
 
/// <summary>
/// Paleta y helpers de estilo compartidos por la aplicación Windows Forms.
/// Mantiene un look cohesivo sin requerir librerías de UI externas.
/// </summary>
public static class EstiloVisual
{
    public static readonly Color Primario = Color.FromArgb(45, 108, 223);
    public static readonly Color PrimarioOscuro = Color.FromArgb(31, 90, 197);
    public static readonly Color Fondo = Color.FromArgb(245, 247, 251);
    public static readonly Color FondoTarjeta = Color.White;
    public static readonly Color Texto = Color.FromArgb(13, 27, 42);
    public static readonly Color TextoClaro = Color.White;
    public static readonly Color Borde = Color.FromArgb(215, 222, 234);
    public static readonly Color EncabezadoGrid = Color.FromArgb(238, 243, 249);
    public static readonly Color FilaAlterna = Color.FromArgb(245, 247, 251);
    public static readonly Color Seleccion = Color.FromArgb(210, 225, 248);
    public static readonly Color Ok = Color.FromArgb(30, 140, 70);
    public static readonly Color Aviso = Color.FromArgb(210, 130, 20);
    public static readonly Color Error = Color.FromArgb(190, 50, 50);

    public static readonly Font FuenteNormal = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
    public static readonly Font FuenteTitulo = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point);
    public static readonly Font FuenteSubtitulo = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

    public const int AlturaEncabezado = 64;
 
    public static void AplicarFormulario(Form formulario)
    {
        formulario.BackColor = Fondo;
        formulario.Font = FuenteNormal;
        formulario.ForeColor = Texto;
    }
 
    public static void AplicarBotonPrimario(Button boton)
    {
        boton.BackColor = Primario;
        boton.ForeColor = TextoClaro;
        boton.FlatStyle = FlatStyle.Flat;
        boton.FlatAppearance.BorderSize = 0;
        boton.Cursor = Cursors.Hand;
        boton.UseVisualStyleBackColor = false;
    }
 
    public static void AplicarBotonSecundario(Button boton)
    {
        boton.BackColor = FondoTarjeta;
        boton.ForeColor = Texto;
        boton.FlatStyle = FlatStyle.Flat;
        boton.FlatAppearance.BorderColor = Borde;
        boton.FlatAppearance.BorderSize = 1;
        boton.Cursor = Cursors.Hand;
        boton.UseVisualStyleBackColor = false;
    }
 
    public static Color ColorEstado(TipoMensajeEstado tipo) => tipo switch
    {
        TipoMensajeEstado.Ok => Ok,
        TipoMensajeEstado.Aviso => Aviso,
        TipoMensajeEstado.Error => Error,
        _ => Texto
    };

    /// <summary>
    /// Color de fondo para la fila de monitoreo según el resultado de pings y servicios.
    /// </summary>
    public static Color ColorParaPeer(PeerMonitoreo peer)
    {
        // Checks run in priority order and the first match wins: own machine, then any service
        // reachable, then ping only, then seen only by the coordinator, else gray. A peer with a
        // working service is green even when its ping fails.
        if (peer.EsPropio)
            return Color.FromArgb(25, 70, 150); // azul — este equipo
        if (peer.AlgunServicioOk)
            return Ok; // verde
        if (peer.Ping == EstadoPrueba.Ok)
            return Color.FromArgb(35, 120, 65); // verde agua — solo responde el ping por LAN
        // The Ping check here always holds, because the Ok case already returned above; only
        // EnLineaCoordinador decides this branch.
        if (peer.EnLineaCoordinador && peer.Ping != EstadoPrueba.Ok)
            return Aviso; // ámbar — coordinador lo ve pero este equipo no le llega por LAN
        return Color.Gray;
    }

    /// <summary>Ícono unificado por estado de prueba (las columnas ya indican qué se prueba).</summary>
    public static string IconoPrueba(EstadoPrueba estado, bool esOkPreferido = true)
    {
        // The esOkPreferido argument is never read, so every caller gets the same icon for a given
        // state whatever it passes.
        return estado switch
        {
            EstadoPrueba.Ok => "✓",
            EstadoPrueba.Fallo => "✗",
            EstadoPrueba.Probando => "…",
            _ => "—"
        };
    }

    /// <summary>Texto compacto de la celda de ping para la grilla.</summary>
    public static string TextoCeldaPing(PeerMonitoreo peer)
    {
        var icono = IconoPrueba(peer.Ping);
        // Only the Ok case shows LatenciaMs; for Fallo and Probando the latency value is ignored,
        // so a stale number from an earlier probe never appears.
        return peer.Ping switch
        {
            EstadoPrueba.Ok => $"{icono} {peer.LatenciaMs} ms",
            EstadoPrueba.Fallo => $"{icono} Sin respuesta",
            EstadoPrueba.Probando => $"{icono} …",
            _ => icono
        };
    }

    /// <summary>Texto compacto de la celda de servicios (ícono, etiqueta y puerto de cada uno).</summary>
    public static string TextoCeldaServicios(PeerMonitoreo peer)
    {
        // An empty service list yields a single dash, matching the icon IconoPrueba gives an
        // unknown state, so the cell never stays blank.
        if (peer.Servicios.Count == 0)
            return "—";

        var partes = new List<string>();
        foreach (var servicio in peer.Servicios)
        {
            var icono = IconoPrueba(servicio.Estado);
            partes.Add($"{icono} {servicio.Etiqueta} {servicio.Puerto}");
        }

        // Example: two services give "✓ Web 80 · ✗ SQL 1433", with each entry as icon, label and
        // port.
        return string.Join(" · ", partes);
    }

    /// <summary>Detalle completo por servicio (tooltip sobre la celda).</summary>
    public static string TooltipServicios(PeerMonitoreo peer)
    {
        if (peer.Servicios.Count == 0)
            return "Sin servicios configurados";

        // Select is lazy, so the lines are built only when string.Join below enumerates them.
        var lineas = peer.Servicios.Select(s =>
        {
            var estado = s.Estado switch
            {
                EstadoPrueba.Ok => "OK",
                EstadoPrueba.Fallo => string.IsNullOrWhiteSpace(s.DetalleError) ? "Fallo" : s.DetalleError,
                EstadoPrueba.Probando => "Probando…",
                _ => "Sin probar"
            };
            return $"{s.Etiqueta} ({s.Puerto}): {estado}";
        });
        return string.Join("\n", lineas);
    }

    /// <summary>
    /// Aplica un look moderno a un DataGridView: encabezados en tono claro sin resaltado de selección
    /// y filas alternas sutiles.
    /// </summary>
    public static void AplicarEstiloGrid(DataGridView grid, bool filasDelgadas = false)
    {
        grid.BackgroundColor = FondoTarjeta;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Borde;
        // Without this the column header style colours are ignored and the system theme draws the
        // headers.
        grid.EnableHeadersVisualStyles = false;
 
        grid.ColumnHeadersDefaultCellStyle.BackColor = EncabezadoGrid;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Texto;
        // Each call builds new Font objects for the grid, and the thin-row branch replaces this
        // one again; shared fonts are not reused here.
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = EncabezadoGrid; // elimina el "Azul" en el header
        // Thin mode uses 24 px headers and 22 px rows; normal mode uses 32 and 28.
        grid.ColumnHeadersHeight = filasDelgadas ? 24 : 32;

        grid.RowTemplate.Height = filasDelgadas ? 22 : 28;
        // Autosizing is turned off so the row template height above is not recalculated from the
        // content.
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

        grid.AlternatingRowsDefaultCellStyle.BackColor = FilaAlterna;
        grid.DefaultCellStyle.BackColor = FondoTarjeta;
        grid.DefaultCellStyle.ForeColor = Texto;
        grid.DefaultCellStyle.SelectionBackColor = Seleccion;
        grid.DefaultCellStyle.SelectionForeColor = Texto;
        if (filasDelgadas)
        {
            grid.DefaultCellStyle.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
            grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold, GraphicsUnit.Point);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        }
    }

    /// <summary>Centra encabezado y texto de las columnas de servicio.</summary>
    public static void CentrarColumnasPrueba(DataGridView grid, params DataGridViewColumn[] columnas)
    {
        // The grid argument is not used; only the columns passed in are changed. An empty column
        // list changes nothing.
        foreach (var columna in columnas)
        {
            columna.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            columna.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }
    }

    /// <summary>
    /// Reubica los botones producidos por el diseñador sobre una tira inferior (FlowLayoutPanel)
    /// dentro de un panel de pie, junto con el resumen, y coloca la lista en un panel de contenido.
    /// </summary>
    public static void ConfigurarListaConPie(Form formulario, ListView lista, Label resumen, params Button[] botones)
    {
        var panelPie = new Panel
        {
            Name = "panelPieDialogo",
            Dock = DockStyle.Bottom,
            Height = 72,
            Padding = new Padding(12, 4, 12, 8),
            BackColor = Fondo
        };

        var filaBotones = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 32,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = false,
            BackColor = Fondo,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };

        foreach (var boton in botones)
        {
            // Each button is removed from the form before it is added to the strip, so it ends up
            // in only one parent. The order of addition decides its place from the right edge,
            // because the strip flows right to left.
            formulario.Controls.Remove(boton);
            // Anchor is cleared because placement now comes from the flow layout and not from the
            // form edges.
            boton.Anchor = AnchorStyles.None;
            boton.Margin = new Padding(6, 0, 0, 0);
            filaBotones.Controls.Add(boton);
        }

        // The summary label docks at the top of the 72 px footer, while the 32 px button strip
        // docks at its bottom.
        formulario.Controls.Remove(resumen);
        resumen.Dock = DockStyle.Top;
        resumen.Height = 24;
        resumen.TextAlign = ContentAlignment.MiddleLeft;

        panelPie.Controls.Add(filaBotones);
        panelPie.Controls.Add(resumen);

        var panelAreaLista = new Panel
        {
            Name = "panelAreaLista",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 12, 12, 4),
            BackColor = Fondo
        };
        // The list leaves the form and fills the padded content panel, which leaves a 12 px margin
        // on three sides.
        formulario.Controls.Remove(lista);
        lista.Dock = DockStyle.Fill;
        panelAreaLista.Controls.Add(lista);

        // Orden de docking: WinForms acomoda primero los últimos controles agregados.
        // Agregamos primero Fill y luego Bottom para que el pie se reserve abajo y la lista ocupe el resto.
        formulario.Controls.Add(panelAreaLista);
        // Adding the footer last keeps it docked at the bottom.
        formulario.Controls.Add(panelPie);
    }

    /// <summary>
    /// Inserta un encabezado de tarjeta en la parte superior del formulario, reubicando los controles existentes
    /// dentro de un panel de contenido para no romper el Dock/Anchor original de cada uno.
    /// </summary>
    public static PanelEncabezado AgregarEncabezado(Form formulario, string titulo, string subtitulo)
    {
        var encabezado = new PanelEncabezado();
        encabezado.Configurar(titulo, subtitulo);
        encabezado.Height = AlturaEncabezado;

        // Mover los controles existentes a un panel contenedor, dejando el encabezado arriba.
        var existentes = formulario.Controls.Cast<Control>().ToArray();
        var contenido = new Panel
        {
            Name = "panelContenidoEncabezado",
            Dock = DockStyle.Fill,
            BackColor = Fondo
        };
        // Layout is suspended so the moves do not trigger a relayout for every control.
        formulario.SuspendLayout();
        foreach (var control in existentes)
        {
            formulario.Controls.Remove(control);
            contenido.Controls.Add(control);
        }
        formulario.Controls.Add(contenido);
        // The header is added after the content panel, so it is the one docked at the top and the
        // Fill panel takes what remains.
        formulario.Controls.Add(encabezado);

        // Compensar la altura del encabezado para que el contenido no quede recortado.
        formulario.ClientSize = new Size(formulario.ClientSize.Width, formulario.ClientSize.Height + AlturaEncabezado);
        // A minimum height of zero means there is no limit, so it is left alone; any set minimum
        // is raised by the same 64 px so it can still hold the content.
        if (formulario.MinimumSize.Height > 0)
        {
            formulario.MinimumSize = new Size(formulario.MinimumSize.Width, formulario.MinimumSize.Height + AlturaEncabezado);
        }
        formulario.ResumeLayout(true);

        return encabezado;
    }

    /// <summary>
    /// Any diagnostic state other than Ok or Aviso, including values added later, maps to the Error
    /// colour.
    /// </summary>
    public static Color ColorDiagnostico(EstadoDiagnostico estado) => estado switch
    {
        EstadoDiagnostico.Ok => Ok,
        EstadoDiagnostico.Aviso => Aviso,
        _ => Error
    };
}
