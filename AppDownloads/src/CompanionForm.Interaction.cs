/*
 * Runs the interaction side of a borderless companion window that hosts a WebView2 page.
 * OnWebMessage takes JSON messages only from an allowed source, stores the frame geometry the page
 * reports, switches views, and drives a press, move and release sequence. That sequence either
 * drags or docks the window, or ends as a single click, a double click or a long-press menu. The
 * stored geometry (screenLeft, screenTop, screenWidth, screenHeight, screenRadius, hitActive)
 * feeds both the WM_NCHITTEST handling in WndProc and ApplyWindowRegion, which together decide
 * where mouse input passes through. Settings arrive through ApplySettings, and page actions go
 * through DispatchBridgeAction, which saves the allowed ones as JSON files under the data folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel.Design.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing.Text;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using App.Resources;

namespace App.Downloads
{
    internal sealed partial class CompanionForm : Form
    {
        /// <summary>
        /// Cancels any pending click before hiding, so the double-click timer and its enlarged
        /// input region do not outlive the hidden window. Only owned LayeredOverlay forms are
        /// hidden; any other owned forms stay as they are.
        /// </summary>
        void HideToTray()
        {
            hiddenToTray = true;
            CancelPendingClick();
            foreach (Form palette in OwnedForms)
                if (palette is LayeredOverlay) palette.Hide();
            Hide(); SendVisibilityAsync();
        }

        /// <summary>
        /// With no settings file, settings stays null and both flags take the firstRun default.
        /// firstRun is true only while the GetEntry102 marker file is missing, so keys that are
        /// absent count as shown on first run and hidden afterwards. Any exception leaves showOrb
        /// and showDock unchanged.
        /// </summary>
        void LoadSettings()
        {
            try
            {
                string path = Path.Combine(data, StringTable.GetEntry101());
                Dictionary<string, object> settings = File.Exists(path) ? JsonCodec.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null;
                bool firstRun = !File.Exists(Path.Combine(data, StringTable.GetEntry102()));
                showOrb = ReadBoolSetting(settings, StringTable.GetEntry103(), firstRun);
                showDock = ReadBoolSetting(settings, StringTable.GetEntry104(), firstRun);
            }
            catch {}
        }

        /// <summary>
        /// Returns the stored value only when the key exists and holds a boxed bool. A null
        /// dictionary, a missing key, or a number or string stored under the key all return
        /// defaultValue.
        /// </summary>
        internal static bool ReadBoolSetting(Dictionary<string, object> value, string key, bool defaultValue) { object n; return value != null && value.TryGetValue(key, out n) && n is bool ? (bool)n : defaultValue; }

        /// <summary>
        /// Does nothing during a drag or a transfer. hiddenByPreference records that the preference
        /// hid the window, so the window is shown again only when that flag is set and
        /// hideCompanions is cleared. A window the user hid to the tray is left alone.
        /// </summary>
        void ApplyCompanionVisibility()
        {
            if (dragging || transferring) return;
            if (view == StringTable.GetEntry66() && hideCompanions && !hiddenToTray) { hiddenByPreference = true; HideToTray(); }
            else if (hiddenByPreference && !hideCompanions) { hiddenByPreference = false; ShowView(StringTable.GetEntry66()); }
        }

        /// <summary>
        /// Sends a GetEntry106 action whose payload sets one key to false: GetEntry103 while
        /// undocked (dockEdge 0), otherwise GetEntry104. These are the same keys that ApplySettings
        /// reads into showOrb and showDock.
        /// </summary>
        void SendDockEdgeState()
        {
            DispatchBridgeAction(new Dictionary<string, object> { { StringTable.GetEntry105(), StringTable.GetEntry106() }, { StringTable.GetEntry107(), new Dictionary<string, object> { { dockEdge == 0 ? StringTable.GetEntry103() : StringTable.GetEntry104(), false } } } });
        }

        void ShowView(string target)
        {
            // While hideCompanions is set, a request for the GetEntry66 or GetEntry108 view is
            // redirected to GetEntry93.
            if ((target == StringTable.GetEntry66() || target == StringTable.GetEntry108()) && hideCompanions) target = StringTable.GetEntry93();
            // Both hidden flags are cleared and the window is shown and restored before navigation
            // starts, so the new view renders into a visible window.
            hiddenByPreference = false; hiddenToTray = false; WindowState = FormWindowState.Normal; Show(); SendVisibilityAsync();
            NavigateToViewAsync(target);
        }

        /// <summary>
        /// Applies one state snapshot. A missing or non-dictionary preferences entry gives null,
        /// and the reads below then fall back to their defaults.
        /// </summary>
        void ApplySettings(Dictionary<string, object> state)
        {
            object n;
            Dictionary<string, object> preferences = state.TryGetValue(StringTable.GetEntry106(), out n) ? n as Dictionary<string, object> : null;
            // soundEnabled is true unless the value is explicitly false. autoDownload, docking,
            // dockTopmost and dockShowProgress, by contrast, are true only when explicitly true.
            soundEnabled = preferences == null || !preferences.TryGetValue(StringTable.GetEntry109(), out n) || !(n is bool) || (bool)n;
            autoDownload = preferences != null && preferences.TryGetValue(StringTable.GetEntry110(), out n) && n is bool && (bool)n;
            bool docking = preferences != null && preferences.TryGetValue(StringTable.GetEntry111(), out n) && n is bool && (bool)n;
            if (docking != dockEnabled)
            {
                dockEnabled = docking;
                // Turning docking on loads the saved dock state. Turning it off resets edge,
                // preview and candidate and saves that reset state. In both cases dockVisual is
                // cleared so the dock visual is built again.
                if (docking) LoadDockState(); else { dockEdge = 0; dockPreview = false; dockCandidate = 0; SaveDockState(); }
                dockVisual = null;
            }
            dockTopmost = preferences != null && preferences.TryGetValue(StringTable.GetEntry112(), out n) && n is bool && (bool)n;
            dockShowProgress = preferences != null && preferences.TryGetValue(StringTable.GetEntry113(), out n) && n is bool && (bool)n;
            // Here a missing key means shown (true), unlike LoadSettings, where the default
            // depends on firstRun.
            showOrb = ReadBoolSetting(preferences, StringTable.GetEntry103(), true);
            showDock = ReadBoolSetting(preferences, StringTable.GetEntry104(), true);
            ApplyCompanionVisibility();
            ApplyDockTaskState(state);
            Dictionary<string, object> notice = state.TryGetValue(StringTable.GetEntry114(), out n) ? n as Dictionary<string, object> : null;
            string id = notice != null && notice.TryGetValue(StringTable.GetEntry115(), out n) ? Convert.ToString(n) : StringTable.GetEntry74();
            candidateTitle = notice != null && notice.TryGetValue(StringTable.GetEntry116(), out n) ? Convert.ToString(n) : StringTable.GetEntry117();
            // A new candidate id clears the dock notice deadline and closes any open link toast,
            // so a toast never stays up for a superseded candidate.
            if (id != candidateId) { dockNoticeUntil = 0; candidateId = id; if (linkToast != null) { linkToast.Close(); linkToast = null; } }
            // For a zero-length id, notifiedCandidate is reset to the same fallback used when the
            // notice has no id. Otherwise a toast is tried only while receiving and while every
            // window is hidden.
            if (id.Length == 0) notifiedCandidate = StringTable.GetEntry74();
            else if (receiving && AreAllWindowsHidden()) ShowLinkToast();
            UpdateDockSurface(true);
        }

        void ShowLinkToast()
        {
            // Stops when previewing, when any window is visible, when auto-download is on, when
            // there is no candidate, or when this candidate already prompted. Each candidate
            // therefore prompts at most once.
            if (preview || !AreAllWindowsHidden() || autoDownload || candidateId.Length == 0 || candidateId == notifiedCandidate) return;
            // notifiedCandidate is set before the toast opens. expected captures the id, so an
            // acceptance that arrives after the candidate changed runs no script.
            notifiedCandidate = candidateId; string expected = candidateId;
            Rectangle area = GetWorkAreaAt(anchor);
            linkToast = new NotificationForm(candidateTitle, area, accepted =>
            {
                linkToast = null;
                if (accepted && ready && candidateId == expected)
                    browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetEntry122());
            });
            // Clears the field on close too, so a toast closed any way leaves linkToast null.
            linkToast.FormClosed += (sender, e) => linkToast = null;
            linkToast.Show();
        }

        /// <summary>
        /// Indexes the dictionary directly, so a missing key or a non-numeric value throws. Callers
        /// inside OnWebMessage rely on its catch to drop such messages.
        /// </summary>
        static double ReadNumberSetting(Dictionary<string, object> value, string key) { return Convert.ToDouble(value[key], CultureInfo.InvariantCulture); }

        void ReportFailure(Exception failure)
        {
            // Does nothing once disposed or while closing is allowed.
            if (IsDisposed || allowClose) return;
            // Saves the exception type name and HResult. Renderer recovery starts only if none is
            // already under way, and it is told whether CoreWebView2 is already gone.
            WriteDataFile(StringTable.GetEntry118(), JsonCodec.Serialize(new HResultPair<string, int>(failure.GetType().Name, failure.HResult)));
            if (!recoveringRenderer)
            {
                CoreWebView2 core = browser.CoreWebView2;
                RecoverRenderer(core, core == null);
            }
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                // Messages whose source does not start with the GetEntry119 prefix (ordinal
                // comparison) are ignored.
                if (!args.Source.StartsWith(StringTable.GetEntry119(), StringComparison.Ordinal)) return;
                Dictionary<string, object> message = JsonCodec.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                // A GetEntry120, GetEntry121 or GetEntry122 message that carries a token other
                // than transferToken is dropped. Messages of these types without a token still
                // pass.
                if (new HashSet<string> { StringTable.GetEntry120(), StringTable.GetEntry121(), StringTable.GetEntry122() }.Contains(message[StringTable.GetEntry123()] as string) && message.ContainsKey(StringTable.GetEntry124()) && Convert.ToInt32(message[StringTable.GetEntry124()]) != transferToken) return;
                // In preview, every message except geometry frames (GetEntry120) is appended to a
                // log with a UTC timestamp.
                if (preview && message[StringTable.GetEntry123()] as string != StringTable.GetEntry120())
                    File.AppendAllText(Path.Combine(data, StringTable.GetEntry125()), DateTime.UtcNow.ToString(StringTable.GetEntry126()) + StringTable.GetEntry127() + args.WebMessageAsJson + StringTable.GetEntry128());
                // While a preview automation window is open, the five pointer and menu message
                // types from the page are ignored.
                if (preview && DateTime.UtcNow < automationUntil && new HashSet<string> { StringTable.GetEntry129(), StringTable.GetEntry130(), StringTable.GetEntry131(), StringTable.GetEntry132(), StringTable.GetEntry133() }.Contains(message[StringTable.GetEntry123()] as string))
                    return;
                string type = message[StringTable.GetEntry123()] as string;
                if (type == StringTable.GetEntry134())
                {
                    HandleReady();
                }
                else if (type == StringTable.GetEntry120())
                {
                    double left = ReadNumberSetting(message, StringTable.GetEntry95());
                    double top = ReadNumberSetting(message, StringTable.GetEntry96());
                    double width = ReadNumberSetting(message, StringTable.GetEntry97());
                    double height = ReadNumberSetting(message, StringTable.GetEntry98());
                    double radius = ReadNumberSetting(message, StringTable.GetEntry99());
                    double tilt = ReadNumberSetting(message, StringTable.GetEntry100());
                    // The minimum frame side is 40 px while undocked with no pull animation
                    // running, and 20 px otherwise. For example, a 30 px wide frame is dropped
                    // when undocked but accepted when docked.
                    int minimumFrame = dockEdge == 0 && !dockPull.Enabled ? 40 : 20;
                    // Frames outside the PageWidth x PageHeight layout, with a radius over half the shorter
                    // side, or tilted more than 20 degrees are dropped, and the previous geometry
                    // is kept.
                    if (left < 0 || top < 0 ||
                        width < minimumFrame || height < minimumFrame ||
                        left + width > PageWidth || top + height > PageHeight ||
                        radius < 0 || radius > Math.Min(width, height) / 2
                        || Math.Abs(tilt) > 20)
                        return;
                    // A missing active key means inactive. A non-bool value throws and the whole
                    // message is dropped.
                    bool active = message.ContainsKey(StringTable.GetEntry139()) && (bool)message[StringTable.GetEntry139()];
                    // The region is rebuilt when hitActive flips, or when, outside view GetEntry66
                    // and while active, the summed absolute change of the four edges exceeds 0.1
                    // px. For example, left and top each moving by 0.05 sums to exactly 0.1, which
                    // does not trigger a rebuild.
                    bool regionChanged = hitActive != active || (view != StringTable.GetEntry66() && active != false && Math.Abs(screenLeft - left) + Math.Abs(screenTop - top) + Math.Abs(screenWidth - width) + Math.Abs(screenHeight - height) > 0.1);
                    screenLeft = left; screenTop = top; screenWidth = width; screenHeight = height; screenRadius = radius; screenTilt = tilt;
                    hitActive = active;
                    // The first active frame after a transfer ends the transfer and resets dock
                    // and card placement.
                    if (active && transferring)
                    {
                        transferring = false;
                        dockCenter = null;
                        dockVisual = null;
                        UpdateDockSurface(true);
                        PlaceCard();
                        if (deferredView != null)
                        {
                            string wanted = deferredView;
                            deferredView = null;
                            // A view deferred during the transfer is opened through BeginInvoke,
                            // so navigation starts after this handler returns.
                            BeginInvoke((Action)(() => NavigateToViewAsync(wanted)));
                        }
                    }
                    if (regionChanged) ApplyWindowRegion();
                    // The eye point is the centre of the eye rectangle: left 10 and width 20 give
                    // eyeX 20. These reads run after the geometry is stored, so a missing eye
                    // entry keeps the new frame and leaves eyeX and eyeY unchanged.
                    Dictionary<string, object> eye = message[StringTable.GetEntry140()] as Dictionary<string, object>;
                    eyeX = ReadNumberSetting(eye, StringTable.GetEntry95()) + ReadNumberSetting(eye, StringTable.GetEntry97()) / 2;
                    eyeY = ReadNumberSetting(eye, StringTable.GetEntry96()) + ReadNumberSetting(eye, StringTable.GetEntry98()) / 2;
                }
                else if (type == StringTable.GetEntry121())
                {
                    // Every view other than GetEntry66 forces TopMost, and returning to GetEntry66
                    // does not clear it. hitActive is cleared, so the page area passes input
                    // through until the next active frame.
                    view = message[StringTable.GetEntry141()] as string;
                    if (view != StringTable.GetEntry66() && !TopMost) TopMost = true;
                    hitActive = false;
                    ApplyWindowRegion();
                    // Preview timing: elapsed ticks × 1000 / Frequency gives milliseconds from the
                    // click to this view change. The value is saved with the view and the system
                    // double-click time, and clickStarted is reset so only the first change is
                    // recorded.
                    if (preview && clickStarted != 0 && !preparingViewport)
                    {
                        WriteDataFile(StringTable.GetEntry142(), JsonCodec.Serialize(new InteractionTiming<double, string, int>((Stopwatch.GetTimestamp() - clickStarted) * 1000.0 / Stopwatch.Frequency, view, SystemInformation.DoubleClickTime)));
                        clickStarted = 0;
                    }
                    // Outside preview, non-GetEntry66 views take activation and keyboard focus in
                    // the browser.
                    if (view != StringTable.GetEntry66() && !preview)
                    {
                        Activate();
                        browser.Focus();
                    }
                }
                else if (type == StringTable.GetEntry135())
                {
                    TaskCompletionSource<bool> painted;
                    // TrySetResult lets repeated paint reports for one frame id pass without
                    // throwing.
                    if (viewportFrames.TryGetValue(message[StringTable.GetEntry115()] as string, out painted))
                        painted.TrySetResult(true);
                }
                else if (type == StringTable.GetEntry136())
                {
                    // The type field is removed so that only the payload is saved.
                    message.Remove(StringTable.GetEntry123());
                    WriteDataFile(StringTable.GetEntry143(), JsonCodec.Serialize(message));
                }
                else if (type == StringTable.GetEntry137())
                {
                    message.Remove(StringTable.GetEntry123());
                    WriteDataFile(StringTable.GetEntry144(), JsonCodec.Serialize(message));
                }
                else if (type == StringTable.GetEntry132())
                {
                    NavigateToViewAsync(message[StringTable.GetEntry141()] as string);
                }
                else if (type == StringTable.GetEntry122())
                {
                    ShowPendingArrival();
                }
                else if (type == StringTable.GetEntry138())
                {
                    message.Remove(StringTable.GetEntry123());
                    WriteDataFile(StringTable.GetEntry145(), JsonCodec.Serialize(message));
                }
                else if (type == StringTable.GetEntry105())
                {
                    message.Remove(StringTable.GetEntry123());
                    // When a GetEntry146 action targets the current candidate while DockNotice
                    // holds, the notice deadline is cleared and the dock surface refreshed. The
                    // message is forwarded in every case.
                    if (DockNotice && message.ContainsKey(StringTable.GetEntry105()) && (string)message[StringTable.GetEntry105()] == StringTable.GetEntry146() && message.ContainsKey(StringTable.GetEntry147()) && (string)message[StringTable.GetEntry147()] == candidateId)
                    {
                        dockNoticeUntil = 0;
                        UpdateDockSurface(true);
                    }
                    DispatchBridgeAction(message);
                }
                else if (type == StringTable.GetEntry129())
                {
                    // Presses during a transfer are ignored. clickEligible defaults to true when
                    // its key is absent, and allowDrag defaults to false.
                    if (transferring) return;
                    clickEligible = !message.ContainsKey(StringTable.GetEntry148()) || (bool)message[StringTable.GetEntry148()];
                    allowDrag = message.ContainsKey(StringTable.GetEntry149()) && (bool)message[StringTable.GetEntry149()];
                    // Stores the press position, the last cursor position used for the per-move
                    // delta, the surface offset at press time, and the press time, all of which
                    // ContinueDrag and EndDrag read.
                    down = GetCursorPosition();
                    jellyCursor = down;
                    origin = GetSurfaceOffset();
                    pressBegan = DateTime.UtcNow;
                    moved = false;
                    dragging = true;
                }
                else if (type == StringTable.GetEntry130())
                {
                    ContinueDrag();
                }
                else if (type == StringTable.GetEntry131())
                {
                    EndDrag();
                }
                else if (type == StringTable.GetEntry133())
                {
                    CancelPendingClick();
                    ShowMenuAt(popup, GetCursorPosition());
                }
            }
            catch {}
        }

        void RepositionUpdateNotice()
        {
            // Does nothing when there is no notice or it was disposed.
            if (updateNotice == null || updateNotice.IsDisposed) return;
            Rectangle bounds = Bounds;
            // Skips repositioning while the notice is visible and neither the form bounds nor the
            // tray-hidden state changed since the last placement.
            if (updateNotice.Visible && bounds == lastNoticeBounds && hiddenToTray == lastNoticeHidden) return;
            lastNoticeBounds = bounds;
            lastNoticeHidden = hiddenToTray;
            Rectangle viewport = ComputeSurfaceBounds(view);
            // The work area is taken at the centre of the current view's surface, so the notice
            // stays on the monitor that shows the view.
            Rectangle area = GetWorkAreaAt(new Point(viewport.Left + viewport.Width / 2, viewport.Top + viewport.Height / 2));
            updateNotice.PositionNear(viewport, area, hiddenToTray);
        }

        void ShowUpdateNotice()
        {
            if (IsDisposed || Disposing) return;
            // The prompt is created once and reused. Status is refreshed on every call, and the
            // notice is positioned before Show, so it first appears in place.
            if (updateNotice == null)
            {
                updateNotice = new UpdatePromptForm(StartInstallAsync);
                updateNotice.FormClosed += OnFormClosedClearNotice;
            }
            updateNotice.ShowStatus(availableUpdate.version, updateStatus);
            RepositionUpdateNotice();
            if (!updateNotice.Visible) updateNotice.Show();
        }

        string UpdateLauncher { get { return Environment.GetEnvironmentVariable(StringTable.GetEntry150()); } }
        /// <summary>
        /// File.Exists returns false for a null path, so this is false when the environment
        /// variable is unset.
        /// </summary>
        bool HasUpdateLauncher { get { return File.Exists(UpdateLauncher); } }

        void DispatchBridgeAction(Dictionary<string, object> message)
        {
            try
            {
                // A message with no action key takes the GetEntry74 fallback, which goes on
                // through the checks below.
                string action = message.ContainsKey(StringTable.GetEntry105()) ? message[StringTable.GetEntry105()] as string : StringTable.GetEntry74();
                if (action == StringTable.GetEntry151()) { StartCheckForUpdatesAsync(); return; }
                if (action == StringTable.GetEntry152()) { RunAutomaticUpdateAsync(false); return; }
                if (action == StringTable.GetEntry153()) { StartInstallAsync(); return; }
                // Native host installation is handled here and never written to disk. Any failure
                // shows a message box instead.
                if (action == StringTable.GetEntry154())
                {
                    try
                    {
                        NativeHostInstaller.Install(program, data, message.ContainsKey(StringTable.GetEntry155()) ? message[StringTable.GetEntry155()] as string : StringTable.GetEntry74());
                    }
                    catch
                    {
                        MessageBox.Show(this, StringTable.GetEntry156(), StringTable.GetEntry54());
                    }
                    return;
                }
                // Actions outside this set are dropped without effect.
                if (!new HashSet<string> { StringTable.GetEntry157(), StringTable.GetEntry158(), StringTable.GetEntry159(), StringTable.GetEntry160(), StringTable.GetEntry161(), StringTable.GetEntry162(), StringTable.GetEntry163(), StringTable.GetEntry164(), StringTable.GetEntry165(), StringTable.GetEntry166(), StringTable.GetEntry167(), StringTable.GetEntry168(), StringTable.GetEntry169(), StringTable.GetEntry170(), StringTable.GetEntry171(), StringTable.GetEntry172(), StringTable.GetEntry146(), StringTable.GetEntry173(), StringTable.GetEntry106(), StringTable.GetEntry174(), StringTable.GetEntry175(), StringTable.GetEntry176(), StringTable.GetEntry177(), StringTable.GetEntry178(), StringTable.GetEntry179(), StringTable.GetEntry180(), StringTable.GetEntry181(), StringTable.GetEntry182(), StringTable.GetEntry183(), StringTable.GetEntry184(), StringTable.GetEntry185(), StringTable.GetEntry186(), StringTable.GetEntry187(), StringTable.GetEntry188(), StringTable.GetEntry189(), StringTable.GetEntry190(), StringTable.GetEntry191() }.Contains(action)) return;
                if (action == StringTable.GetEntry191()) { SendDockEdgeState(); return; }
                // Hides the tray icon and then still saves the action.
                if (action == StringTable.GetEntry172() && tray != null) tray.Visible = false;
                // Opens a folder picker that starts at saveDirectory, else at the GetEntry193
                // folder under home, else at home itself. On OK it sends a GetEntry106 action
                // carrying the chosen path, which passes the same checks and is saved. Cancel
                // saves nothing.
                if (action == StringTable.GetEntry177())
                {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                    {
                        dialog.Description = StringTable.GetEntry192();
                        dialog.SelectedPath = Directory.Exists(saveDirectory) ? saveDirectory : Directory.Exists(Path.Combine(home, StringTable.GetEntry193())) ? Path.Combine(home, StringTable.GetEntry193()) : home;
                        if (dialog.ShowDialog(this) == DialogResult.OK) DispatchBridgeAction(new Dictionary<string, object> { { StringTable.GetEntry105(), StringTable.GetEntry106() }, { StringTable.GetEntry107(), new Dictionary<string, object> { { StringTable.GetEntry194(), dialog.SelectedPath } } } });
                    }
                    return;
                }
                // Navigates to view GetEntry66 and still saves the action.
                if (action == StringTable.GetEntry161()) NavigateToViewAsync(StringTable.GetEntry66());
                // UTC ticks plus a fresh Guid keep names unique even when two actions land in the
                // same tick.
                string name = DateTime.UtcNow.Ticks.ToString(StringTable.GetEntry195()) + StringTable.GetEntry196() + Guid.NewGuid().ToString(StringTable.GetEntry13());
                string path = Path.Combine(data, StringTable.GetEntry76(), name);
                // The file is written under the GetEntry197 extension and then renamed to
                // GetEntry198. A reader that looks only for GetEntry198 files therefore never sees
                // partial content.
                File.WriteAllText(path + StringTable.GetEntry197(), JsonCodec.Serialize(message));
                File.Move(path + StringTable.GetEntry197(), path + StringTable.GetEntry198());
            }
            catch {}
        }

        void MoveDragWindow(int x, int y, Point origin, Point drag)
        {
            Rectangle area = GetWorkAreaAt(drag);
            // Clamps the visible frame, not the whole surface, inside the work area under the
            // cursor. For example, with area X 0..1920, screenLeft 100, screenWidth 200, origin.X
            // 1700 and x 100, the wanted left of 1900 clamps to 1720, giving a surface X of 1620.
            int left = Math.Max(area.Left, Math.Min(area.Right - (int)screenWidth, origin.X + (int)screenLeft + x));
            int top = Math.Max(area.Top, Math.Min(area.Bottom - (int)screenHeight, origin.Y + (int)screenTop + y));
            Point next = new Point(left - (int)screenLeft, top - (int)screenTop);
            // The surface moves only when the offset actually changed.
            if (next != GetSurfaceOffset()) MoveSurface(next.X, next.Y, true);
        }

        void ContinueDrag()
        {
            if (!dragging) return;
            Point location = GetCursorPosition();
            // During a dock pull, the cursor offset from pullCenter drives the pull animation,
            // which runs only when that offset changes. The window itself does not move.
            if (dockPull.Enabled)
            {
                Point offset = new Point(location.X - pullCenter.X, location.Y - pullCenter.Y);
                if (offset != pullTo)
                {
                    pullTo = offset;
                    AnimateDockPull();
                }
                return;
            }
            // dx and dy are the change since the previous move. moveX and moveY are the total
            // change since the press.
            int dx = location.X - jellyCursor.X, dy = location.Y - jellyCursor.Y;
            jellyCursor = location;
            int moveX = location.X - down.X, moveY = location.Y - down.Y;
            // More than 5 px of Manhattan distance marks the press as a drag and cancels any
            // pending click. For example, 3 and 3 give 6, which counts as moved. moved stays set
            // until the next press.
            if (Math.Abs(moveX) + Math.Abs(moveY) > 5) { moved = true; CancelPendingClick(); }
            if (moved && allowDrag)
            {
                // When TryDockAt returns true, this move does not drag the window.
                if (TryDockAt(location)) return;
                MoveDragWindow(moveX, moveY, origin, location);
                // In view GetEntry66, the per-move delta is passed to the page script.
                if (view == StringTable.GetEntry66() && ready && (dx != 0 || dy != 0))
                    browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetEntry199() + dx + StringTable.GetEntry71() + dy + StringTable.GetEntry69());
            }
        }

        void EndDrag()
        {
            if (!dragging) return;
            // Dock candidate and preview are cleared on every release, and dockLastHover stores
            // the release time.
            dragging = false; dockCandidate = 0; dockPreview = false; dockLastHover = NowMilliseconds();
            if (view == StringTable.GetEntry66() && ready)
                browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetEntry200());
            // Ends an edge drag and releases mouse capture.
            if (edgeDragging)
            {
                edgeDragging = false;
                Capture = false;
                if (ready) browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetEntry201());
            }
            if (moved)
            {
                if (allowDrag)
                {
                    // A finished drag saves the new anchor unless a dock pull is running. In view
                    // GetEntry66 with docking on, it also saves the dock state.
                    if (!dockPull.Enabled) UpdateAnchor(true);
                    if (view == StringTable.GetEntry66() && dockEnabled)
                    {
                        SaveDockState();
                        UpdateDockSurface(dockEdge != 0);
                    }
                }
            }
            else
            {
                // A press without movement that is not click-eligible does nothing. A press held
                // over 550 ms opens the menu; a shorter one counts as a click.
                if (!clickEligible) return;
                if ((DateTime.UtcNow - pressBegan).TotalMilliseconds > 550)
                {
                    CancelPendingClick();
                    ShowMenuAt(popup, GetCursorPosition());
                }
                else HandleClick();
            }
        }

        /// <summary>
        /// True only while the single timer runs and the double-click deadline has not passed.
        /// </summary>
        bool PendingClick { get { return single.Enabled && DateTime.UtcNow < doubleClickUntil; } }
        Rectangle GetDoubleClickArea()
        {
            Size tolerance = SystemInformation.DoubleClickSize;
            // The area is centred on the first click and is at least 8×8. For example, a
            // DoubleClickSize of 4×4 gives a half-size of 2, raised to 4, so the rectangle starts
            // 4 px left of and above the click and is 8 px wide.
            return new Rectangle(firstClickPoint.X - Math.Max(4, tolerance.Width / 2), firstClickPoint.Y - Math.Max(4, tolerance.Height / 2), Math.Max(8, tolerance.Width), Math.Max(8, tolerance.Height));
        }
        Point GetClickPoint()
        {
            // In preview, a diagnostic point set for testing replaces the real cursor.
            return preview && diagnosticClickPoint.HasValue ? diagnosticClickPoint.Value : GetCursorPosition();
        }
        bool IsInDoubleClickArea(Point location) { return PendingClick && GetDoubleClickArea().Contains(location); }
        void CancelPendingClick()
        {
            // When nothing is pending, it returns early, skipping the region rebuild.
            if (!single.Enabled && clickGuard == null) return;
            single.Stop();
            doubleClickUntil = DateTime.MinValue;
            if (clickGuard != null) { clickGuard.Dispose(); clickGuard = null; }
            // The rebuild removes the double-click area from the region and can make the window
            // click-through again.
            ApplyWindowRegion();
        }
        void HandleClick()
        {
            if (preview) clickStarted = Stopwatch.GetTimestamp();
            Point location = GetClickPoint();
            // A second click inside the area before the deadline goes to view GetEntry93.
            if (IsInDoubleClickArea(location))
            {
                CancelPendingClick();
                NavigateToViewAsync(StringTable.GetEntry93());
                return;
            }
            // Stores the first click, sets the deadline and restarts the single timer. It then
            // switches at once between GetEntry66 and GetEntry108, so a double click first toggles
            // the view before going to GetEntry93.
            firstClickPoint = location;
            doubleClickUntil = DateTime.UtcNow.AddMilliseconds(SystemInformation.DoubleClickTime);
            single.Stop();
            single.Start();
            NavigateToViewAsync(view == StringTable.GetEntry66() ? StringTable.GetEntry108() : StringTable.GetEntry66());
        }

        /// <summary>
        /// Returns a signed distance to the hit shape: zero or less means inside, and WndProc
        /// treats anything above zero as pass-through. The shape depends on the view, the dock edge
        /// and the transfer state.
        /// </summary>
        double GetHitDistance(Point point)
        {
            if (view == StringTable.GetEntry93() && !transferring)
            {
                // For view GetEntry93, the shape joins a 30 px circle around the face centre with
                // a rounded rectangle inset by 18 px. Where the two distances are within 18 px of
                // each other, up to 4.5 px (18 × 0.25) is taken off, which fills the seam between
                // them.
                double dx = point.X - (screenLeft + PanelFaceCenter), dy = point.Y - (screenTop + PanelFaceCenter);
                double outer = Math.Sqrt(dx * dx + dy * dy) - 30;
                dx = Math.Abs(point.X - (screenLeft + 18 + (screenWidth - 18) / 2)) - ((screenWidth - 18) / 2 - 22);
                dy = Math.Abs(point.Y - (screenTop + 18 + (screenHeight - 18) / 2)) - ((screenHeight - 18) / 2 - 22);
                double inner = Math.Sqrt(Math.Pow(Math.Max(dx, 0), 2) + Math.Pow(Math.Max(dy, 0), 2)) + Math.Min(Math.Max(dx, dy), 0) - 22;
                double bridge = Math.Max(18 - Math.Abs(inner - outer), 0) / 18.0;
                return Math.Min(inner, outer) - bridge * bridge * 18 * 0.25;
            }
            if (view == StringTable.GetEntry66() && dockEdge != 0 && !transferring && point.X >= screenLeft && point.X <= screenLeft + screenWidth && point.Y >= screenTop && point.Y <= screenTop + screenHeight)
            {
                // dockEdge 1 and 2 use a shape that tapers along X from 26% (or 74%) of the width.
                // Other edges taper along Y in the same way. along² + across² − 1 stays zero or
                // less within the normalized unit ellipse.
                bool vertical = dockEdge <= 2;
                double along = vertical ?
                    Math.Max(0, dockEdge == 1 ? point.X - screenLeft - screenWidth * 0.26 : screenLeft + screenWidth * 0.74 - point.X) / (screenWidth * 0.74) :
                    Math.Max(0, Math.Abs(point.X - screenLeft - screenWidth / 2.0) - screenWidth * 0.16) / (screenWidth * 0.34);
                double across = vertical ?
                    Math.Max(0, Math.Abs(point.Y - screenTop - screenHeight / 2.0) - screenHeight * 0.16) / (screenHeight * 0.34) :
                    Math.Max(0, dockEdge == 3 ? point.Y - screenTop - screenHeight * 0.26 : screenTop + screenHeight * 0.74 - point.Y) / (screenHeight * 0.74);
                return along * along + across * across - 1;
            }
            // A rounded-rectangle distance. For example, with width and height 100 and radius 10,
            // the centre gives −50 (inside), while the top-left corner gives about 46.6 (outside).
            double outsideX = Math.Abs(point.X - screenLeft - screenWidth / 2.0) - (screenWidth / 2.0 - screenRadius);
            double outsideY = Math.Abs(point.Y - screenTop - screenHeight / 2.0) - (screenHeight / 2.0 - screenRadius);
            return Math.Sqrt(Math.Pow(Math.Max(outsideX, 0), 2) + Math.Pow(Math.Max(outsideY, 0), 2)) + Math.Min(Math.Max(outsideX, outsideY), 0) - screenRadius;
        }

        protected override void WndProc(ref Message m)
        {
            // A registered show-existing message is handled only when Text equals GetEntry61. Once
            // ready, auto-activation is posted. Before that, the window is shown and GetEntry93 is
            // deferred until a later active frame ends the transfer. A result of 1 tells the
            // sender the message was handled.
            if (showExistingMessage != 0 && m.Msg == (long)showExistingMessage && Text == StringTable.GetEntry61())
            {
                if (ready)
                    BeginInvoke((Action)SendAutoActivation);
                else
                {
                    hiddenToTray = false;
                    Show();
                    deferredView = StringTable.GetEntry93();
                }
                m.Result = new IntPtr(1);
                return;
            }
            // WM_NCHITTEST: lParam holds screen coordinates as signed 16-bit halves. The casts
            // through short keep negative positions on monitors left of or above the primary one.
            if (m.Msg == 0x0084)
            {
                long packed = m.LParam.ToInt64();
                Point point = new Point((int)(short)(packed & 0xffff), (int)(short)((packed >> 16) & 0xffff));
                Point origin = GetClientOrigin();
                // The hit test returns HTTRANSPARENT (−1) unless the point is in the pending
                // double-click area. Otherwise it does so when hit testing is inactive, the point
                // is near a screen edge, or the point lies outside the shape measured in client
                // coordinates.
                if (!IsInDoubleClickArea(point) && (!hitActive || IsNearScreenEdge(point) || GetHitDistance(new Point(point.X - origin.X, point.Y - origin.Y)) > 0)) { m.Result = new IntPtr(-1); return; }
            }
            base.WndProc(ref m);
        }

        void UpdateAnchor(bool allowCentered = false)
        {
            // No anchor is saved before the page reports an active frame.
            if (!hitActive) return;
            Point point = GetClientOrigin();
            Point next = new Point(point.X + (int)Math.Round(screenLeft), point.Y + (int)Math.Round(screenTop));
            // In view GetEntry66, the anchor is saved as x and y joined by GetEntry71, and only
            // while undocked.
            if (view == StringTable.GetEntry66()) { if (dockEdge != 0) return; anchor = next; WriteDataFile(StringTable.GetEntry79(), anchor.X + StringTable.GetEntry71() + anchor.Y); }
            else if (view == StringTable.GetEntry93())
            {
                if (dockEdge != 0) return;
                // Without allowCentered, the existing anchor is kept and saved again unchanged.
                if (allowCentered)
                {
                    Rectangle area = GetWorkAreaAt(next);
                    // The anchor is offset by PanelBallOffset and clamped so a window of size OrbSize stays inside
                    // the work area.
                    anchor = new Point(Math.Max(area.Left, Math.Min(area.Right - OrbSize, next.X + PanelBallOffset)), Math.Max(area.Top, Math.Min(area.Bottom - OrbSize, next.Y + PanelBallOffset)));
                }
                WriteDataFile(StringTable.GetEntry79(), anchor.X + StringTable.GetEntry71() + anchor.Y);
            }
            else if (view == StringTable.GetEntry108()) { cardAnchor = next; WriteDataFile(StringTable.GetEntry80(), next.X + StringTable.GetEntry71() + next.Y); }
        }
        /// <summary>
        /// Write errors are ignored, so saving never interrupts the caller.
        /// </summary>
        void WriteDataFile(string name, string value) { try { File.WriteAllText(Path.Combine(data, name), value); } catch {} }

        protected override CreateParams CreateParams
        {
            // Adds WS_EX_NOREDIRECTIONBITMAP to the extended style and CS_DBLCLKS to the class
            // style.
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00200000; p.ClassStyle |= 0x00000008; return p; }
        }

        void ApplyWindowRegion()
        {
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // When inactive, the region covers the whole page layout. When active, it covers
                // the browser viewport. The translation makes both relative to the viewport
                // origin.
                if (!hitActive) path.AddRectangle(new Rectangle(0, 0, PageWidth, PageHeight));
                else path.AddRectangle(browser.Viewport);
                using (System.Drawing.Drawing2D.Matrix move = new System.Drawing.Drawing2D.Matrix())
                {
                    move.Translate(-browser.Viewport.X, -browser.Viewport.Y);
                    path.Transform(move);
                }
                Region region = new Region(path);
                // During a pending click, the double-click area is converted from screen
                // coordinates into the same space and added, so a second click lands on the
                // window.
                if (hitActive && PendingClick)
                {
                    Rectangle clickRegion = GetDoubleClickArea();
                    Point layoutOrigin = GetClientOrigin();
                    clickRegion.Offset(-layoutOrigin.X - browser.Viewport.X, -layoutOrigin.Y - browser.Viewport.Y);
                    region.Union(clickRegion);
                }
                // The new region is set before the old one is disposed, so the form never holds a
                // disposed region.
                Region old = Region;
                Region = region;
                if (old != null) old.Dispose();
            }
            if (IsHandleCreated)
            {
                // In the extended style (GWL_EXSTYLE, −20), WS_EX_TRANSPARENT (0x20) is cleared
                // while hit testing is active or a click is pending, and set otherwise.
                long style = GetWindowLongPtr(Handle, -20).ToInt64();
                SetWindowLongPtr(Handle, -20, new IntPtr((hitActive || PendingClick) ? style & ~0x20 : style | 0x20));
            }
        }

        /// <summary>
        /// Skips background erasing, leaving all painting of the surface to the browser.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
    }
}
