/*
 * Docks the companion surface to a screen edge and keeps a web page drawing the matching look.
 * TryDockAt is driven with cursor positions; it picks an edge after a short dwell, follows the
 * cursor along that edge, or releases the surface with a pull animation. UpdateDockSurface then
 * sends the page a serialized look by script and moves the native window so a chosen page point
 * sits over the dock rectangle. Edges are numbered 0 for undocked and 1 to 4 for left, right, top
 * and bottom. Page points are mapped to the screen by adding GetSurfaceOffset. The dock edge and
 * point persist in a comma-separated data file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using App.Resources;

namespace App.Downloads
{
    internal sealed partial class CompanionForm : System.Windows.Forms.Form {
        /// <summary>
        /// Of these constants, only OrbSize is read in this part: when undocked, the surface bounds
        /// are an OrbSize square at anchor.
        /// </summary>
        private const int OrbLeft = 448, OrbTop = 616, PageWidth = 1024, PageHeight = 1360, OrbSize = 68;
        private const int PanelFaceCenter = 40;
        private const int PanelBallOffset = 6;
        private const string NormalWindowTitle = "Grabug 卡布 · 表情球";
        /// <summary>
        /// Entering a dock needs the cursor within 40 px of an edge, but a docked surface stays
        /// docked until the cursor is more than 56 px away. The gap stops a cursor resting near the
        /// threshold from docking and undocking on every move.
        /// </summary>
        private const int DockEntryDistance = 40, DockReleaseDistance = 56;

        private ThreadExceptionEventHandler diagnosticException;
        private bool memoryLow;
        private bool coreBusy;
        private bool memoryHintSupported;
        private bool collectingIdle;
        private bool collectedForIdle;
        private bool idleCollectionSupported;
        private int idleCollections;
        private long lastIdleGcMs;
        private DateTime lastContent;
        private DateTime lastInteraction;
        private readonly SemaphoreSlim viewportGate;
        private readonly Dictionary<string, TaskCompletionSource<bool>> viewportFrames;
        private bool preparingViewport;
        private int viewportFallbacks;
        private int viewportRecoveries;
        private int holdFailures;
        private long lastViewportMs;
        private DownloadManager downloadManager;
        private NotifyIcon tray;
        private Icon trayArtwork;
        private Font menuFont;
        private ContextMenuStrip popup;
        private readonly string program;
        private readonly string data;
        private readonly string home;
        private readonly bool preview;
        private FileSystemWatcher stateWatcher;
        private volatile bool stateDirty;
        private WebViewHost browser;
        private bool recoveringRenderer;
        private bool everReady;
        private bool rebuildRenderer;
        private TaskCompletionSource<bool> rendererDocumentReady;
        private int browserGeneration;
        private int rendererRecoveries;
        private string rendererReturnView;
        private string requestedView;
        private readonly System.Windows.Forms.Timer ticker;
        private readonly System.Windows.Forms.Timer single;
        private readonly JavaScriptSerializer json;
        private Point down;
        private Point origin;
        private Point lastCursor;
        private Point anchor;
        private Point jellyCursor;
        private Point? cardAnchor;
        private bool hiddenToTray;
        private bool hiddenByPreference;
        private bool autoDownload;
        private bool showOrb;
        private bool showDock;
        private NotificationForm linkToast;
        private string candidateId;
        private string candidateTitle;
        private string notifiedCandidate;
        private bool clickEligible;
        private bool transferring;
        private bool allowClose;
        private string deferredView;
        private Point pendingOrigin;
        private Dictionary<string, object> pendingArrival;
        private DateTime pressBegan;
        private DateTime lastMouse;
        private DateTime gazeHoldUntil;
        private DateTime automationUntil;
        private bool dragging;
        private bool moved;
        private bool allowDrag;
        private bool ready;
        private bool receiving;
        private bool soundEnabled;
        private bool ticking;
        private bool hitActive;
        private string saveDirectory;
        private string lastState;
        private string view;
        private int ticks;
        private int transferToken;
        private bool dockEnabled;
        private bool dockTopmost;
        private bool dockShowProgress;
        private bool dockPreview;
        private bool dockAwake;
        /// <summary>
        /// Zero means undocked; 1 to 4 choose the left, right, top or bottom edge, as
        /// DistanceToEdge interprets them.
        /// </summary>
        private int dockEdge;
        /// <summary>
        /// The edge the cursor is currently near but not yet docked to. dockSince records when it
        /// became the candidate, and docking waits 200 ms from then.
        /// </summary>
        private int dockCandidate;
        private long dockSince;
        private long dockLastHover;
        private Point dockPoint;
        /// <summary>
        /// The page point, in viewport coordinates, that is kept over the centre of the dock
        /// rectangle. Null when undocked; TryDockAt clears it only after a final UpdateDockSurface
        /// call.
        /// </summary>
        private Point? dockCenter;
        /// <summary>
        /// Added to dockCenter so a dock can be entered without moving the window when the target
        /// is at most 24 px off.
        /// </summary>
        private Point dockOffset;
        private readonly System.Windows.Forms.Timer dockPull;
        /// <summary>
        /// The pull fields animate the window from pullFrom to pullTo over 48 ms once a docked
        /// surface is dragged away. pullCenter is the page point that follows the cursor.
        /// </summary>
        private Point pullFrom;
        private Point pullTo;
        private Point pullCenter;
        private Point pullLast;
        private long pullStarted;
        private string dockVisual;
        private bool dockTaskActive;
        private bool dockTaskAwake;
        /// <summary>
        /// This field and dockNoticeUntil are NowMilliseconds deadlines, so wall-clock changes do
        /// not affect them.
        /// </summary>
        private long dockTaskDoneUntil;
        private long dockNoticeUntil;
        private bool dockNoticeAwake;
        private string dockNotifiedCandidate;
        private Point firstClickPoint;
        private DateTime doubleClickUntil;
        private long clickStarted;
        private ClickCatcherForm clickGuard;
        private Point? diagnosticClickPoint;
        private bool edgeDragging;
        private double screenLeft;
        private double screenTop;
        private double screenWidth;
        private double screenHeight;
        private double screenRadius;
        private double screenTilt;
        private double eyeX;
        private double eyeY;
        private Point? diagnosticDragCursor;
        private DateTime automaticUpdateAt;
        private bool updateBusy;
        private bool updateRequested;
        private UpdateChecker.ReleaseInfo availableUpdate;
        private string updateStatus;
        private UpdatePromptForm updateNotice;
        private Rectangle lastNoticeBounds;
        private bool lastNoticeHidden;

        /// <summary>
        /// Win32 entry points used to find windows, post messages, hit-test and move the surface,
        /// and read the monitor work area.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string message);
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern IntPtr WindowFromPoint(NativePoint point);
        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetCursorPos(out NativePoint point);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);
        [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref NativePoint point);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
        private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref NativeMonitorInfo info);
        [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);

        public CompanionForm(string root) : this(root, false, false)
        {
        }

        /// <summary>
        /// Finds a window by the title from the string table and posts it the message id in
        /// showExistingMessage. Nothing is posted when no window matches or the id is zero.
        /// </summary>
        public static void ShowExistingInstance()
        {
            IntPtr existing = FindWindow(null, StringTable.GetEntry61());
            if (existing != IntPtr.Zero && showExistingMessage != 0u)
                PostMessage(existing, showExistingMessage, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// While docked, visibility follows showDock; while undocked, it follows showOrb. The
        /// property returns the negation of that setting.
        /// </summary>
        private bool hideCompanions
        {
            get { return dockEdge == 0 ? !showOrb : !showDock; }
        }

        /// <summary>
        /// Runs on each dockPull tick. Progress is elapsed time over 48 ms, clamped to 0..1, then
        /// eased with a cubic ease-out. At 24 ms, progress is 0.5 and eased is 1 - 0.5³ = 0.875, so
        /// a pull from X 0 to X 100 is at 88 after Math.Round.
        /// </summary>
        private void AnimateDockPull()
        {
            double progress = Math.Max(0d, Math.Min(1d, (NowMilliseconds() - pullStarted) / 48d));
            double eased = 1d - (1d - progress) * (1d - progress) * (1d - progress);
            Point current = new Point((int)Math.Round(pullFrom.X + (pullTo.X - pullFrom.X) * eased), (int)Math.Round(pullFrom.Y + (pullTo.Y - pullFrom.Y) * eased));
            // The window is moved only when the rounded position changes, which avoids repeated
            // SetWindowPos calls with the same arguments.
            if (current != pullLast)
            {
                pullLast = current;
                MoveSurface(current.X, current.Y, true);
            }
            // When the pull ends, origin and down are re-based to the final position. Drag maths
            // that compares the cursor with down then continues from where the surface landed, and
            // down maps to the pulled page centre.
            if (progress >= 1d)
            {
                dockPull.Stop();
                origin = pullTo;
                down = new Point(pullTo.X + pullCenter.X, pullTo.Y + pullCenter.Y);
                if (!dragging)
                    UpdateAnchor(false);
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. Multiplying before dividing keeps sub-tick
        /// precision, and the source is monotonic, so every dock timer here compares values from
        /// this method only.
        /// </summary>
        private static long NowMilliseconds()
        {
            return System.Diagnostics.Stopwatch.GetTimestamp() * 1000L / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// The result is signed. It becomes negative when the point lies past the edge, and any
        /// edge value outside 1 to 3 is treated as the bottom edge.
        /// </summary>
        private static int DistanceToEdge(Rectangle area, Point point, int edge)
        {
            switch (edge)
            {
                case 1:
                    return point.X - area.Left;
                case 2:
                    return area.Right - point.X;
                case 3:
                    return point.Y - area.Top;
                default:
                    return area.Bottom - point.Y;
            }
        }

        internal static int NearestDockEdge(Rectangle area, Point point)
        {
            int nearest = 0;
            // Starting one past DockEntryDistance means an edge wins only when the point is at most
            // that far away. Zero is returned when no edge is that close, and on a tie the
            // lower-numbered edge wins.
            int best = DockEntryDistance + 1;
            for (int edge = 1; edge <= 4; edge++)
            {
                int distance = DistanceToEdge(area, point, edge);
                if (distance < best)
                {
                    best = distance;
                    nearest = edge;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Vertical edges (1 and 2) get a tall strip and horizontal edges a wide one, larger when
        /// expanded, and each is capped at the area size. The strip is centred on the point along
        /// the edge and pinned flush to the edge. For example, with edge 1, collapsed, area
        /// (0,0,1920,1040) and point (5,500): the size is 24x44, the top is 500-22 = 478, and the
        /// result is (0,478,24,44).
        /// </summary>
        internal static Rectangle ComputeDockRect(Rectangle area, Point point, int edge, bool expanded)
        {
            bool vertical = edge <= 2;
            int width = expanded ? (vertical ? 30 : 60) : (vertical ? 24 : 50);
            int height = expanded ? (vertical ? 52 : 28) : (vertical ? 44 : 22);
            width = Math.Min(width, area.Width);
            height = Math.Min(height, area.Height);
            int left = Math.Max(area.Left, Math.Min(area.Right - width, point.X - width / 2));
            int top = Math.Max(area.Top, Math.Min(area.Bottom - height, point.Y - height / 2));
            if (edge == 1) left = area.Left;
            if (edge == 2) left = area.Right - width;
            if (edge == 3) top = area.Top;
            if (edge == 4) top = area.Bottom - height;
            return new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Arms the notice for 5 s, at most once per candidate id, and only while docked, receiving
        /// and not auto-downloading. dockNoticeAwake freezes the awake state from that moment, so
        /// the notice keeps its size even if hover later changes dockAwake.
        /// </summary>
        private void ShowDockNotice()
        {
            if (dockEdge == 0 || dockPreview || dragging || DockMeter || !receiving || autoDownload || AreAllWindowsHidden() || candidateId.Length == 0 || candidateId == dockNotifiedCandidate)
                return;
            dockNoticeAwake = dockAwake;
            dockNoticeUntil = NowMilliseconds() + 5000L;
            dockNotifiedCandidate = candidateId;
        }

        /// <summary>
        /// True only inside the armed 5 s window. A running meter suppresses it, and it drops at
        /// once if the candidate is cleared or auto-download is turned on.
        /// </summary>
        private bool DockNotice
        {
            get { return receiving && !autoDownload && !DockMeter && candidateId.Length > 0 && NowMilliseconds() < dockNoticeUntil; }
        }

        /// <summary>
        /// The meter shows while a task is active and for 640 ms after it finishes, when
        /// ApplyDockTaskState set the linger deadline.
        /// </summary>
        private bool DockMeter
        {
            get { return dockTaskActive || NowMilliseconds() < dockTaskDoneUntil; }
        }

        /// <summary>
        /// The meter and notice each keep the expanded state captured when they began, and take
        /// precedence in that order. Otherwise the strip expands on hover, preview or drag, or
        /// while busy when dockShowProgress is set.
        /// </summary>
        private bool DockExpanded
        {
            get
            {
                if (DockMeter)
                    return dockTaskAwake;
                if (DockNotice)
                    return dockNoticeAwake;
                return dockAwake || dockPreview || dragging || (dockShowProgress && coreBusy);
            }
        }

        /// <summary>
        /// Messages without the status key are ignored. On the change from inactive to active, the
        /// current awake state is captured and any linger is cancelled. The 640 ms linger starts
        /// only when a running task reports one particular status while docked; other endings hide
        /// the meter at once.
        /// </summary>
        private void ApplyDockTaskState(Dictionary<string, object> message)
        {
            object value;
            if (!message.TryGetValue(StringTable.GetEntry62(), out value))
                return;
            bool active = (string)value == StringTable.GetEntry63() || (string)value == StringTable.GetEntry64();
            if (active && !dockTaskActive)
            {
                dockTaskAwake = dockAwake || dockPreview || dragging;
                dockTaskDoneUntil = 0L;
            }
            if (!active && dockTaskActive && (string)value == StringTable.GetEntry65() && dockEdge != 0)
                dockTaskDoneUntil = NowMilliseconds() + 640L;
            dockTaskActive = active;
        }

        /// <summary>
        /// With a meter or notice, the strip is lengthened along its edge: 126 or 96 px high on
        /// side edges, 140 or 100 px wide on top and bottom. It is re-centred on dockPoint and
        /// clamped to the area. For example, a meter on edge 1 with dockPoint.Y 20 and area top 0
        /// gives Y = max(0, 20-63) = 0.
        /// </summary>
        private Rectangle GetDockBounds()
        {
            int taskbarEdge;
            Rectangle area = GetDockTargetBounds(dockPoint, out taskbarEdge);
            Rectangle rect = ComputeDockRect(area, dockPoint, dockEdge, DockExpanded);
            if (!DockMeter && !DockNotice)
                return rect;
            if (dockEdge <= 2)
            {
                int height = Math.Min(DockMeter ? 126 : 96, area.Height);
                return new Rectangle(rect.X, Math.Max(area.Top, Math.Min(area.Bottom - height, dockPoint.Y - height / 2)), rect.Width, height);
            }
            int width = Math.Min(DockMeter ? 140 : 100, area.Width);
            return new Rectangle(Math.Max(area.Left, Math.Min(area.Right - width, dockPoint.X - width / 2)), rect.Y, width, rect.Height);
        }

        /// <summary>
        /// Measures against the full screen rather than the work area. Rectangle.Right and Bottom
        /// are exclusive, so the last pixel column or row is at distance 1, which is why edges 2
        /// and 4 allow 1 where edges 1 and 3 allow 0.
        /// </summary>
        private bool IsNearScreenEdge(Point point)
        {
            if (dockEdge == 0 || view != StringTable.GetEntry66() || transferring || dragging)
                return false;
            Rectangle screen = Screen.FromPoint(dockPoint).Bounds;
            return DistanceToEdge(screen, point, dockEdge) <= (dockEdge == 1 || dockEdge == 3 ? 0 : 1);
        }

        /// <summary>
        /// In SetWindowPos, -1 places the window among topmost windows and -2 among non-topmost
        /// ones. The surface leaves the topmost band only while docked, not previewing, and with
        /// dockTopmost off.
        /// </summary>
        private IntPtr SurfaceZOrder
        {
            get
            {
                bool belowTopmost = view == StringTable.GetEntry66() && dockEdge != 0 && !dockPreview && !dockTopmost;
                return new IntPtr(belowTopmost ? -2 : -1);
            }
        }

        /// <summary>
        /// Runs only once ready, in the dock view and not transferring. It computes the strip
        /// bounds and the page point to show there, sends the page a new look only when something
        /// changed, and then moves the window so that page point lands on the strip centre.
        /// </summary>
        private void UpdateDockSurface(bool reposition)
        {
            if (!ready || view != StringTable.GetEntry66() || transferring)
                return;
            ShowDockNotice();
            bool docked = dockEdge != 0;
            Rectangle bounds = docked ? GetDockBounds() : new Rectangle(anchor, new Size(OrbSize, OrbSize));
            // An undocked surface with no dock centre has nothing to send or move; it only makes
            // sure the form stays topmost.
            if (!docked && !dockCenter.HasValue)
            {
                if (!TopMost)
                    TopMost = true;
                return;
            }
            Rectangle viewport = browser.Viewport;
            // A dock centre is chosen again when it is missing or has fallen outside the viewport.
            // The centre of the screenLeft/Top/Width/Height rectangle is used if it lies at least
            // 42 px inside the viewport; otherwise the viewport centre is used, and the offset
            // resets.
            if (docked && (!dockCenter.HasValue || !viewport.Contains(dockCenter.Value)))
            {
                Point eye = new Point((int)Math.Round(screenLeft + screenWidth / 2d), (int)Math.Round(screenTop + screenHeight / 2d));
                dockCenter = Rectangle.Inflate(viewport, -42, -42).Contains(eye) ? eye : new Point(viewport.X + viewport.Width / 2, viewport.Y + viewport.Height / 2);
                dockOffset = Point.Empty;
            }
            // The fallback (482, 650) equals OrbLeft + OrbSize/2 and OrbTop + OrbSize/2, the
            // centre of the orb at its constant page position.
            Point center = dockCenter ?? new Point(482, 650);
            if (docked)
            {
                center.Offset(dockOffset);
                // A lengthened strip must fit inside the viewport, so the centre is clamped by
                // half the strip length. Using (h+1)/2 at the far side covers odd lengths: h 95
                // allows center.Y from Top+47 to Bottom-48.
                if (DockMeter || DockNotice)
                {
                    if (dockEdge <= 2)
                        center.Y = Math.Max(viewport.Top + bounds.Height / 2, Math.Min(viewport.Bottom - (bounds.Height + 1) / 2, center.Y));
                    else
                        center.X = Math.Max(viewport.Left + bounds.Width / 2, Math.Min(viewport.Right - (bounds.Width + 1) / 2, center.X));
                }
            }
            // The look is reduced to a delimited key, so the script runs only when a visible input
            // differs from the last one sent. Any field added to DockLook must also be added here,
            // or its changes will not be sent.
            string separator = StringTable.GetEntry67();
            string visual = string.Concat(new object[] { dockEdge, separator, bounds.Width, separator, bounds.Height, separator, center.X, separator, center.Y, separator, dockPreview, separator, dockShowProgress, separator, dockAwake, separator, DockMeter, separator, DockNotice });
            if (visual != dockVisual)
            {
                dockVisual = visual;
                browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetEntry68() + json.Serialize(new DockLook<int, int, int, int, int, bool, bool, bool, bool, bool>(dockEdge, bounds.Width, bounds.Height, center.X, center.Y, dockPreview, DockExpanded, dockShowProgress, docked && DockMeter, docked && DockNotice)) + StringTable.GetEntry69());
            }
            // Places the page point center at the strip centre. For example, strip (0,478,24,44)
            // has centre (12,500); with center (482,650), the offset is (-470,-150). The window is
            // moved only if the current offset differs.
            if (reposition && docked)
            {
                Point offset = GetSurfaceOffset();
                int left = bounds.X + bounds.Width / 2 - center.X;
                int top = bounds.Y + bounds.Height / 2 - center.Y;
                if (left != offset.X || top != offset.Y)
                    MoveSurface(left, top, false);
            }
            // The form stays topmost while undocked or previewing, and while docked only when
            // dockTopmost is set.
            bool topMost = !docked || dockPreview || dockTopmost;
            if (TopMost != topMost)
                TopMost = topMost;
        }

        /// <summary>
        /// Returns true when the dock logic took the cursor: it followed along the edge, released
        /// the surface, or docked it. Returns false while no edge has been held for 200 ms, so the
        /// caller handles the move as a normal drag.
        /// </summary>
        private bool TryDockAt(Point cursor)
        {
            if (!dockEnabled || view != StringTable.GetEntry66() || transferring)
                return false;
            int taskbarEdge;
            Rectangle area = GetDockTargetBounds(cursor, out taskbarEdge);
            long now = NowMilliseconds();
            if (dockEdge != 0)
            {
                // While docked, a cursor still within the release distance only slides the dock
                // point along the edge.
                if (DistanceToEdge(area, cursor, dockEdge) <= DockReleaseDistance)
                {
                    dockPoint = cursor;
                    UpdateDockSurface(true);
                    return true;
                }
                // Beyond the release distance, the surface is released: a pull is animated from
                // the current offset to where the page centre sits under the cursor. dockCenter is
                // cleared only after UpdateDockSurface(false), so the page still receives the
                // undocked look for that centre.
                Point center = dockCenter ?? new Point(482, 650);
                pullFrom = GetSurfaceOffset();
                pullLast = pullFrom;
                pullCenter = center;
                pullTo = new Point(cursor.X - center.X, cursor.Y - center.Y);
                pullStarted = NowMilliseconds();
                dockPull.Start();
                dockEdge = 0;
                dockPreview = false;
                dockCandidate = 0;
                UpdateDockSurface(false);
                dockCenter = null;
                return true;
            }
            // A bar edge wins whenever the cursor is within entry distance of it; otherwise the
            // nearest edge in range is used.
            int edge = taskbarEdge != 0 && DistanceToEdge(area, cursor, taskbarEdge) <= DockEntryDistance ? taskbarEdge : NearestDockEdge(area, cursor);
            // The current candidate is kept while in range and less than 6 px farther than the new
            // edge, which stops flicker in corners. For example, left at 30 px and top at 26 px
            // gives 30-26 = 4 < 6, so the candidate stays left.
            if (edge != 0 && edge != taskbarEdge && dockCandidate != 0 && DistanceToEdge(area, cursor, dockCandidate) <= DockEntryDistance && DistanceToEdge(area, cursor, dockCandidate) - DistanceToEdge(area, cursor, edge) < 6)
                edge = dockCandidate;
            // A change of candidate restarts the 200 ms dwell; losing every edge sets the
            // candidate to 0 and also restarts it.
            if (edge != dockCandidate)
            {
                dockCandidate = edge;
                dockSince = now;
            }
            if (edge == 0 || now - dockSince < 200L)
                return false;
            // A new dock starts in preview and awake, which keeps the surface topmost and expanded
            // while the cursor is still held.
            dockPoint = cursor;
            dockEdge = edge;
            dockPreview = true;
            dockAwake = true;
            Rectangle dockBounds = GetDockBounds();
            Point offset = GetSurfaceOffset();
            // target is the page point currently under the strip centre. It is clamped 50 px
            // inside the viewport. If the clamp moved it by at most 24 px on each axis, the
            // remainder goes into dockOffset and the window stays put; otherwise the window is
            // moved.
            Point target = new Point(dockBounds.X + dockBounds.Width / 2 - offset.X, dockBounds.Y + dockBounds.Height / 2 - offset.Y);
            Rectangle inner = Rectangle.Inflate(browser.Viewport, -50, -50);
            Point clamped = new Point(
                inner.Width > 0 ? Math.Max(inner.Left, Math.Min(inner.Right, target.X)) : inner.Left,
                inner.Height > 0 ? Math.Max(inner.Top, Math.Min(inner.Bottom, target.Y)) : inner.Top);
            dockCenter = clamped;
            bool near = Math.Abs(target.X - clamped.X) <= 24 && Math.Abs(target.Y - clamped.Y) <= 24;
            dockOffset = near ? new Point(target.X - clamped.X, target.Y - clamped.Y) : Point.Empty;
            UpdateDockSurface(!near);
            return true;
        }

        /// <summary>
        /// Hover counts only when the cursor is inside the strip and the window under it belongs to
        /// this form, so another window covering the strip does not wake it.
        /// </summary>
        private void RefreshCursorHover()
        {
            if (view != StringTable.GetEntry66() || transferring || dockEdge == 0 || dragging || hiddenToTray)
                return;
            Point cursor = GetCursorPosition();
            UpdateHoverAwake(GetDockBounds().Contains(cursor) && IsPointOverSelf(cursor), NowMilliseconds());
        }

        /// <summary>
        /// Hovering wakes the strip at once. It goes back to sleep only after 9 s without hover,
        /// and the surface is refreshed on every call.
        /// </summary>
        private void UpdateHoverAwake(bool hovering, long now)
        {
            if (hovering)
            {
                dockLastHover = now;
                dockAwake = true;
            }
            else if (dockAwake && now - dockLastHover >= 9000L)
            {
                dockAwake = false;
            }
            UpdateDockSurface(true);
        }

        /// <summary>
        /// Compares both the window under the point and its root ancestor (flag 2) with this form,
        /// so child windows of the web view count as the form.
        /// </summary>
        private bool IsPointOverSelf(Point point)
        {
            IntPtr window = WindowFromPoint(new NativePoint { X = point.X, Y = point.Y });
            return window == Handle || GetAncestor(window, 2u) == Handle;
        }

        /// <summary>
        /// Reads "edge,x,y". An edge outside 1..4 or a point not on any screen is ignored, and any
        /// read or parse error leaves the current dock state unchanged.
        /// </summary>
        private void LoadDockState()
        {
            try
            {
                string[] parts = File.ReadAllText(Path.Combine(data, StringTable.GetEntry70())).Split(new char[] { ',' });
                int edge = int.Parse(parts[0]);
                Point point = new Point(int.Parse(parts[1]), int.Parse(parts[2]));
                if (edge >= 1 && edge <= 4 && Screen.FromPoint(point).Bounds.Contains(point))
                {
                    dockEdge = edge;
                    dockPoint = point;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Preview docks are not saved. LoadDockState splits on commas, so the separator written
        /// here must be a comma for the file to load again.
        /// </summary>
        private void SaveDockState()
        {
            if (!dockPreview)
                WriteDataFile(StringTable.GetEntry70(), string.Concat(new object[] { dockEdge, StringTable.GetEntry71(), dockPoint.X, StringTable.GetEntry71(), dockPoint.Y }));
        }

        /// <summary>
        /// True when neither this form nor any undisposed owned form is visible and unminimized.
        /// Minimized windows count as hidden.
        /// </summary>
        private bool AreAllWindowsHidden()
        {
            if (Visible && WindowState != FormWindowState.Minimized)
                return false;
            foreach (Form owned in OwnedForms)
            {
                if (!owned.IsDisposed && owned.Visible && owned.WindowState != FormWindowState.Minimized)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// In preview, a set diagnostic cursor replaces the real one. If GetCursorPos fails,
        /// Cursor.Position is used instead.
        /// </summary>
        private Point GetCursorPosition()
        {
            if (preview && diagnosticDragCursor.HasValue)
                return diagnosticDragCursor.Value;
            NativePoint point;
            return GetCursorPos(out point) ? new Point(point.X, point.Y) : Cursor.Position;
        }

        /// <summary>
        /// Uses the monitor nearest the point (flag 2) and falls back to the primary screen's
        /// working area if the monitor info cannot be read.
        /// </summary>
        private static Rectangle GetWorkAreaAt(Point point)
        {
            NativeMonitorInfo info = default(NativeMonitorInfo);
            info.Size = Marshal.SizeOf(typeof(NativeMonitorInfo));
            if (GetMonitorInfo(MonitorFromPoint(new NativePoint { X = point.X, Y = point.Y }, 2u), ref info))
                return Rectangle.FromLTRB(info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom);
            return Screen.PrimaryScreen.WorkingArea;
        }

        /// <summary>
        /// Treats the bar, clipped to the screen, as an edge bar only if it is more than 4 px
        /// thick, elongated, at least half the screen's length and flush with a screen side. It
        /// then trims work on that side and returns the edge. For example, screen 1920x1080 with
        /// bar (0,1040)-(1920,1080) returns 4 and sets work's bottom to at most 1040.
        /// </summary>
        internal static int ClipWorkAreaToEdge(Rectangle screen, Rectangle bar, ref Rectangle work)
        {
            bar = Rectangle.Intersect(screen, bar);
            if (bar.Width <= 4 || bar.Height <= 4)
                return 0;
            if (bar.Width >= screen.Width / 2 && bar.Width > bar.Height)
            {
                if (bar.Top == screen.Top)
                {
                    work = Rectangle.FromLTRB(work.Left, Math.Max(work.Top, bar.Bottom), work.Right, work.Bottom);
                    return 3;
                }
                if (bar.Bottom == screen.Bottom)
                {
                    work = Rectangle.FromLTRB(work.Left, work.Top, work.Right, Math.Min(work.Bottom, bar.Top));
                    return 4;
                }
            }
            if (bar.Height >= screen.Height / 2 && bar.Height > bar.Width)
            {
                if (bar.Left == screen.Left)
                {
                    work = Rectangle.FromLTRB(Math.Max(work.Left, bar.Right), work.Top, work.Right, work.Bottom);
                    return 1;
                }
                if (bar.Right == screen.Right)
                {
                    work = Rectangle.FromLTRB(work.Left, work.Top, Math.Min(work.Right, bar.Left), work.Bottom);
                    return 2;
                }
            }
            return 0;
        }

        /// <summary>
        /// Work-area edges within 4 px of the screen are first snapped to the screen. That lets the
        /// surface dock against a thin or hidden bar, while a real bar is trimmed back again by
        /// ClipWorkAreaToEdge.
        /// </summary>
        private static Rectangle GetDockTargetBounds(Point point, out int taskbarEdge)
        {
            Rectangle screen = Screen.FromPoint(point).Bounds;
            Rectangle work = GetWorkAreaAt(point);
            taskbarEdge = 0;
            work = Rectangle.FromLTRB(
                work.Left - screen.Left <= 4 ? screen.Left : work.Left,
                work.Top - screen.Top <= 4 ? screen.Top : work.Top,
                screen.Right - work.Right <= 4 ? screen.Right : work.Right,
                screen.Bottom - work.Bottom <= 4 ? screen.Bottom : work.Bottom);
            // The window with the first class name is tried first. Then every visible top-level
            // window with the second class name is tried, until one clips an edge; the later loop
            // searches all screens, but only bars on this screen pass the clip test.
            IntPtr taskbar = FindWindow(StringTable.GetEntry72(), null);
            NativeRect rect;
            if (taskbar != IntPtr.Zero && IsWindowVisible(taskbar) && GetWindowRect(taskbar, out rect))
            {
                taskbarEdge = ClipWorkAreaToEdge(screen, Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), ref work);
                if (taskbarEdge != 0)
                    return work;
            }
            for (IntPtr window = FindWindowEx(IntPtr.Zero, IntPtr.Zero, StringTable.GetEntry73(), null); window != IntPtr.Zero; window = FindWindowEx(IntPtr.Zero, window, StringTable.GetEntry73(), null))
            {
                if (!IsWindowVisible(window) || !GetWindowRect(window, out rect))
                    continue;
                taskbarEdge = ClipWorkAreaToEdge(screen, Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), ref work);
                if (taskbarEdge != 0)
                    break;
            }
            return work;
        }

        /// <summary>
        /// The offset maps page coordinates to the screen: page point p appears at p + offset.
        /// MoveSurface(left, top) sets exactly this offset, since it places the window at left +
        /// Viewport.X.
        /// </summary>
        private Point GetSurfaceOffset()
        {
            NativeRect rect;
            return GetWindowRect(Handle, out rect)
                ? new Point(rect.Left - browser.Viewport.X, rect.Top - browser.Viewport.Y)
                : new Point(Location.X - browser.Viewport.X, Location.Y - browser.Viewport.Y);
        }

        /// <summary>
        /// Like GetSurfaceOffset, but measured from the client area's origin instead of the window
        /// frame.
        /// </summary>
        private Point GetClientOrigin()
        {
            NativePoint point = default(NativePoint);
            ClientToScreen(Handle, ref point);
            return new Point(point.X - browser.Viewport.X, point.Y - browser.Viewport.Y);
        }

        /// <summary>
        /// SetWindowPos keeps the size (flag 1) and does not activate (flag 16). Outside the tray
        /// it also shows the window (64), and keepZOrder adds 4 so the z-order is left alone. In
        /// preview, the presence of the data file moves the surface far off-screen.
        /// </summary>
        private void MoveSurface(int left, int top, bool keepZOrder = false)
        {
            if (preview && File.Exists(Path.Combine(data, StringTable.GetEntry9())))
            {
                left = -12000;
                top = -12000;
            }
            SetWindowPos(Handle, SurfaceZOrder, left + browser.Viewport.X, top + browser.Viewport.Y, 0, 0, (uint)((hiddenToTray ? 17 : 81) | (keepZOrder ? 4 : 0)));
            ShowClickGuard(new Rectangle(left + browser.Viewport.X, top + browser.Viewport.Y, browser.Viewport.Width, browser.Viewport.Height));
        }

        /// <summary>
        /// While a click is pending and the moved surface no longer covers the double-click area,
        /// one catcher form is shown over that area with FlushPendingClick as its callback. No
        /// second catcher is made while one exists.
        /// </summary>
        private void ShowClickGuard(Rectangle surface)
        {
            if (!preview && PendingClick && !surface.Contains(GetDoubleClickArea()) && clickGuard == null)
            {
                clickGuard = new ClickCatcherForm(GetDoubleClickArea(), FlushPendingClick);
                clickGuard.Show(this);
            }
        }

        /// <summary>
        /// Showing the form or its surface does not take focus from the foreground window.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        /// <summary>
        /// Each owned resource is disposed only when disposing, and most are nulled afterwards. The
        /// tray icon is hidden before it is disposed so it leaves the notification area at once,
        /// and the thread-exception handler is removed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && updateNotice != null)
                updateNotice.Dispose();
            if (disposing && linkToast != null)
            {
                linkToast.Dispose();
                linkToast = null;
            }
            if (disposing && diagnosticException != null)
            {
                Application.ThreadException -= diagnosticException;
                diagnosticException = null;
            }
            if (disposing && stateWatcher != null)
            {
                stateWatcher.Dispose();
                stateWatcher = null;
            }
            if (disposing && downloadManager != null)
            {
                downloadManager.Dispose();
                downloadManager = null;
            }
            if (disposing && tray != null)
            {
                tray.Visible = false;
                tray.Dispose();
                tray = null;
            }
            if (disposing && trayArtwork != null)
            {
                trayArtwork.Dispose();
                trayArtwork = null;
            }
            if (disposing && popup != null)
            {
                popup.Dispose();
                popup = null;
            }
            if (disposing && menuFont != null)
            {
                menuFont.Dispose();
                menuFont = null;
            }
            base.Dispose(disposing);
        }
    }
}
