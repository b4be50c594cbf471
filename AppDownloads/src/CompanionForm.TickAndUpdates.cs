/*
 * Runs the companion form's periodic work and its self-update flow. A re-entry-guarded timer tick
 * starts automatic update checks when they are due, polls downloads and tracks drags. Every sixth
 * tick, or sooner when flagged, it rereads a state file and a command file from the data folder,
 * pushes the state into the WebView2 page and writes a status snapshot back. It then judges
 * idleness for memory handling and sends gaze values derived from the cursor. The update methods
 * share updateBusy, updateStatus, availableUpdate and updateRequested, report each change through
 * StartCheckForUpdatesAsync, and defer installing while coreBusy is set until the tick sees it
 * clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using App.Resources;

namespace App.Downloads {
    internal sealed partial class CompanionForm : Form {
        /// <summary>
        /// Shows the queued arrival at most once. It reads four numbers from the arrival's bounds
        /// dictionary, turns them into a screen rectangle and sends the whole serialized arrival to
        /// the overlay. A missing key or any other failure goes to ReportFailure, because
        /// exceptions cannot escape this async void method.
        /// </summary>
        private async void ShowPendingArrival() {
            try {
                if (this.pendingArrival == null) {
                    return;
                }
                Dictionary<string, object> arrival = this.pendingArrival;
                // The field is cleared before the await, so a call made while positioning is still
                // pending finds null and returns.
                this.pendingArrival = null;
                Dictionary<string, object> bounds = arrival[StringTable.GetString567()] as Dictionary<string, object>;
                await this.PositionOverlayAsync(this.ComputeDirtyRect(CompanionForm.ReadNumberSetting(bounds, StringTable.GetEntry95()), CompanionForm.ReadNumberSetting(bounds, StringTable.GetEntry96()), CompanionForm.ReadNumberSetting(bounds, StringTable.GetEntry97()), CompanionForm.ReadNumberSetting(bounds, StringTable.GetEntry98()), 64), StringTable.GetString546() + this.json.Serialize(arrival) + StringTable.GetEntry69(), this.pendingOrigin);
            }
            catch (Exception ex) {
                this.ReportFailure(ex);
            }
        }
        /// <summary>
        /// Does not fetch anything; it publishes the current update state. The notice is updated
        /// first, even when WebView2 is not yet initialized. The page then receives the launcher's
        /// version, the status, the latest version and whether a launcher exists. Script failures
        /// are ignored.
        /// </summary>
        private async void StartCheckForUpdatesAsync() {
            if (this.IsDisposed) {
                return;
            }
            if (this.updateNotice != null) {
                // This is the status that RunAutomaticUpdateAsync and StartInstallAsync set when
                // no newer release is found, so the notice closes instead of showing it.
                if (this.updateStatus == StringTable.GetString572()) {
                    this.updateNotice.Close();
                }
                else {
                    this.updateNotice.ShowStatus((this.availableUpdate == null) ? StringTable.GetEntry74() : this.availableUpdate.version, this.updateStatus);
                }
            }
            if (this.browser.CoreWebView2 == null) {
                return;
            }
            string launcherName = this.HasUpdateLauncher ? UpdateChecker.GetFileVersion(this.UpdateLauncher).ToString() : StringTable.GetEntry74();
            try {
                await this.browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString573() + this.json.Serialize(new {
                    current = launcherName,
                    status = this.updateStatus,
                    latest = (this.availableUpdate == null) ? StringTable.GetEntry74() : this.availableUpdate.version,
                    available = this.HasUpdateLauncher
                }) + StringTable.GetEntry69());
            }
            catch {
            }
        }
        /// <summary>
        /// The ticking flag stops overlapping runs. This async void handler returns to the timer at
        /// its first await, and the next tick could otherwise start while scripts are still
        /// pending. Exceptions are written to a data file as a type name and HResult, and finally
        /// always clears the flag, including on the early return below.
        /// </summary>
        private async void OnStateTimerTick(object sender, EventArgs e) {
            if (!this.ready || this.ticking || this.browser.CoreWebView2 == null) {
                return;
            }
            this.ticking = true;
            try {
                this.ticks++;
                // Not awaited. RunAutomaticUpdateAsync moves automaticUpdateAt forward at once, so
                // the next ticks do not start it again.
                if (!this.preview && !this.updateRequested && !this.updateBusy && this.HasUpdateLauncher && DateTime.UtcNow >= this.automaticUpdateAt) {
                    this.RunAutomaticUpdateAsync(true);
                }
                if (this.downloadManager != null) {
                    this.downloadManager.Poll();
                }
                if (this.dragging) {
                    // Virtual key 1 is the left mouse button, and the 0x8000 bit is set while it
                    // is held. Once the button is released, the drag ends.
                    if ((CompanionForm.GetAsyncKeyState(1) & 0x8000) == 0) {
                        this.EndDrag();
                    }
                    else {
                        this.ContinueDrag();
                    }
                }
                this.RefreshCursorHover();
                this.ApplyCompanionVisibility();
                if (this.updateNotice != null) {
                    this.RepositionUpdateNotice();
                }
                // When the state is not flagged dirty, this block runs only on ticks 6, 12, 18 and
                // so on.
                if (this.stateDirty || this.ticks % 6 == 0) {
                    this.stateDirty = false;
                    string statePath = System.IO.Path.Combine(this.data, StringTable.GetEntry77());
                    if (System.IO.File.Exists(statePath)) {
                        string stateText = CompanionForm.ReadAllTextShared(statePath);
                        // Unchanged text skips parsing and the page update. lastState is set only
                        // after the script succeeds, so a failed push is retried on the next pass.
                        if (stateText != this.lastState) {
                            this.lastContent = DateTime.UtcNow;
                            Dictionary<string, object> state = this.json.Deserialize<Dictionary<string, object>>(stateText);
                            if (state.ContainsKey(StringTable.GetEntry194())) {
                                this.saveDirectory = (state[StringTable.GetEntry194()] as string) ?? StringTable.GetEntry74();
                            }
                            // A missing key counts as receiving. A value that is present but not a
                            // bool throws, and the tick's catch handles it.
                            this.receiving = !state.ContainsKey(StringTable.GetEntry167()) || (bool)state[StringTable.GetEntry167()];
                            this.coreBusy = state.ContainsKey(StringTable.GetString579()) && (bool)state[StringTable.GetString579()];
                            // This resumes an install that StartInstallAsync deferred because the
                            // core was busy.
                            if (this.updateRequested && !this.coreBusy) {
                                this.StartInstallAsync();
                            }
                            this.ApplySettings(state);
                            await this.browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString580() + stateText + StringTable.GetEntry69());
                            this.lastState = stateText;
                        }
                    }
                    string commandPath = System.IO.Path.Combine(this.data, StringTable.GetString581());
                    if (System.IO.File.Exists(commandPath)) {
                        string requestedView = CompanionForm.ReadAllTextShared(commandPath).Trim();
                        // The command file is deleted after it is read, so each request triggers
                        // one navigation. NavigateToViewAsync is not awaited.
                        System.IO.File.Delete(commandPath);
                        this.NavigateToViewAsync(requestedView);
                    }
                    if (this.preview) {
                        await this.RunScenarioAsync();
                    }
                    // When docked, not expanded, not in preview and in this view, the tick stops
                    // here unless ticks is a multiple of 20. For example, tick 12 returns, while
                    // tick 60 goes on. The return also skips the cursor, idle and gaze work below
                    // for that tick.
                    if (!this.preview && this.dockEdge != 0 && this.view == StringTable.GetEntry66() && !this.DockExpanded && this.ticks % 20 != 0) {
                        return;
                    }
                    Point origin = this.GetClientOrigin();
                    this.WriteDataFile(StringTable.GetString582(), this.json.Serialize(new { view = this.view, x = this.screenLeft, y = this.screenTop, width = this.screenWidth, height = this.screenHeight, ox = origin.X, oy = origin.Y, eyeX = this.eyeX, eyeY = this.eyeY, directory = StringTable.GetString583(), tray = (this.tray != null && this.tray.Visible), browser = (this.downloadManager != null), visible = this.Visible, hidden = this.hiddenToTray, companions = this.hideCompanions, toast = (this.linkToast != null && this.linkToast.Visible), candidate = ((this.linkToast != null) ? this.candidateId : StringTable.GetEntry74()), top = this.TopMost, transferring = this.transferring, viewportX = this.browser.Viewport.X, viewportY = this.browser.Viewport.Y, viewportWidth = this.browser.Viewport.Width, viewportHeight = this.browser.Viewport.Height, clientWidth = this.ClientSize.Width, clientHeight = this.ClientSize.Height, raster = this.browser.RasterizationScale, memory = this.memoryLow, gc = this.idleCollections, gcMs = this.lastIdleGcMs, vpMs = this.lastViewportMs, vpFallbacks = this.viewportFallbacks, vpRecoveries = this.viewportRecoveries, holdFailures = this.holdFailures, token = this.transferToken, ax = this.anchor.X, ay = this.anchor.Y }));
                }
                Point cursor = this.GetCursorPosition();
                Point clientOrigin = this.GetClientOrigin();
                // An interaction counts only when the cursor has moved and lies within 220 pixels
                // of the eye point on both axes. The eye point is the client origin plus eyeX and
                // eyeY.
                if (cursor != this.lastCursor && Math.Abs(cursor.X - clientOrigin.X - this.eyeX) < 220.0 && Math.Abs(cursor.Y - clientOrigin.Y - this.eyeY) < 220.0) {
                    this.lastInteraction = DateTime.UtcNow;
                }
                // Idle needs this view or the tray-hidden state, no transfer, drag, viewport
                // preparation, core work or download activity, and more than 8 seconds since both
                // the last state change and the last nearby cursor move.
                bool idle = (this.view == StringTable.GetEntry66() || this.hiddenToTray) && !this.transferring && !this.dragging && !this.preparingViewport && !this.coreBusy && (this.downloadManager == null || !this.downloadManager.HasActivity) && (DateTime.UtcNow - this.lastContent).TotalSeconds > 8.0 && (DateTime.UtcNow - this.lastInteraction).TotalSeconds > 8.0;
                this.SetMemoryLevel(idle);
                // collectedForIdle is cleared on every tick that is not idle.
                if (!idle) {
                    this.collectedForIdle = false;
                }
                else {
                    this.RequestIdleCollectionAsync();
                }
                bool cursorMoved = cursor != this.lastCursor;
                if (cursorMoved) {
                    this.lastCursor = cursor;
                    this.lastMouse = DateTime.UtcNow;
                }
                // Gaze is sent when the cursor moved, or every 20th tick otherwise, while the form
                // is not hidden and gazeHoldUntil has passed.
                if (!this.hiddenToTray && (cursorMoved || this.ticks % 20 == 0) && DateTime.UtcNow >= this.gazeHoldUntil) {
                    Point gazeOrigin = this.GetClientOrigin();
                    double dx = cursor.X - gazeOrigin.X - this.eyeX;
                    double dy = cursor.Y - gazeOrigin.Y - this.eyeY;
                    // Adding 42 keeps the direction vector shorter than 1 and damps it near the
                    // eye. With dx = 42 and dy = 0, distance is 84 and gazeX is 0.5; with dx = 420
                    // it is 462 and gazeX is about 0.91. The last script argument subtracts 42
                    // again to send the true distance.
                    double distance = Math.Sqrt(dx * dx + dy * dy) + 42.0;
                    double gazeX = dx / distance;
                    double gazeY = dy / distance;
                    // The third argument picks one of two strings depending on whether the cursor
                    // is within 160 pixels of the eye on both axes.
                    await this.browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString584() + gazeX.ToString(CultureInfo.InvariantCulture) + StringTable.GetEntry71() + gazeY.ToString(CultureInfo.InvariantCulture) + StringTable.GetEntry71() + ((Math.Abs(cursor.X - gazeOrigin.X - this.eyeX) < 160.0 && Math.Abs(cursor.Y - gazeOrigin.Y - this.eyeY) < 160.0) ? StringTable.GetEntry254() : StringTable.GetString564()) + StringTable.GetEntry71() + (distance - 42.0).ToString(CultureInfo.InvariantCulture) + StringTable.GetEntry69());
                }
            }
            catch (Exception ex) {
                this.WriteDataFile(StringTable.GetString585(), this.json.Serialize(new {
                    name = ex.GetType().Name,
                    code = ex.HResult
                }));
            }
            finally {
                this.ticking = false;
            }
        }
        /// <summary>
        /// Checks for a newer release. The next automatic check is set 12 hours ahead before
        /// fetching, and a failed check retries after 15 minutes instead. With automatic set, a
        /// found release also opens the update notice.
        /// </summary>
        private async void RunAutomaticUpdateAsync(bool automatic) {
            if (this.updateBusy || !this.HasUpdateLauncher) {
                return;
            }
            this.automaticUpdateAt = DateTime.UtcNow.AddHours(12.0);
            this.updateBusy = true;
            this.updateStatus = StringTable.GetEntry214();
            try {
                this.StartCheckForUpdatesAsync();
                this.availableUpdate = await UpdateChecker.FetchLatestReleaseAsync(UpdateChecker.GetFileVersion(this.UpdateLauncher));
                this.updateStatus = ((this.availableUpdate == null) ? StringTable.GetString572() : StringTable.GetEntry210());
                if (automatic && this.availableUpdate != null) {
                    this.ShowUpdateNotice();
                }
            }
            catch {
                this.automaticUpdateAt = DateTime.UtcNow.AddMinutes(15.0);
                // After a failure, a release found by an earlier check keeps its available status.
                this.updateStatus = ((this.availableUpdate == null) ? StringTable.GetString574() : StringTable.GetEntry210());
            }
            finally {
                this.updateBusy = false;
                this.StartCheckForUpdatesAsync();
            }
        }
        /// <summary>
        /// Installs the available release, or defers the install while the core is busy by setting
        /// updateRequested for the tick to retry. The latest release is fetched again first, so a
        /// stale availableUpdate is never downloaded. The helper is downloaded into the folder
        /// named by an environment variable and started with this process's id, the launcher path
        /// and the release's sha256. Any failure sets the failure status, and finally always clears
        /// updateBusy and reports.
        /// </summary>
        private async void StartInstallAsync() {
            if (this.updateBusy || this.availableUpdate == null || !this.HasUpdateLauncher) {
                return;
            }
            if (this.coreBusy) {
                this.updateRequested = true;
                this.updateStatus = StringTable.GetEntry212();
                this.StartCheckForUpdatesAsync();
                return;
            }
            this.updateRequested = false;
            this.updateBusy = true;
            this.updateStatus = StringTable.GetEntry63();
            string helperPath = null;
            try {
                this.StartCheckForUpdatesAsync();
                string folder = Environment.GetEnvironmentVariable(StringTable.GetEntry355());
                this.availableUpdate = await UpdateChecker.FetchLatestReleaseAsync(UpdateChecker.GetFileVersion(this.UpdateLauncher));
                if (this.availableUpdate == null) {
                    this.updateStatus = StringTable.GetString572();
                    // Returning inside try still runs finally, which clears updateBusy and reports
                    // the new status.
                    return;
                }
                helperPath = await UpdateChecker.DownloadReleaseAsync(this.availableUpdate, folder);
                // The core may have become busy during the download, so the check is repeated
                // before launching. In that case the downloaded file is deleted in finally,
                // because helperPath still holds its path.
                if (this.coreBusy) {
                    this.updateRequested = true;
                    this.updateStatus = StringTable.GetEntry212();
                    return;
                }
                string arguments = new StringBuilder().Append(StringTable.GetString575()).Append(Process.GetCurrentProcess().Id).Append(StringTable.GetString576())
                    .Append(this.UpdateLauncher)
                    .Append(StringTable.GetString577())
                    .Append(this.availableUpdate.sha256)
                    .ToString();
                using (Process process = Process.Start(new ProcessStartInfo(helperPath, arguments) {
                    UseShellExecute = false,
                    CreateNoWindow = true
                })) {
                    // Process.Start may return null without throwing. That is turned into an
                    // exception so it reaches the failure status.
                    if (process == null) {
                        throw new IOException(StringTable.GetString578());
                    }
                }
                // Once the helper has started, clearing the path keeps finally from deleting the
                // file it is running from.
                helperPath = null;
                this.updateStatus = StringTable.GetEntry213();
                this.DispatchBridgeAction(new Dictionary<string, object> {
                    {
                        StringTable.GetEntry105(),
                        StringTable.GetEntry172()
                    }
                });
            }
            catch {
                this.updateStatus = StringTable.GetEntry211();
            }
            finally {
                if (helperPath != null) {
                    try {
                        File.Delete(helperPath);
                    }
                    catch {
                    }
                }
                this.updateBusy = false;
                this.StartCheckForUpdatesAsync();
            }
        }
        /// <summary>
        /// Preview-only drag rehearsal. It moves a synthetic cursor from the centre of the
        /// companion's screen rectangle to the x and y given in spec, one step every 16 ms, then
        /// holds it there for 20 frames before ending the drag. After a 350 ms pause it records the
        /// dock edge, preview, duration and end point. finally clears the drag state even if a
        /// script or step throws.
        /// </summary>
        private async Task SimulateDockDragAsync(Dictionary<string, object> spec) {
            if (!this.preview || this.view != StringTable.GetEntry66() || this.transferring) {
                return;
            }
            Point clientOrigin = this.GetClientOrigin();
            // The centre is screenLeft plus half of screenWidth, and screenTop plus half of
            // screenHeight, offset by the client origin.
            Point start = new Point(clientOrigin.X + (int)(this.screenLeft + this.screenWidth / 2.0), clientOrigin.Y + (int)(this.screenTop + this.screenHeight / 2.0));
            Point end = new Point((int)CompanionForm.ReadNumberSetting(spec, StringTable.GetEntry95()), (int)CompanionForm.ReadNumberSetting(spec, StringTable.GetEntry96()));
            // The step count defaults to 30 and is clamped to 8 through 90. A spec value of 5
            // gives 8 steps, and 200 gives 90.
            int steps = Math.Max(8, Math.Min(90, spec.ContainsKey(StringTable.GetString586()) ? Convert.ToInt32(spec[StringTable.GetString586()]) : 30));
            try {
                this.diagnosticDragCursor = start;
                this.down = start;
                this.jellyCursor = start;
                this.origin = this.GetSurfaceOffset();
                this.pressBegan = DateTime.UtcNow;
                this.moved = false;
                this.dragging = true;
                this.allowDrag = true;
                this.clickEligible = false;
                await this.browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString587());
                for (int i = 1; i <= steps; i++) {
                    // Integer interpolation reaches the end point exactly at i == steps.
                    this.diagnosticDragCursor = new Point(start.X + (end.X - start.X) * i / steps, start.Y + (end.Y - start.Y) * i / steps);
                    this.ContinueDrag();
                    await Task.Delay(16);
                }
                // Twenty hold frames keep the cursor at the end point for about 320 ms before
                // release.
                for (int j = 0; j < 20; j++) {
                    this.ContinueDrag();
                    await Task.Delay(16);
                }
                this.EndDrag();
                // The drag lasts from the press to the release, hold frames included.
                long duration = (long)(DateTime.UtcNow - this.pressBegan).TotalMilliseconds;
                await Task.Delay(350);
                this.WriteDataFile(StringTable.GetString588(), this.json.Serialize(new {
                    edge = this.dockEdge,
                    preview = this.dockPreview,
                    durationMs = duration,
                    cursorX = end.X,
                    cursorY = end.Y
                }));
            }
            finally {
                // Clearing diagnosticDragCursor hands drag input back from the synthetic point.
                // The reset repeats even when EndDrag has already run.
                this.dragging = false;
                this.diagnosticDragCursor = null;
            }
        }
    }
}
