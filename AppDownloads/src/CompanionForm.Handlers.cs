using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using App.Resources;

namespace App.Downloads {
    internal sealed partial class CompanionForm : Form {
        /// <summary>
        /// Registered by Main; a second launch posts it to the first window.
        /// </summary>
        private static uint showExistingMessage;

        /// <summary>
        /// Reads a file the main program may be rewriting at the same moment.
        /// </summary>
        internal static string ReadAllTextShared(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        private void InitializeBrowser() { _ = InitializeAsync(); }

        private async void OnLoadAsync(object sender, EventArgs e) { await InitializeAsync(); }

        private void OnDockPullTick(object sender, EventArgs e) { AnimateDockPull(); }

        /// <summary>
        /// Once shown, the visibility preference applies and the page learns whether it is hidden.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e) { ApplyCompanionVisibility(); SendVisibilityAsync(); }

        /// <summary>
        /// Receiving belongs to the main program: the switch only asks it to turn receiving over, and
        /// the state file brings the new value back.
        /// </summary>
        private void OnClipboardSwitchClicked(object sender, EventArgs e) {
            DispatchBridgeAction(new Dictionary<string, object> { { StringTable.GetEntry105(), StringTable.GetEntry167() } });
        }

        private void OnSoundSettingRequested(object sender, EventArgs e) {
            DispatchBridgeAction(new Dictionary<string, object> { { StringTable.GetEntry105(), StringTable.GetEntry106() }, { StringTable.GetEntry107(), new Dictionary<string, object> { { StringTable.GetEntry109(), !soundEnabled } } } });
        }

        private void OnFirstMenuItemClicked(object sender, EventArgs e) { ShowView(StringTable.GetEntry93()); }

        /// <summary>
        /// Quitting tells the main program first, then closes for good instead of hiding to the tray.
        /// </summary>
        private void OnSecondMenuItemClicked(object sender, EventArgs e) {
            DispatchBridgeAction(new Dictionary<string, object> { { StringTable.GetEntry105(), StringTable.GetEntry172() } });
            allowClose = true;
            Close();
        }

        /// <summary>
        /// A refresh runs the renderer recovery, which reloads the page, or rebuilds a missing core.
        /// </summary>
        private void OnRefreshRequested(object sender, EventArgs e) {
            CoreWebView2 core = browser.CoreWebView2;
            RecoverRenderer(core, core == null);
        }

        private void OnTrayClick(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowView(StringTable.GetEntry66()); }

        private void OnTrayDoubleClick(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowView(StringTable.GetEntry93()); }

        /// <summary>
        /// The double-click time has run out: the first click stays a single click.
        /// </summary>
        private void OnSingleClickTimeout(object sender, EventArgs e) { CancelPendingClick(); }

        /// <summary>
        /// The catcher received the second click away from the orb, so it counts as a double click.
        /// </summary>
        private void FlushPendingClick() {
            if (!PendingClick) return;
            CancelPendingClick();
            NavigateToViewAsync(StringTable.GetEntry93());
        }

        private void SendAutoActivation() { ShowView(StringTable.GetEntry93()); Activate(); }

        /// <summary>
        /// Closing by the user hides to the tray; only an explicit quit or the system ends the form.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e) {
            if (allowClose || e.CloseReason != CloseReason.UserClosing) { allowClose = true; return; }
            e.Cancel = true;
            HideToTray();
        }

        private void OnFormClosedDispose(object sender, FormClosedEventArgs e) {
            ticker.Stop(); dockPull.Stop(); single.Stop();
            CancelPendingClick();
            browser.Dispose();
        }

        private void OnFormClosedClearNotice(object sender, FormClosedEventArgs e) { updateNotice = null; }

        private void OnThreadException(object sender, ThreadExceptionEventArgs e) { ReportFailure(e.Exception); }

        private void OnWatchedFileChanged(object sender, FileSystemEventArgs e) { stateDirty = true; }
        private void OnWatchedFileCreated(object sender, FileSystemEventArgs e) { stateDirty = true; }
        private void OnWatchedFileRenamed(object sender, RenamedEventArgs e) { stateDirty = true; }
        private void OnWatchedFileError(object sender, ErrorEventArgs e) { stateDirty = true; }

