/*
 * These tests check the downloads companion in three ways: by launching the built executable under
 * mono with its folders redirected, by calling static CompanionForm helpers with fixed geometry
 * and settings, and by reaching private nested types of DownloadManager through reflection. Each
 * test makes its own folders with NewFolder, so runs share no files; none of the tests deletes
 * them afterwards. WaitFor bounds every wait on the child process or on the manager's result
 * files, so a stuck step fails an assertion instead of hanging the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using App.Downloads;
using App.Resources;
using Xunit;

namespace Tests
{
    public class AppDownloadsTests
    {
        /// <summary>
        /// Each call creates a fresh directory under the system temp path, named with a 32-digit
        /// hex GUID ("N" format), so parallel or repeated tests never see each other's files.
        /// </summary>
        private static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "appdownloads-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Checks the condition first and then every 50 ms. It returns true as soon as the
        /// condition holds, and false once more than the given milliseconds have passed, so the
        /// caller's Assert.True fails rather than blocking.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition()) { if (clock.ElapsedMilliseconds > milliseconds) return false; Thread.Sleep(50); }
            return true;
        }

        [Fact]
        public void CompanionStartsAndKeepsRunningWhenTheBrowserCannotStart()
        {
            // The data and home folders come from the environment variables the constructor reads.
            string data = NewFolder(), home = NewFolder();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppDownloads.exe");
            // UseShellExecute must be false for the output redirection and the
            // EnvironmentVariables entries below to take effect on the child.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            psi.EnvironmentVariables[StringTable.GetEntry2()] = data;
            psi.EnvironmentVariables[StringTable.GetEntry0()] = home;
            using (Process process = Process.Start(psi))
            {
                // Both redirected streams are drained by empty handlers; if nothing read them, a
                // full pipe could stall the child before it writes its data file.
                process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { };
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                try
                {
                    // The failed start of the web view is written to its data file, and the
                    // companion goes on running.
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(data, StringTable.GetString540())) || process.HasExited, 30000));
                    // The one-second pause gives a companion that would quit after the failed
                    // start time to do so, which the next assert would then catch.
                    Thread.Sleep(1000);
                    Assert.False(process.HasExited);
                    Assert.True(File.Exists(Path.Combine(data, StringTable.GetString540())));
                }
                finally { if (!process.HasExited) process.Kill(); process.WaitForExit(); }
            }
        }

        [Fact]
        public void NearestDockEdgeTakesTheClosestEdgeWithin40Pixels()
        {
            Rectangle area = new Rectangle(0, 0, 1000, 800);
            // For (10, 400) the distances to left, right, top and bottom are 10, 990, 400 and 400,
            // so edge 1 wins; these four cases fix the codes as 1 left, 2 right, 3 top, 4 bottom,
            // with 0 for no edge.
            Assert.Equal(1, CompanionForm.NearestDockEdge(area, new Point(10, 400)));
            Assert.Equal(2, CompanionForm.NearestDockEdge(area, new Point(995, 400)));
            Assert.Equal(3, CompanionForm.NearestDockEdge(area, new Point(500, 5)));
            Assert.Equal(4, CompanionForm.NearestDockEdge(area, new Point(500, 790)));
            // A distance of exactly 40 still docks and 41 does not, so the limit is inclusive.
            Assert.Equal(1, CompanionForm.NearestDockEdge(area, new Point(40, 400)));
            Assert.Equal(0, CompanionForm.NearestDockEdge(area, new Point(41, 400)));
            Assert.Equal(0, CompanionForm.NearestDockEdge(area, new Point(500, 400)));
            // On a tie the lower-numbered edge wins.
            Assert.Equal(1, CompanionForm.NearestDockEdge(area, new Point(10, 10)));
        }

        [Fact]
        public void DockRectangleIsPinnedToItsEdgeAndKeptInsideTheArea()
        {
            Rectangle area = new Rectangle(100, 50, 1000, 800);
            // On edge 1 the small size is 24x44, flush with the area's left at x 100 and centred
            // on the point's y: 400 - 22 = 378.
            Assert.Equal(new Rectangle(100, 378, 24, 44), CompanionForm.ComputeDockRect(area, new Point(105, 400), 1, false));
            // The true flag gives the larger 30x52 size; x is 1100 - 30 = 1070, and centring on y
            // 55 would give 29, which is clamped up to the area top at 50.
            Assert.Equal(new Rectangle(1070, 50, 30, 52), CompanionForm.ComputeDockRect(area, new Point(1095, 55), 2, true));
            // On the top edge the size is 50x22, so x is 500 - 25 = 475. On the bottom edge with
            // the flag it is 60x28, giving x 470 and y 850 - 28 = 822.
            Assert.Equal(new Rectangle(475, 50, 50, 22), CompanionForm.ComputeDockRect(area, new Point(500, 60), 3, false));
            Assert.Equal(new Rectangle(470, 822, 60, 28), CompanionForm.ComputeDockRect(area, new Point(500, 845), 4, true));
            // A narrow area caps the size so the clamps still hold.
            Assert.Equal(new Rectangle(0, 0, 20, 44), CompanionForm.ComputeDockRect(new Rectangle(0, 0, 20, 300), new Point(10, 10), 1, false));
        }

        [Fact]
        public void WorkAreaIsClippedOnlyByBarsAlongAScreenEdge()
        {
            Rectangle screen = new Rectangle(0, 0, 1280, 800);
            Rectangle work = screen;
            // The method returns the edge code of the bar and shrinks work through ref: a 40-pixel
            // bar spanning the full width at the bottom moves work's bottom from 800 to 760.
            Assert.Equal(4, CompanionForm.ClipWorkAreaToEdge(screen, new Rectangle(0, 760, 1280, 40), ref work));
            Assert.Equal(Rectangle.FromLTRB(0, 0, 1280, 760), work);
            work = screen;
            // This bar starts at -10 and ends at 40, so only its on-screen part is cut from the
            // top.
            Assert.Equal(3, CompanionForm.ClipWorkAreaToEdge(screen, new Rectangle(0, -10, 1280, 50), ref work));
            Assert.Equal(Rectangle.FromLTRB(0, 40, 1280, 800), work);
            work = screen;
            Assert.Equal(1, CompanionForm.ClipWorkAreaToEdge(screen, new Rectangle(0, 0, 60, 800), ref work));
            Assert.Equal(Rectangle.FromLTRB(60, 0, 1280, 800), work);
            work = screen;
            Assert.Equal(2, CompanionForm.ClipWorkAreaToEdge(screen, new Rectangle(1220, 0, 60, 800), ref work));
            Assert.Equal(Rectangle.FromLTRB(0, 0, 1220, 800), work);
            // An auto-hidden sliver, a short bar and a bar away from the edges change nothing.
            work = screen;
            // Work is not reset between these three calls, so the final equality proves that none
            // of them changed it.
            Assert.Equal(0, CompanionForm.ClipWorkAreaToEdge(screen, new Rectangle(0, 797, 1280, 3), ref work));
            Assert.Equal(0, CompanionForm.ClipWorkAreaToEdge(screen, new Rectangle(0, 760, 500, 40), ref work));
            Assert.Equal(0, CompanionForm.ClipWorkAreaToEdge(screen, new Rectangle(0, 400, 1280, 40), ref work));
            Assert.Equal(screen, work);
        }

        [Fact]
        public void TrayIconIsFittedFromArtworkAndDrawnWhenItFails()
        {
            // The artwork is a 128x128 icon that is transparent apart from a red 64x64 square
            // inset by 32 pixels.
            string folder = NewFolder(), artwork = Path.Combine(folder, "artwork.ico");
            using (Bitmap red = new Bitmap(128, 128, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(red)) { g.Clear(Color.Transparent); g.FillRectangle(Brushes.Red, 32, 32, 64, 64); }
                using (Icon icon = Icon.FromHandle(red.GetHicon())) using (FileStream file = File.Create(artwork)) icon.Save(file);
            }
            // The artwork's opaque box fills the target.
            using (Icon icon = CompanionForm.LoadTrayIcon(artwork, new Size(32, 32))) using (Bitmap bitmap = icon.ToBitmap())
            {
                Assert.Equal(new Size(32, 32), bitmap.Size);
                Color centre = bitmap.GetPixel(16, 16), corner = bitmap.GetPixel(1, 1);
                Assert.True(centre.R > 200 && centre.B < 60, centre.ToString());
                // An opaque red corner pixel shows that the loader crops to the opaque box before
                // scaling; scaling the whole image would leave that corner transparent.
                Assert.True(corner.R > 200 && corner.A > 200, corner.ToString());
            }
            // A missing file gets the drawn dot, and small targets skip the artwork.
            foreach (var input in new[] { Tuple.Create(Path.Combine(folder, "missing.ico"), 32), Tuple.Create(artwork, 16) })
                using (Icon icon = CompanionForm.LoadTrayIcon(input.Item1, new Size(input.Item2, input.Item2))) using (Bitmap bitmap = icon.ToBitmap())
                {
                    // The pixel at half width and three-quarters height must be bluish with little
                    // red. That tells the drawn dot apart from the red artwork, even for the
                    // 16-pixel case where the artwork file exists.
                    Color centre = bitmap.GetPixel(input.Item2 / 2, input.Item2 * 3 / 4);
                    Assert.True(centre.B > centre.G && centre.R < 200, centre.ToString());
                }
        }

        [Fact]
        public void BooleanSettingCountsOnlyAStoredBool()
        {
            // The "text" key holds the string "true", not a bool, and it reads as false even
            // though the string says true.
            var settings = new Dictionary<string, object> { { "on", true }, { "off", false }, { "text", "true" } };
            Assert.True(CompanionForm.ReadBoolSetting(settings, "on", false));
            Assert.False(CompanionForm.ReadBoolSetting(settings, "off", true));
            Assert.False(CompanionForm.ReadBoolSetting(settings, "text", false));
            // A missing key and a null dictionary both give back the supplied default.
            Assert.True(CompanionForm.ReadBoolSetting(settings, "missing", true));
            Assert.True(CompanionForm.ReadBoolSetting(null, "on", true));
        }

        [Fact]
        public void RateLimiterKeepsTimedAndPermanentBlocksApart()
        {
            // The limiter reads the time through this closure, so reassigning now moves its clock
            // forward without sleeping.
            DateTime now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var limiter = new RateLimiter(() => now);
            Assert.False(limiter.Blocked);
            // A timed block lasts at least 60 seconds; a longer one while it runs moves its end
            // later, a shorter one does not.
            limiter.ApplyState(StringTable.GetEntry258(), 30);
            // A request for 30 seconds was raised to 60.
            Assert.True(limiter.Blocked);
            Assert.Equal(60, limiter.RemainingSeconds);
            limiter.ApplyState(StringTable.GetEntry258(), 600);
            Assert.Equal(600, limiter.RemainingSeconds);
            limiter.ApplyState(StringTable.GetEntry258(), 60);
            Assert.Equal(600, limiter.RemainingSeconds);
            now = now.AddSeconds(599.8);
            // After 599.8 seconds, 0.2 seconds are left, yet 1 is reported, so partial seconds
            // round up.
            Assert.Equal(1, limiter.RemainingSeconds);
            now = now.AddSeconds(1);
            // At 600.8 seconds the 600-second block has ended.
            Assert.False(limiter.Blocked);
            // Another status changes nothing; a permanent one blocks for good and keeps its state.
            limiter.ApplyState(StringTable.GetEntry65(), 600);
            Assert.False(limiter.Blocked);
            limiter.ApplyState(StringTable.GetEntry260(), 0);
            Assert.True(limiter.Blocked);
            // The permanent state reports 900 remaining seconds even though it was applied with 0.
            Assert.Equal(900, limiter.RemainingSeconds);
            limiter.ApplyState(StringTable.GetEntry258(), 60);
            // The timed state applied afterwards neither replaces the permanent state nor switches
            // it to the other entry.
            Assert.Equal(StringTable.GetEntry260(), limiter.State);
            Assert.NotEqual(StringTable.GetEntry259(), limiter.State);
        }

        [Fact]
        public void ChooserSitsInTheSessionWindowAndListsEntriesTopDown()
        {
            // The session type is nested and fetched by name. Its public instance constructor must
            // match these eight arguments in this exact order and type, or CreateInstance throws.
            Type type = typeof(CompanionForm).Assembly.GetType("App.Downloads.DownloadManager+DownloadSession");
            var manager = new DownloadManager(null, null, null, NewFolder(), false);
            var session = (IDisposable)Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.Instance, null, new object[] { manager, "id", "https://share.invalid/s/1", NewFolder(), "", false, false, false }, null);
            var chooser = (System.Windows.Forms.Panel)type.GetField("chooser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session);
            // The chooser panel must be a child of the session's own form field, not of some other
            // window.
            Assert.Same(type.GetField("form", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session), chooser.Parent);
            var entries = new List<object>();
            // Each entry has a name and a bool flag that is true only for "third". The expected
            // texts show the flag selects a different prefix for that button.
            foreach (string name in new[] { "first.txt", "second.txt", "third" })
                entries.Add(new Dictionary<string, object> { { StringTable.GetString636(), name }, { StringTable.GetEntry165(), name == "third" } });
            type.GetMethod("PopulateChooser", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(session, new object[] { entries });
            var buttons = new List<System.Windows.Forms.Control>();
            foreach (System.Windows.Forms.Control button in chooser.Controls) buttons.Add(button);
            // The order in the Controls collection is not relied on; sorting by Top lets the text
            // check test on-screen order, top to bottom.
            buttons.Sort((a, b) => a.Top.CompareTo(b.Top));
            Assert.Equal(new[] { StringTable.GetString637() + "first.txt", StringTable.GetString637() + "second.txt", StringTable.GetString638() + "third" }, buttons.ConvertAll(b => b.Text).ToArray());
            Assert.True(buttons[0].Top < buttons[1].Top && buttons[1].Top < buttons[2].Top);
            // The session is disposed before the manager it was built with.
            session.Dispose();
            manager.Dispose();
        }

        [Fact]
        public void SpoolStoreCommitsUnderAFreeNumberedName()
        {
            // The constructor names its spool with a hidden format, so each store is given its
            // target and spool folders directly.
            string target = NewFolder();
            // GetUninitializedObject skips the constructor, so only the directory and spool fields
            // set here are filled; any other field keeps its default.
            Type store = typeof(CompanionForm).Assembly.GetType("App.Downloads.DownloadManager+FileStore");
            var committed = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                object spool = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(store);
                store.GetField("directory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(spool, target);
                store.GetField("spool", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(spool, NewFolder());
                // Content goes to TransferPath, which is derived from the spool folder, and Commit
                // then places it in the target folder under the name it returns.
                File.WriteAllText((string)store.GetProperty("TransferPath").GetValue(spool), "part " + i);
                committed.Add((string)store.GetMethod("Commit").Invoke(spool, new object[] { "report.txt" }));
            }
            // Three commits of one name give report.txt and then report with 1 and then 2 placed
            // between two table strings before the extension, so a taken name is never
            // overwritten.
            Assert.Equal(Path.Combine(target, "report.txt"), committed[0]);
            Assert.Equal(Path.Combine(target, "report" + StringTable.GetString687() + 1 + StringTable.GetEntry69() + ".txt"), committed[1]);
            Assert.Equal(Path.Combine(target, "report" + StringTable.GetString687() + 2 + StringTable.GetEntry69() + ".txt"), committed[2]);
            // The last file holds "part 2", so each commit carries its own spool's content.
            Assert.Equal("part 2", File.ReadAllText(committed[2]));
        }

        [Fact]
        public void OfficialDownloadRequestsAreAnsweredAndReleased()
        {
            string data = NewFolder();
            var manager = new DownloadManager(null, null, null, data, false);
            // The test writes into these folders straight after construction, so it relies on the
            // manager having created them; File.WriteAllText would throw otherwise.
            string requests = Path.Combine(data, "downloads", "requests"), results = Path.Combine(data, "downloads", "results");
            // A result file carries the same id and ending as its request, which is how the reply
            // lambda finds it.
            string start = Guid.NewGuid().ToString(), control = Guid.NewGuid().ToString(), ending = StringTable.GetEntry198();
            // The address is checked against the hidden scheme and host, so the start is refused.
            File.WriteAllText(Path.Combine(requests, start + ending), new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { StringTable.GetString697(), "https://share.invalid/s/1" }, { StringTable.GetString681(), data } }));
            File.WriteAllText(Path.Combine(requests, control + ending), new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { StringTable.GetEntry251(), "none" }, { StringTable.GetEntry123(), StringTable.GetEntry257() } }));
            // Results may appear after Poll returns, hence the bounded wait for both files.
            manager.Poll();
            Func<string, Dictionary<string, object>> reply = id => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(results, id + ending)));
            Assert.True(WaitFor(() => File.Exists(Path.Combine(results, start + ending)) && File.Exists(Path.Combine(results, control + ending)), 5000));
            Assert.Equal(StringTable.GetEntry245(), reply(start)["status"]);
            Assert.Equal(false, reply(start)["ok"]);
            Assert.Equal(StringTable.GetEntry65(), reply(control)["status"]);
            Assert.Equal(false, reply(control)["ok"]);
            // Neither refused request leaves the manager with activity.
            Assert.False(manager.HasActivity);
            // Deleting a request releases its id and its result.
            File.Delete(Path.Combine(requests, start + ending));
            Thread.Sleep(300);
            manager.Poll();
            // After the request file is gone, the next Poll removes only that id's result; the
            // control result stays.
            Assert.False(File.Exists(Path.Combine(results, start + ending)));
            Assert.True(File.Exists(Path.Combine(results, control + ending)));
            manager.Dispose();
        }
    }
}
