// Stand-in for the framework's TaskDialog, which Mono's WinForms lacks.
// Only the members the tray calls: a modal form with the heading, the text, the command-link
// buttons, the verification check box and Cancel; it returns the button clicked.

namespace System.Windows.Forms;

// Inside System.Windows.Forms, a bare Size would bind to System.Windows.Size.
using Size = System.Drawing.Size;

public enum TaskDialogStartupLocation
{
    CenterScreen,
    CenterOwner,
}

public sealed class TaskDialogIcon
{
    internal Func<Icon> Icono { get; }

    private TaskDialogIcon(Func<Icon> icono) => Icono = icono;

    /// <summary>
    /// This stub shows the plain system warning icon with no coloured bar, unlike the framework,
    /// whose ShieldWarningYellowBar shows a shield with a yellow band behind the heading.
    /// </summary>
    public static TaskDialogIcon ShieldWarningYellowBar { get; } = new(() => SystemIcons.Warning);
}

public class TaskDialogButton
{
    internal TaskDialogButton(string text) => Text = text;

    public string Text { get; }

    /// <summary>Returned as well when the dialog is closed with Escape or the window's close box.</summary>
    public static TaskDialogButton Cancel { get; } = new("Cancelar");
}

public sealed class TaskDialogCommandLinkButton : TaskDialogButton
{
    public TaskDialogCommandLinkButton(string text, string? descriptionText = null, bool enabled = true, bool allowCloseDialog = true)
        : base(text)
    {
        DescriptionText = descriptionText;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public string? DescriptionText { get; }
    public bool Enabled { get; }
    public bool AllowCloseDialog { get; }
    /// <summary>
    /// Stored but never read by this stub, so command links get no shield; the framework's
    /// TaskDialogCommandLinkButton draws the elevation shield when ShowShieldIcon is set.
    /// </summary>
    public bool ShowShieldIcon { get; set; }
}

public sealed class TaskDialogVerificationCheckBox
{
    public TaskDialogVerificationCheckBox(string text, bool isChecked = false)
    {
        Text = text;
        Checked = isChecked;
    }

    public string Text { get; }
    public bool Checked { get; set; }
}

public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
    public TaskDialogVerificationCheckBox? Verification { get; set; }
    public bool AllowCancel { get; set; }
}

public static class TaskDialog
{
    public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
        => ShowDialog(null, page, startupLocation);

    public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        TaskDialogButton resultado = TaskDialogButton.Cancel;
        var pulsado = false;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = owner == null,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
            StartPosition = owner != null && startupLocation == TaskDialogStartupLocation.CenterOwner
                ? FormStartPosition.CenterParent
                : FormStartPosition.CenterScreen,
        };
        var tabla = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        form.Controls.Add(tabla);

        void Fila(Control control)
        {
            tabla.Controls.Add(control, 1, tabla.RowCount++);
        }

        if (page.Icon != null)
            tabla.Controls.Add(new PictureBox { Image = page.Icon.Icono().ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(0, 0, 10, 0) }, 0, 0);
        if (!string.IsNullOrEmpty(page.Heading))
            Fila(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(420, 0), Font = new Font(form.Font.FontFamily, form.Font.Size * 1.25f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) });
        if (!string.IsNullOrEmpty(page.Text))
            Fila(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 8) });

        var pie = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 8, 0, 0) };
        foreach (var boton in page.Buttons)
        {
            var enlace = boton as TaskDialogCommandLinkButton;
            var control = new Button
            {
                Text = enlace?.DescriptionText is { Length: > 0 } d ? boton.Text + "\n" + d : boton.Text,
                Enabled = enlace?.Enabled ?? true,
                AutoSize = true,
                TextAlign = enlace != null ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter,
                MinimumSize = enlace != null ? new Size(420, 46) : Size.Empty,
            };
            control.Click += (_, _) =>
            {
                resultado = boton;
                pulsado = true;
                if (enlace?.AllowCloseDialog ?? true)
                    form.Close();
            };
            if (enlace != null)
                Fila(control);
            else
                pie.Controls.Add(control);
            if (boton == TaskDialogButton.Cancel)
                form.CancelButton = control;
            if (boton == page.DefaultButton)
                form.AcceptButton = control;
        }

        CheckBox? casilla = null;
        if (page.Verification != null)
        {
            casilla = new CheckBox { Text = page.Verification.Text, Checked = page.Verification.Checked, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            pie.Controls.Add(casilla);
        }
        Fila(pie);

        // The close box and Escape end as Cancel; without AllowCancel they are refused until a button is clicked.
        form.FormClosing += (_, e) =>
        {
            if (!pulsado && !page.AllowCancel && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
        };
        form.Shown += (_, _) => (form.AcceptButton as Control)?.Focus();

        form.ShowDialog(owner);
        // The box's state is copied back to the page only after the form closes, unlike the
        // framework, which updates Verification.Checked while the dialog is open.
        if (casilla != null)
            page.Verification!.Checked = casilla.Checked;
        return resultado;
    }
}
