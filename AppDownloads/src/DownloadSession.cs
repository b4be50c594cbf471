using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using App.Resources;

namespace App.Downloads {
    internal sealed partial class DownloadManager : IDisposable {
        private sealed partial class DownloadSession : IDisposable {
            private readonly DownloadManager host;
            private readonly string id, url, directory, code;
            private readonly bool loginOnly, logout, remember;
            private readonly DownloadForm form;
            private CoreWebView2Environment sourceEnvironment;
            private CoreWebView2DownloadOperation operation;
            private FileStore files;
            private ManifestEntry directTicket;
            private NetdiskClient ticketClient;
            private string fixture;
            private bool finished, working, paused, publishing, laneHeld, cleanupPending, resumable;
            private bool clicked, ordinaryClicked, codeSubmitted, waitingForSignIn, returnedToShare, preparingDirect, directAttempted, selectingFile, enteredFolder, rowAction;
            private ulong activeNavigation;
            private ulong? interruptedNavigation, documentBeforeSignIn;
            private long lastBytes, totalBytes, previousBytes, speed, lastTick;

            /// <summary>
            /// Waits for the share lane, opens the share link in the session's own browser (private
            /// unless sign-in is remembered, signed out first when asked) with every handler wired,
            /// and returns once the session has reported its final status.
            /// </summary>
            public async Task Run() {
                // The share lane is taken before any browser work. A cancelled wait throws
                // OperationCanceledException into the first catch with laneHeld still false.
                await sharePreparation.WaitAsync(sourceCancellation.Token);
                laneHeld = true;
                try {
                    sourceEnvironment = host.environment;
                    form.Owner = host.owner;
                    // Reading Handle creates the control's window now, before the controller is
                    // attached to it; only that side effect is wanted.
                    IntPtr created = web.Handle;
                    CoreWebView2ControllerOptions options = sourceEnvironment.CreateCoreWebView2ControllerOptions();
                    options.IsInPrivateModeEnabled = !remember;
                    await web.EnsureCoreWebView2Async(sourceEnvironment, options);
                    // The session can finish while the browser starts. Returning here skips the
                    // handlers and navigation, and also the wait on done at the end.
                    if (finished) return;
                    CoreWebView2 core = web.CoreWebView2;
                    // Cookies are cleared before the first navigation, so the share page never
                    // sees the earlier sign-in.
                    if (logout) core.CookieManager.DeleteAllCookies();
                    ConfigureFixture(core, sourceEnvironment);
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    // Only requests to this scheme and host raise WebResourceRequested. The filter
                    // and its handler are in place before Navigate, so the very first request is
                    // covered.
                    core.AddWebResourceRequestedFilter(StringTable.GetEntry236() + "://" + StringTable.GetEntry266() + "/*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += OnWebResourceRequested;
                    core.PermissionRequested += DenyPermissionRequest;
                    core.NavigationStarting += OnNavigationStarting;
                    core.NavigationCompleted += OnNavigationCompleted;
                    // Handlers on one event run in the order they are added, so each response
                    // reaches these three in this order.
                    core.WebResourceResponseReceived += OnResponseReceived;
                    core.WebResourceResponseReceived += OnRateLimited;
                    core.WebResourceResponseReceived += OnResponseReceivedAsync;
                    WebPage page = new WebPage { core = core, owner = this };
                    core.NewWindowRequested += page.OnNewWindowRequested;
                    core.DownloadStarting += page.OnDownloadStarting;
                    // The state and timer are set before Navigate, so the first navigation events
                    // already see them.
                    state = StringTable.GetEntry64();
                    timer.Start();
                    core.Navigate(url);
                }
                catch (OperationCanceledException) { if (!finished) ObserveTask(ReportStatusAsync(StringTable.GetString653(), StringTable.GetString654())); }
                catch (Exception) { ObserveTask(ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString924())); }
                // Reached after a caught failure as well, so Run ends once the final status is in
                // done rather than by throwing.
                await done.Task;
            }

            /// <summary>
            /// In a diagnostics run, pages of the share site are answered from the fixture folder by
            /// file name (index.html for a bare path); what the folder lacks gets 404.
            /// </summary>
            private sealed class FixtureFilterState {
                public CoreWebView2Environment environment;
                public DownloadSession session;

                public void OnResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args) {
                    Uri uri;
                    if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out uri)) return;
                    // Only the last path segment is used: /a/x.json and /b/x.json both map to
                    // x.json, and the query string is ignored.
                    string name = Path.GetFileName(uri.AbsolutePath);
                    string file = Path.Combine(session.fixture, name.Length == 0 ? "index.html" : name);
                    if (!File.Exists(file)) { args.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    string type = extension == ".html" || extension == ".htm" ? "text/html; charset=utf-8" : extension == ".json" ? "application/json; charset=utf-8" : extension == ".js" ? "text/javascript" : "application/octet-stream";
                    args.Response = environment.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK", "Content-Type: " + type);
                }
            }
        }

        /// <summary>
        /// The window of one download session: kept out of the taskbar until a person is needed.
        /// </summary>
        private sealed class DownloadForm : Form {
            private readonly Icon artwork = CompanionForm.BuildMultiSizeIcon(SystemInformation.IconSize);
            public DownloadForm() { ShowInTaskbar = false; Icon = artwork; }
            protected override void Dispose(bool disposing) { if (disposing) artwork.Dispose(); base.Dispose(disposing); }
        }
    }
}
