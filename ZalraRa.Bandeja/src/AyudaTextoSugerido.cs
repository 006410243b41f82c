namespace ZalraRa.Bandeja;

/// <summary>
/// net48 has no TextBox.PlaceholderText: this extension property shows the hint as a grey label
/// inside the box while it is empty, so Text still returns only what the user typed.
/// </summary>
internal static class AyudaTextoSugerido
{
    private const string NombreEtiqueta = "lblTextoSugerido";

    extension(TextBox caja)
    {
        public string PlaceholderText
        {
            get => caja.Controls[NombreEtiqueta]?.Text ?? "";
            set
            {
                var etiqueta = caja.Controls[NombreEtiqueta];
                if (etiqueta == null)
                {
                    etiqueta = new Label
                    {
                        Name = NombreEtiqueta,
                        AutoSize = true,
                        Location = new Point(1, 1),
                        ForeColor = SystemColors.GrayText,
                        BackColor = caja.BackColor,
                        Cursor = Cursors.IBeam,
                    };
                    etiqueta.Click += (_, _) => caja.Focus();
                    caja.TextChanged += (_, _) => etiqueta.Visible = caja.TextLength == 0;
                    caja.Controls.Add(etiqueta);
                }
                etiqueta.Text = value;
                etiqueta.Visible = caja.TextLength == 0;
            }
        }
    }
}
