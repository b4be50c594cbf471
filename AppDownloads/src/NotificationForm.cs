/*
 * Shows a borderless, non-activating notification in the bottom-right corner of a work area, with
 * rounded corners and a close mark. It reports one choice through the supplied callback: true for
 * a click on the body, and false for a click in the top-right close box or when six seconds pass.
 * A guard flag ensures the callback runs at most once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Resources;

namespace App.Downloads {
    internal sealed class NotificationForm : Form {
        private readonly Timer life = new Timer(); private readonly Action<bool> choose; private readonly string title; private bool handled, pressed; private readonly DateTime started = DateTime.UtcNow;
        internal NotificationForm(string message, Rectangle workArea, Action<bool> onChoice) { choose = onChoice; title = string.IsNullOrWhiteSpace(message) ? StringTable.GetEntry117() : message; Text = StringTable.GetEntry221(); FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            // The width is work-area width minus 24, clamped to 220–340, so a 1920-wide area gives
            // 340 and a 200-wide one gives 220.
            StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(Math.Min(340, Math.Max(220, workArea.Width - 24)), 94);
            Location = new Point(workArea.Right - Width - 12, workArea.Bottom - Height - 12); BackColor = Color.FromArgb(241, 237, 255); DoubleBuffered = true; Cursor = Cursors.Hand;
            // Four 90° arcs of radius 20 trace the rounded outline. The form owns the resulting
            // Region, and Dispose releases it.
            using (GraphicsPath path = new GraphicsPath()) { int r = 20; path.AddArc(0, 0, r * 2, r * 2, 180, 90); path.AddArc(Width - r * 2, 0, r * 2, r * 2, 270, 90); path.AddArc(Width - r * 2, Height - r * 2, r * 2, r * 2, 0, 90); path.AddArc(0, Height - r * 2, r * 2, r * 2, 90, 90); path.CloseFigure(); Region = new Region(path); }
            // Elapsed time since construction is measured on each 80 ms tick rather than by
            // counting ticks, so timeout happens on the first tick at or after 6000 ms.
            life.Interval = 80; life.Tick += delegate { if ((DateTime.UtcNow - started).TotalMilliseconds >= 6000) Complete(false); }; life.Start(); MouseDown += delegate(object sender, MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; };
            // Both press and release must be left-button, and the release must be inside the form.
            // Only the 36×34 top-right box yields false: at width 340, a click at (310, 20) gives
            // 310 > 304 and 20 < 34, so it is declined.
            MouseUp += delegate(object sender, MouseEventArgs e) { bool activate = pressed && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location); pressed = false; if (activate) Complete(e.X <= Width - 36 || !(e.Y < 34)); }; }
        protected override bool ShowWithoutActivation{get{return true;}}
        /// <summary>
        /// These are WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW, so the window neither takes focus nor
        /// appears in Alt+Tab.
        /// </summary>
        protected override CreateParams CreateParams{get{CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x00000080; return cp;}}
        /// <summary>
        /// 0x0021 is WM_MOUSEACTIVATE, and returning 3 (MA_NOACTIVATE) lets clicks arrive without
        /// activating the window.
        /// </summary>
        protected override void WndProc(ref Message m) { if (m.Msg == 0x0021) m.Result = new IntPtr(3); else base.WndProc(ref m); }
        /// <summary>
        /// The handled flag stops a timer tick and a click from both reporting. The form closes
        /// before the callback runs.
        /// </summary>
        private void Complete(bool accepted) { if (handled) return; handled = true; Close(); choose(accepted); }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(246, 241, 255), Color.FromArgb(223, 237, 255), 30)) g.FillRectangle(brush, ClientRectangle); using (Bitmap logo = CompanionForm.DrawDotBitmap(40)) g.DrawImage(logo, 16, 26); using (Font strong = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.5f, FontStyle.Bold)) TextRenderer.DrawText(g, title, strong, new Rectangle(68, 22, Width - 108, 25), Color.FromArgb(68, 52, 99), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding); using (Font small = new Font(SystemFonts.MessageBoxFont.FontFamily, 9)) TextRenderer.DrawText(g, StringTable.GetEntry222(), small, new Rectangle(68, 50, Width - 88, 22), Color.FromArgb(121, 104, 157), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding); using (Pen pen = new Pen(Color.FromArgb(142, 124, 174), 1.5f)) { g.DrawLine(pen, Width - 24, 15, Width - 16, 23); g.DrawLine(pen, Width - 16, 15, Width - 24, 23); } }
        protected override void Dispose(bool disposing) { if (disposing) { life.Stop(); life.Dispose(); if (Region != null) { Region.Dispose(); Region = null; } } base.Dispose(disposing); }
    }
}
