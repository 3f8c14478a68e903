/*
 * Three WinForms controls draw themselves in flat dark colors, with text placed by TextRenderer.
 * The button and checkbox repaint fully in OnPaint. The combo box lets the native control paint
 * first, then covers its client area after paint and print messages. The checkbox takes its border
 * and tick colors from MainForm.Muted and MainForm.Gold.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TimeReader
{
    public sealed class DarkButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Disabled buttons ignore BackColor and ForeColor and use fixed fill and text colors.
            Color fill = Enabled ? BackColor : Color.FromArgb(39, 43, 51);
            using (SolidBrush b = new SolidBrush(fill))
                e.Graphics.FillRectangle(b, ClientRectangle);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(145, 153, 166), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The focus rectangle is inset 4 px on each side, so a 100x30 button gets a 92x22
            // rectangle at (4,4).
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, Width - 8, Height - 8));
        }
    }

    public sealed class DarkCheckBox : CheckBox
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // The 14 px box is centered vertically: for Height 24, its top is at y=5.
            Rectangle box = new Rectangle(0, (Height - 14) / 2, 14, 14);
            using (Pen p = new Pen(MainForm.Muted))
                e.Graphics.DrawRectangle(p, box);
            if (Checked)
                TextRenderer.DrawText(e.Graphics, "✓", Font, box, MainForm.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The label starts at x=22, leaving an 8 px gap after the box.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(22, 0, Width - 22, Height), ForeColor, TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);   // checkbox focus = its own rectangle
        }
    }

    public sealed class DarkComboBox : ComboBox
    {
        protected override void WndProc(ref Message m)
        {
            // The native painting runs first, so the overlay below is drawn on top of it.
            base.WndProc(ref m);
            if (m.Msg == 0x000F || m.Msg == 0x0317 || m.Msg == 0x0318)   // WM_PAINT, WM_PRINT, WM_PRINTCLIENT
            {
                // WM_PAINT, or a print message with no device context, draws on the window itself;
                // otherwise drawing goes to the device context passed in WParam.
                using (Graphics g = m.Msg == 0x000F || m.WParam == IntPtr.Zero ? Graphics.FromHwnd(Handle) : Graphics.FromHdc(m.WParam))
                {
                    using (SolidBrush b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);
                    using (Pen p = new Pen(Color.FromArgb(67, 76, 92))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                    // The text width stops 30 px short of the right edge, which keeps it clear of
                    // the arrow.
                    TextRenderer.DrawText(g, GetItemText(SelectedItem), Font, new Rectangle(7, 0, Width - 30, Height), ForeColor, TextFormatFlags.VerticalCenter);
                    // The arrow is an 8 px wide downward triangle centered at Width-13, running
                    // from Height/2-2 to Height/2+3.
                    using (SolidBrush b = new SolidBrush(ForeColor)) g.FillPolygon(b, new[] { new Point(Width - 17, Height / 2 - 2), new Point(Width - 9, Height / 2 - 2), new Point(Width - 13, Height / 2 + 3) });
                }
            }
        }
    }
}
