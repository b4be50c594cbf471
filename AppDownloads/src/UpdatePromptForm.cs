/*
 * Shows a small, non-activating prompt with a title and two buttons, offering an update.
 * ShowStatus refreshes the title and the install button's text and enabled state from a version
 * and status string. PositionNear places the prompt beside an anchor rectangle, or in the
 * work-area corner, and keeps it inside the work area. Install calls the supplied action without
 * closing, and the other button closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Resources;

namespace App.Downloads {
    internal sealed class UpdatePromptForm : Form {
        private readonly Label title = new Label(); private readonly Button install = new Button(); private readonly Button later = new Button();
        /// <summary>
        /// The form owns both fonts and releases them in Dispose.
        /// </summary>
        private readonly Font heading = new Font(StringTable.GetEntry57(), 10, FontStyle.Bold), body = new Font(StringTable.GetEntry57(), 9);
        private string lastStatus, lastVersion;
        /// <summary>
        /// Layout numbers are in 96-DPI units and scale with the display's DPI.
        /// </summary>
        internal UpdatePromptForm(Action update) { Text = StringTable.GetEntry206(); FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96); ClientSize = new Size(236, 84); BackColor = Color.FromArgb(247, 244, 255); ForeColor = Color.FromArgb(58, 42, 80); Font = body;
            title.SetBounds(13, 8, 211, 28); title.Font = heading; title.TextAlign = ContentAlignment.MiddleLeft;
            install.SetBounds(13, 43, 142, 30); later.SetBounds(163, 43, 60, 30);
            Button[] buttons = { install, later }; for (int i = 0; i < buttons.Length; i++) { Button button = buttons[i]; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.Cursor = Cursors.Hand; }
            install.BackColor = Color.FromArgb(109, 76, 165); install.ForeColor = Color.White; later.BackColor = BackColor; later.Text = StringTable.GetEntry207(); later.Click += delegate { Close(); }; install.Click += delegate { update(); };
            Controls.AddRange(new Control[] { title, install, later }); AccessibleName = Text; }
        protected override bool ShowWithoutActivation{get{return true;}}
        /// <summary>
        /// Repeated identical calls return early, avoiding redundant text and enabled-state
        /// updates.
        /// </summary>
        internal void ShowStatus(string version, string status) { if (lastStatus == status && lastVersion == version) return; lastStatus = status; lastVersion = version;
            // Install is enabled for only two status values. Any status not matched in the chain
            // below falls through to the last label.
            title.Text = StringTable.GetEntry208() + version + StringTable.GetEntry209(); install.Enabled = status == StringTable.GetEntry210() || status == StringTable.GetEntry211();
            install.Text = status == StringTable.GetEntry211() ? StringTable.GetEntry220() : status == StringTable.GetEntry212() ? StringTable.GetEntry219() : status == StringTable.GetEntry63() ? StringTable.GetEntry218() : status == StringTable.GetEntry213() ? StringTable.GetEntry217() : status == StringTable.GetEntry214() ? StringTable.GetEntry216() : StringTable.GetEntry215(); }
        /// <summary>
        /// The prompt first goes 8 px to the right of the anchor, centred vertically, and moves to
        /// the left side if it would overflow. With anchor X 1800 and width 100, a work-area right
        /// edge of 1920 and a prompt width of 236, 1908 + 236 &gt; 1912, so px becomes 1800 − 236 −
        /// 8 = 1556.
        /// </summary>
        internal void PositionNear(Rectangle anchor, Rectangle workArea, bool corner) { int px = anchor.Right + 8, py = anchor.Top + (anchor.Height - Height) / 2; if (px + Width > workArea.Right - 8) px = anchor.Left - Width - 8;
            // If the left side also overflows, the prompt is centred below the anchor, or placed
            // above it when below would pass the work-area bottom.
            if (px < workArea.Left + 8) { px = anchor.Left + (anchor.Width - Width) / 2; py = anchor.Bottom + 8; if (py + Height > workArea.Bottom) py = anchor.Top - Height - 8; }
            // The corner option overrides the computed spot. Final clamping keeps the form inside
            // the work area, and Location is assigned only when it changes.
            if (corner) { px = workArea.Right - Width - 8; py = workArea.Bottom - Height - 8; } Point p = new Point(Math.Max(workArea.Left, Math.Min(px, workArea.Right - Width)), Math.Max(workArea.Top, Math.Min(py, workArea.Bottom - Height))); if (Location != p) Location = p; }
        protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) { heading.Dispose(); body.Dispose(); } }
    }
}
