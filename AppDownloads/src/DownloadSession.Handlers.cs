/*
 * Runs one download session in a WinForms window that hosts a WebView2 browser: it limits
 * navigation to a fixed origin list, watches responses for HTTP errors and 429 rate limiting, and
 * follows a WebView2 download operation's bytes, state and pause or resume. Browser and form event
 * handlers pass their outcomes to ReportStatusAsync through ObserveTask, and a 250 ms timer drives
 * ProcessTick. Several handlers read the same fields (operation, directTicket, activeNavigation,
 * finished), and most return early once finished is set. CreateSnapshot copies the current fields
 * into a summary object, and Dispose tears the session down in a fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using App.Resources;

namespace App.Downloads
{
	partial class DownloadManager
	{
		private sealed partial class DownloadSession : IDisposable
		{
			/// <summary>
			/// Static with a single slot, so all sessions share it; Dispose releases it only while
			/// laneHeld is true and clears the flag first, so one session never releases it twice.
			/// </summary>
			private static readonly SemaphoreSlim sharePreparation = new SemaphoreSlim(1, 1);
			private static readonly RateLimiter sourcePause = new RateLimiter(null);
			/// <summary>
			/// IsUrlAllowed checks navigations and tracked requests against this shared list.
			/// </summary>
			private static readonly List<string> origins = new List<string> { StringTable.GetString676(), StringTable.GetEntry277() };
			private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
			private readonly Label label = new Label { Dock = DockStyle.Top, Height = 42, Padding = new Padding(12) };
			/// <summary>
			/// Each tick calls ProcessTick; the constructor hooks the handler without starting the
			/// timer, and Dispose stops it.
			/// </summary>
			private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
			/// <summary>
			/// Completion exposes this task; Dispose completes it with true if the session had not
			/// finished yet.
			/// </summary>
			private readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
			private DateTime resolutionStarted = DateTime.MinValue;
			private string state = StringTable.GetString639();
			private string path = StringTable.GetEntry74();
			private string name = StringTable.GetEntry74();
			/// <summary>
			/// Defaults to 900; OnRateLimited overwrites it with a value of at least 60 when a
			/// usable header arrives.
			/// </summary>
			private long retrySeconds = 900;
			private DateTime lastInspect = DateTime.MinValue;
			private readonly CancellationTokenSource sourceCancellation = new CancellationTokenSource();
			private string downloadHost = StringTable.GetEntry74();
			private string fixtureCacheRoot = StringTable.GetEntry74();
			private readonly Stopwatch transferClock = new Stopwatch();
			private readonly Panel chooser = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), Visible = false };
			private string listing = StringTable.GetEntry74();
			private string awaitingListing = StringTable.GetEntry74();
			private string pendingChoice = StringTable.GetEntry74();
			private string chosenFile = StringTable.GetEntry74();
			private string requestedFile = StringTable.GetEntry74();
			/// <summary>
			/// Read once at construction; WriteTrace returns at once while it is false.
			/// </summary>
			private readonly bool traceNavigation = Environment.GetEnvironmentVariable(StringTable.GetString640()) == StringTable.GetEntry6();

			public DownloadSession(DownloadManager host, string id, string url, string directory, string code, bool loginOnly, bool logout, bool remember)
			{
				this.host = host; this.id = id; this.url = url; this.directory = directory; this.code = code; this.loginOnly = loginOnly; this.logout = logout; this.remember = remember;
				form = new DownloadForm { Text = StringTable.GetString641(), Size = new Size(1000, 720), MinimumSize = new Size(720, 500), StartPosition = FormStartPosition.CenterScreen };
				// Hooking FormClosing makes closing the window report a status unless the session
				// has already finished.
				form.Controls.Add(web); form.Controls.Add(label); form.Controls.Add(chooser); label.Text = StringTable.GetString642(); form.FormClosing += OnFormClosing; timer.Tick += delegate { ProcessTick(); };
			}

			public Task Completion
			{
				get { return done.Task; }
			}

			// Navigation tracing is opt-in through an environment variable;
			// trace write failures are ignored.
			private void WriteTrace(string message, ulong navigationId)
			{
				if (!traceNavigation) return;
				try { File.AppendAllText(Path.Combine(host.data, StringTable.GetString635()), DateTime.UtcNow.ToString(StringTable.GetEntry126()) + StringTable.GetEntry127() + message + StringTable.GetEntry127() + navigationId + Environment.NewLine); }
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}

			// An aborted or cancelled navigation fails the session only if no
			// newer navigation or download has replaced it within three seconds.
			private async Task WatchInterruptedNavigationAsync(ulong navigation)
			{
				interruptedNavigation = navigation;
				await Task.Delay(3000);
				// A newer navigation changes activeNavigation, OnNavigationStarting or a
				// successful completion clears interruptedNavigation, and a download sets
				// operation; any of these cancels the pending report.
				if (finished || operation != null || activeNavigation != navigation || interruptedNavigation != navigation) return;
				await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString672());
			}

			private void PopulateChooser(IList entries)
			{
				chooser.SuspendLayout();
				try {
					while (chooser.Controls.Count > 0) chooser.Controls[0].Dispose();
					for (int i = 0; i < entries.Count; i++)
					{
						Dictionary<string, object> entry = (Dictionary<string, object>)entries[i];
						string filename = GetStringOrDefault(entry, StringTable.GetString636(), StringTable.GetEntry74());
						bool folder = Convert.ToBoolean(entry[StringTable.GetEntry165()]);
						// Each entry must be a Dictionary<string, object>, or the cast throws;
						// UseMnemonic is false so an ampersand in a file name shows as written.
						Button button = new Button { Dock = DockStyle.Top, Height = 48, Text = (folder ? StringTable.GetString638() : StringTable.GetString637()) + filename, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false, TabIndex = i };
						button.Click += delegate
						{
							// The first click disables the chooser, so only one choice is recorded
							// until something enables it again.
							if (!chooser.Enabled) return;
							chooser.Enabled = false;
							pendingChoice = filename;
							if (folder) enteredFolder = true;
							else requestedFile = filename;
						};
						// With Dock Top, bringing each new button to the front docks it below the
						// earlier ones, so buttons read top to bottom in entry order.
						chooser.Controls.Add(button); button.BringToFront();
					}
				} finally { chooser.ResumeLayout(); }
			}

			private void RefreshProgress()
			{
				if (operation == null) return;
				// A COM or invalid-operation error leaves the previous byte counts and resumable
				// flag in place.
				try
				{
					lastBytes = operation.BytesReceived;
					// The ticket's size wins when a ticket exists; otherwise the browser's total
					// is used, or 0 when it is unknown.
					totalBytes = directTicket != null ? directTicket.Size : operation.TotalBytesToReceive.HasValue ? checked((long)operation.TotalBytesToReceive.Value) : 0L;
					resumable = operation.CanResume;
				}
				catch (COMException) { }
				catch (InvalidOperationException) { }
			}

			private void ReportDownloadState()
			{
				if (finished) return;
				RefreshProgress();
				// Only Completed and Interrupted are acted on; any other state just refreshes
				// progress.
				if (operation.State == CoreWebView2DownloadState.Completed) ObserveTask(ReportStatusAsync(StringTable.GetEntry65(), StringTable.GetString643()));
				else if (operation.State == CoreWebView2DownloadState.Interrupted)
				{
					// Control sets paused before calling Pause, so an interruption caused by
					// pausing is not reported as a failure.
					if (paused)
					{
						state = StringTable.GetString644();
						speed = 0;
					}
					else ObserveTask(ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString645()));
				}
			}

			private void ConfigureFixture(CoreWebView2 core, CoreWebView2Environment environment)
			{
				FixtureFilterState filter = new FixtureFilterState();
				filter.environment = environment;
				filter.session = this;
				// The fixture directory is read only when host.diagnostics is set; otherwise
				// fixture stays null and setup stops here.
				fixture = host.diagnostics ? Environment.GetEnvironmentVariable(StringTable.GetString646()) : null;
				if (string.IsNullOrEmpty(fixture)) return;
				// A missing directory, or a second environment variable being set, aborts with
				// InvalidDataException before any cookie or filter is added.
				if (!Directory.Exists(fixture) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(StringTable.GetString647()))) throw new InvalidDataException();
				core.CookieManager.AddOrUpdateCookie(core.CookieManager.CreateCookie(StringTable.GetEntry315(), StringTable.GetString648(), StringTable.GetEntry266(), StringTable.GetEntry317()));
				core.AddWebResourceRequestedFilter(StringTable.GetString649(), CoreWebView2WebResourceContext.All);
				core.WebResourceRequested += filter.OnResourceRequested;
			}

			/// <summary>
			/// Checks run in order: allowed origin, absolute URI, exact escaped match with the
			/// ticket URL, a case-insensitive match with the current page (scheme, host, port, path
			/// and query only), and finally a pattern on the path.
			/// </summary>
			private bool IsTrackedRequest(string uri)
			{
				if (!IsUrlAllowed(uri, origins)) return false;
				Uri requested;
				if (!Uri.TryCreate(uri, UriKind.Absolute, out requested)) return false;
				if (directTicket != null && Uri.Compare(requested, new Uri(directTicket.Url), UriComponents.AbsoluteUri, UriFormat.UriEscaped, StringComparison.Ordinal) == 0) return true;
				Uri source;
				if (Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out source) && Uri.Compare(requested, source, UriComponents.HttpRequestUrl, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0) return true;
				return Regex.IsMatch(requested.AbsolutePath, StringTable.GetString650(), RegexOptions.IgnoreCase);
			}

			internal static string ParseTicketJson(string json)
			{
				try
				{
					// Any exception, malformed JSON included, makes the method return null.
					return NetdiskClient.BuildQueryString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json));
				}
				catch
				{
					return null;
				}
			}

			private void EnsureWindowVisible()
			{
				// Nothing is shown after the session has finished, or when the diagnostic marker
				// file exists.
				if (finished || host.diagnostics && File.Exists(Path.Combine(host.data, StringTable.GetEntry9()))) return;
				if (form.ShowInTaskbar && form.Visible) return;
				form.Owner = null;
				Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
				int width = Math.Min(form.Width, area.Width);
				int height = Math.Min(form.Height, area.Height);
				// Centers the form in the cursor's screen work area, shrunk to fit; for example a
				// 1920x1040 area at 0,0 and a 1000x720 form give bounds 460,160,1000,720.
				form.Bounds = new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
				form.ShowInTaskbar = true;
				form.WindowState = FormWindowState.Normal;
				form.Show();
				form.BringToFront();
				form.Activate();
			}

			/// <summary>
			/// An empty message falls back to the label text; the path is included only when state
			/// equals StringTable.GetEntry65(), the value ReportDownloadState reports on
			/// completion.
			/// </summary>
			private object CreateSnapshot(string message = "")
			{
				return new DownloadSummary<string, string, long, long, long, string, string, bool, bool, long, string, int, bool, bool, string>(
					state,
					string.IsNullOrEmpty(message) ? label.Text : message,
					lastBytes,
					totalBytes,
					speed,
					name,
					state == StringTable.GetEntry65() ? path : StringTable.GetEntry74(),
					resumable,
					cleanupPending,
					retrySeconds,
					directTicket != null ? directTicket.Route : StringTable.GetString651(),
					ticketClient == null ? 0 : ticketClient.RequestCount,
					ticketClient != null && ticketClient.AccountReadable,
					!string.IsNullOrEmpty(fixture),
					downloadHost);
			}

			public bool Control(string action)
			{
				// Once finished, every action returns false; the first two actions work without a
				// download, while pause and resume need operation.
				if (finished) return false;
				if (action == StringTable.GetString652())
				{
					EnsureWindowVisible();
					form.Activate();
					return true;
				}
				if (action == StringTable.GetEntry257())
				{
					ObserveTask(ReportStatusAsync(StringTable.GetString653(), StringTable.GetString654()));
					return true;
				}
				if (operation == null) return false;
				if (action == StringTable.GetString655())
				{
					// paused is set before Pause() so that ReportDownloadState reads the resulting
					// Interrupted state as a pause, not a failure.
					paused = true;
					operation.Pause();
					state = StringTable.GetString644();
					speed = 0;
					return true;
				}
				// Resume is refused, returning false, when the operation cannot resume.
				if (action == StringTable.GetString559() && operation.CanResume)
				{
					paused = false;
					operation.Resume();
					state = StringTable.GetEntry63();
					return true;
				}
				return false;
			}

			private static string SanitizeFileName(string fileName)
			{
				// Each invalid character becomes an underscore, so "a:b?.txt" becomes "a_b_.txt";
				// trailing dots and outer spaces are then trimmed.
				foreach (char invalid in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(invalid, '_');
				fileName = fileName.Trim().TrimEnd('.');
				if (string.IsNullOrWhiteSpace(fileName)) fileName = StringTable.GetString656();
				string stem = Path.GetFileNameWithoutExtension(fileName).ToUpperInvariant();
				// The upper-cased stem is compared with four fixed names and a pattern, and a
				// match gets a fixed prefix.
				if (stem == StringTable.GetString657() || stem == StringTable.GetString658() || stem == StringTable.GetString659() || stem == StringTable.GetString660() || Regex.IsMatch(stem, StringTable.GetString661())) fileName = StringTable.GetString662() + fileName;
				// Names over 180 characters keep their first 150 plus the extension; a
				// 200-character name ending ".zip" becomes 154 characters.
				if (fileName.Length > 180) fileName = fileName.Substring(0, 150) + Path.GetExtension(fileName);
				return fileName;
			}

			public void Dispose()
			{
				// Teardown order: cancel the source token, stop ticking, cancel an unfinished
				// download, release the lane, complete the task, then dispose the form, browser
				// and files.
				sourceCancellation.Cancel();
				timer.Stop();
				if (operation != null && !finished)
				{
					// Errors from cancelling a download whose browser object is no longer usable
					// are ignored.
					try { operation.Cancel(); }
					catch (COMException) { }
					catch (InvalidOperationException) { }
				}
				if (laneHeld)
				{
					laneHeld = false;
					sharePreparation.Release();
				}
				if (!finished)
				{
					// finished is set before the task completes, so handlers that fire later
					// return early.
					finished = true;
					done.TrySetResult(true);
				}
				if (!form.IsDisposed) form.Dispose();
				web.Dispose();
				if (files != null) files.Dispose();
			}

			private void OnFormClosing(object sender, FormClosingEventArgs args)
			{
				if (finished) return;
				bool userClosing = args.CloseReason == CloseReason.UserClosing;
				// A user close and any other close reason report different state and message
				// pairs.
				ObserveTask(ReportStatusAsync(userClosing ? StringTable.GetString653() : StringTable.GetEntry245(), userClosing ? StringTable.GetString664() : StringTable.GetString663()));
			}

			private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
			{
				// The header is added only while a ticket exists and only for cloud-share URLs.
				if (directTicket != null && NetdiskClient.IsCloudShareUrl(args.Request.Uri)) args.Request.Headers.SetHeader(StringTable.GetString665(), StringTable.GetString666());
			}

			private static void DenyPermissionRequest(object sender, CoreWebView2PermissionRequestedEventArgs args)
			{
				// Every permission request from page content is denied.
				args.State = CoreWebView2PermissionState.Deny;
			}

			private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
			{
				// Each new navigation becomes the active one and clears any pending
				// interrupted-navigation watch.
				activeNavigation = args.NavigationId;
				interruptedNavigation = null;
				WriteTrace(StringTable.GetString667(), activeNavigation);
				// One fixed URI passes only while a download operation exists; other navigations
				// are cancelled if they leave the allowed origins, or if a ticket exists and they
				// are not cloud-share URLs.
				if ((operation == null || args.Uri != StringTable.GetString668()) && (!IsUrlAllowed(args.Uri, origins) || directTicket != null && !NetdiskClient.IsCloudShareUrl(args.Uri)))
				{
					args.Cancel = true;
					ObserveTask(ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString669()));
				}
			}

			private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
			{
				WriteTrace(args.IsSuccess ? StringTable.GetString671() : StringTable.GetString670() + args.WebErrorStatus, args.NavigationId);
				// Completions are ignored after finishing, during a download, while a ticket
				// exists, or when they belong to a superseded navigation.
				if (finished || operation != null || directTicket != null || args.NavigationId != activeNavigation) return;
				if (args.IsSuccess)
				{
					interruptedNavigation = null;
					// The saved sign-in navigation id is dropped once a different navigation
					// succeeds.
					if (documentBeforeSignIn.HasValue && documentBeforeSignIn.Value != args.NavigationId) documentBeforeSignIn = null;
				}
				else if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled || args.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
				{
					// Cancelled or aborted navigations get a three-second grace period; every
					// other failure is reported at once.
					ObserveTask(WatchInterruptedNavigationAsync(args.NavigationId));
				}
				else ObserveTask(ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString672()));
			}

			private void OnResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs args)
			{
				// Status 429 is left to OnRateLimited; any other status of 400 or more on a
				// tracked request is reported.
				if (!finished && args.Response.StatusCode >= 400 && args.Response.StatusCode != 429 && IsTrackedRequest(args.Request.Uri)) ObserveTask(ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString673()));
			}

			private void OnRateLimited(object sender, CoreWebView2WebResourceResponseReceivedEventArgs args)
			{
				if (finished || args.Response.StatusCode != 429 || !IsTrackedRequest(args.Request.Uri)) return;
				string retryAfter = args.Response.Headers.Contains(StringTable.GetString674()) ? args.Response.Headers.GetHeader(StringTable.GetString674()) : StringTable.GetEntry74();
				long seconds;
				DateTimeOffset until;
				// A numeric value is clamped to at least 60 seconds, so "30" gives 60 and "120"
				// gives 120; a date gives the rounded-up seconds until then, again at least 60;
				// anything unparseable keeps the previous value.
				if (long.TryParse(retryAfter, out seconds) && seconds >= 0) retrySeconds = Math.Max(60L, Math.Min((long)(DateTimeOffset.MaxValue - DateTimeOffset.UtcNow).TotalSeconds, seconds));
				else if (DateTimeOffset.TryParse(retryAfter, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out until)) retrySeconds = Math.Max(60L, (long)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds));
				ObserveTask(ReportStatusAsync(StringTable.GetEntry258(), StringTable.GetString675()));
			}

			private bool VerifyChecksum()
			{
				using (FileStream stream = File.OpenRead(files.TransferPath))
				using (MD5 md5 = MD5.Create())
				{
					// The hash of the transfer file is turned into text and compared with
					// directTicket.Md5, ignoring case.
					return BitConverter.ToString(md5.ComputeHash(stream)).Replace(StringTable.GetEntry196(), StringTable.GetEntry74()).Equals(directTicket.Md5, StringComparison.OrdinalIgnoreCase);
				}
			}

			private string CommitFile()
			{
				// Delegates to files.Commit with the current sanitized name and returns its
				// result.
				return files.Commit(name);
			}
		}
	}
}
