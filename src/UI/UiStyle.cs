/*
 * Shared WinForms styling: palette properties that fall back to system colours under high
 * contrast, factories for fonts, buttons and labels, a rounded-rectangle path builder and a DWM
 * call for rounded window corners. Colours are looked up on each read, so a high-contrast switch
 * affects only controls created or repainted afterwards. SurfacePanel uses the same palette to
 * paint a bordered card.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using OneNoteSearch.Localization;

namespace OneNoteSearch.UI
{
    internal static class UiStyle
    {
        /// <summary>
        /// Each getter checks SystemInformation.HighContrast on every call; nothing is cached.
        /// </summary>
        internal static Color Canvas { get { return SystemInformation.HighContrast ? SystemColors.Control : Color.FromArgb(246, 247, 251); } }
        internal static Color Surface { get { return SystemInformation.HighContrast ? SystemColors.Window : Color.White; } }
        internal static Color Ink { get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(34, 38, 52); } }
        internal static Color Muted { get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(108, 114, 132); } }
        internal static Color Accent { get { return SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(111, 76, 195); } }
        internal static Color Tint { get { return SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(241, 236, 252); } }
        internal static Color Line { get { return SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(229, 231, 239); } }
        /// <summary>
        /// Returns the English text only when the current language is exactly "en"; any other value
        /// gets the first argument.
        /// </summary>
        internal static string Text(string zh, string en) { return LocalizationManager.CurrentLanguage == "en" ? en : zh; }
        /// <summary>
        /// Returns a new Font on every call, which the caller then owns and must dispose.
        /// </summary>
        internal static Font Font(float size = 10f, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style); }

        internal static Button Button(string text, bool primary = false)
        {
            // UseMnemonic is off so an '&' in the text shows literally; the primary hover colour
            // is a fixed darker accent even under high contrast.
            return new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(86, 36),
                Padding = new Padding(14, 5, 14, 5),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Surface,
                ForeColor = primary ? Color.White : Ink,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 10, 8),
                FlatAppearance = { BorderColor = primary ? Accent : Line, MouseOverBackColor = primary ? Color.FromArgb(94, 60, 174) : Tint },
            };
        }

        /// <summary>
        /// Labels also turn off mnemonics and use a bottom margin of 10 to space stacked rows.
        /// </summary>
        internal static Label Label(string text, float size = 10f, bool bold = false)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Ink,
                UseMnemonic = false,
                Font = Font(size, bold ? FontStyle.Bold : FontStyle.Regular),
                Margin = new Padding(0, 0, 0, 10),
            };
        }

        /// <summary>
        /// The caller owns and disposes the returned path.
        /// </summary>
        internal static GraphicsPath Rounded(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            // d is the corner diameter, at least 2 so a radius of 0 still gives valid arcs; radius
            // 8 makes 16-pixel corner squares.
            int d = Math.Max(2, radius * 2);
            // Arcs run clockwise from the top-left corner, and CloseFigure joins the last one back
            // to the first.
            path.AddArc(rect.Left, rect.Top, d, d, 180, 90f);
            path.AddArc(rect.Right - d, rect.Top, d, d, 270, 90f);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0, 90f);
            path.AddArc(rect.Left, rect.Bottom - d, d, d, 90, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Reading Handle creates the window handle if needed; the call's return code is ignored,
        /// and a missing DLL or entry point is swallowed so the window keeps square corners.
        /// </summary>
        internal static void RoundWindow(Form window)
        {
            try
            {
                int pref = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(window.Handle, 33, ref pref, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    }

    // White card with a thin border line.
    internal sealed class SurfacePanel : Panel
    {
        internal SurfacePanel()
        {
            // Double buffering avoids flicker when the border is redrawn on resize. ResizeRedraw
            // repaints the whole card then, so the old right and bottom lines do not stay behind.
            DoubleBuffered = true;
            // Also sets the card's surface colour and a 20-pixel inner padding.
            ResizeRedraw = true;
            BackColor = UiStyle.Surface;
            Padding = new Padding(20);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the one-pixel pen inside the client area, since
            // DrawRectangle extends one pixel right and down.
            using (var pen = new Pen(UiStyle.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