        /// <summary>
        /// The composition controller has no window of its own, so the form's mouse input and moves
        /// are handed to it in page coordinates.
        /// </summary>
        private void WireMouseEvents() {
            MouseMove += (sender, e) => browser.Mouse(CoreWebView2MouseEventKind.Move, MouseKeys(), 0, ToViewportPoint(e.Location));
            MouseDown += (sender, e) => browser.Mouse(e.Button == MouseButtons.Right ? CoreWebView2MouseEventKind.RightButtonDown : e.Button == MouseButtons.Middle ? CoreWebView2MouseEventKind.MiddleButtonDown : CoreWebView2MouseEventKind.LeftButtonDown, MouseKeys(), 0, ToViewportPoint(e.Location));
            MouseUp += (sender, e) => browser.Mouse(e.Button == MouseButtons.Right ? CoreWebView2MouseEventKind.RightButtonUp : e.Button == MouseButtons.Middle ? CoreWebView2MouseEventKind.MiddleButtonUp : CoreWebView2MouseEventKind.LeftButtonUp, MouseKeys(), 0, ToViewportPoint(e.Location));
            MouseDoubleClick += (sender, e) => { if (e.Button == MouseButtons.Left) browser.Mouse(CoreWebView2MouseEventKind.LeftButtonDoubleClick, MouseKeys(), 0, ToViewportPoint(e.Location)); };
            MouseWheel += (sender, e) => browser.Mouse(CoreWebView2MouseEventKind.Wheel, MouseKeys(), unchecked((uint)e.Delta), ToViewportPoint(e.Location));
            MouseLeave += (sender, e) => browser.Mouse(CoreWebView2MouseEventKind.Leave, CoreWebView2MouseEventVirtualKeys.None, 0, Point.Empty);
            Move += (sender, e) => browser.PositionChanged();
        }

        private static CoreWebView2MouseEventVirtualKeys MouseKeys() {
            CoreWebView2MouseEventVirtualKeys keys = CoreWebView2MouseEventVirtualKeys.None;
            MouseButtons buttons = MouseButtons;
            if ((buttons & MouseButtons.Left) != 0) keys |= CoreWebView2MouseEventVirtualKeys.LeftButton;
            if ((buttons & MouseButtons.Right) != 0) keys |= CoreWebView2MouseEventVirtualKeys.RightButton;
            if ((buttons & MouseButtons.Middle) != 0) keys |= CoreWebView2MouseEventVirtualKeys.MiddleButton;
            if ((ModifierKeys & Keys.Shift) != 0) keys |= CoreWebView2MouseEventVirtualKeys.Shift;
            if ((ModifierKeys & Keys.Control) != 0) keys |= CoreWebView2MouseEventVirtualKeys.Control;
            return keys;
        }

        /// <summary>
        /// The page may only navigate within its own origin.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args) {
            if (!args.Uri.StartsWith(StringTable.GetEntry119(), StringComparison.Ordinal)) args.Cancel = true;
        }

        /// <summary>
        /// No popup opens from the page; a web address it asks for opens in the default browser.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args) {
            args.Handled = true;
            Uri target;
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out target) && target.Scheme == Uri.UriSchemeHttps)
                try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        sealed class MenuHandlers {
            public CompanionForm owner;
            public OrbMenu menu;
            public ToolStripMenuItem clipboardSwitch;
            public ToolStripMenuItem soundSwitch;

            public void OnMenuOpened(object sender, EventArgs e) { KeepMenuOnScreen(menu, menu.Bounds.Location); }

            public void OnMenuOpeningSyncChecks(object sender, System.ComponentModel.CancelEventArgs e) {
                clipboardSwitch.Checked = owner.receiving;
                soundSwitch.Checked = owner.soundEnabled;
            }
        }

        /// <summary>
        /// Messages from a superseded browser start are dropped.
        /// </summary>
        sealed class GenerationState {
            public CompanionForm owner;
            public int generation;

            public void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
                if (generation == owner.browserGeneration) owner.OnWebMessage(sender, args);
            }
        }

        /// <summary>
        /// A failed page load or a failed browser process goes to the renderer recovery, but only for
        /// the current browser start.
        /// </summary>
        sealed class BrowserInitContext {
            public GenerationState relay;
            public CoreWebView2 coreWebView;

            public void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args) {
                if (!args.IsSuccess && relay.generation == relay.owner.browserGeneration)
                    relay.owner.ReportFailure(new InvalidOperationException(args.WebErrorStatus.ToString()));
            }

            public void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args) {
                if (relay.generation == relay.owner.browserGeneration)
                    relay.owner.ReportFailure(new InvalidOperationException(args.ProcessFailedKind.ToString()));
            }
        }

        /// <summary>
        /// One companion at a time: a second launch hands over to the first and ends. The flag asks
        /// for the preview (diagnostics) mode.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            showExistingMessage = RegisterWindowMessage("AppDownloads.ShowExisting");
            bool created;
            using (Mutex single = new Mutex(true, "AppDownloads.Companion", out created)) {
                if (!created) { ShowExistingInstance(); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new CompanionForm(AppDomain.CurrentDomain.BaseDirectory, Array.IndexOf(args, "--preview") >= 0));
            }
        }
    }
}
