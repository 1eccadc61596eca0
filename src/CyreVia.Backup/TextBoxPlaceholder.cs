using System.Drawing;
using System.Windows.Forms;

namespace CyreVia.Backup;

/// <summary>
/// net48's TextBox has no PlaceholderText: this shows the hint as a grey label inside the box
/// while the box is empty and has no focus, as the newer property does.
/// </summary>
internal static class TextBoxPlaceholder
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                var hint = new Label { Text = value, AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                void Refresh()
                {
                    hint.BackColor = box.BackColor;
                    hint.Visible = box.TextLength == 0 && !box.Focused;
                }

                hint.MouseDown += (_, _) => box.Focus();
                box.TextChanged += (_, _) => Refresh();
                box.GotFocus += (_, _) => Refresh();
                box.LostFocus += (_, _) => Refresh();
                box.BackColorChanged += (_, _) => Refresh();
                box.Controls.Add(hint);
                Refresh();
            }
        }
    }
}
