/*
 * Moves and resizes the companion window between a small set of named views, and can cover the
 * move with a snapshot overlay so the web content is not seen repainting mid-move.
 * NavigateToViewAsync filters and normalizes the requested view, handles tray hiding and deferral
 * while the browser is not ready or a transfer is running, then bumps transferToken, measures
 * source and target rectangles, records the transition and calls PositionOverlayAsync with a
 * script. PositionOverlayAsync runs one move at a time under viewportGate: it shows a captured
 * frame, repositions the window, runs the script, then restores painting and removes the overlay.
 * transferToken is the shared value that lets a newer navigation make older queued or awaiting
 * moves stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Resources;

namespace App.Downloads
{
internal sealed partial class CompanionForm : Form
{
	private async Task PositionOverlayAsync(Rectangle rect, string script, Point? desiredOrigin = null)
	{
		// The token is read before waiting on the gate, so a newer NavigateToViewAsync that bumps
		// transferToken while this call is queued makes it return without moving anything.
		int token = transferToken;
		// The gate is released only in the outer finally, so every exit path frees it, including
		// the early returns.
		await viewportGate.WaitAsync();
		LayeredOverlay presented = null;
		string frameId = null;
		var failed = false;
		var paintDisabled = false;
		var errorCode = 0;
		// phase records the last step reached; after a COM failure it is passed with the HResult
		// to ReportStateAsync.
		var phase = StringTable.GetString549();
		var desiredView = view;
		var viewportPerf = Stopwatch.StartNew();
		try
		{
			try
			{
				if (token != transferToken || IsDisposed) return;
				if (script.StartsWith(StringTable.GetString546(), StringComparison.Ordinal))
				{
					// The JSON payload sits between the first 14 characters and the final
					// character. For a 100-character script, Substring(14, 85) keeps characters 14
					// through 98.
					var captured = json.Deserialize<Dictionary<string, object>>(script.Substring(14, script.Length - 15));
					desiredView = captured[StringTable.GetString550()] as string;
				}
				Point screenOrigin = desiredOrigin.HasValue ? desiredOrigin.Value : GetClientOrigin();
				// In preview mode, when that data file exists, the window is placed far off-screen
				// at (-12000, -12000).
				if (preview && File.Exists(Path.Combine(data, StringTable.GetEntry9()))) screenOrigin = new Point(-12000, -12000);
				var viewChanged = rect != browser.Viewport || screenOrigin != GetClientOrigin();
				if (viewChanged && ready)
				{
					Bitmap bitmap = null;
					phase = StringTable.GetString551();
					// The PNG preview is redrawn into a premultiplied ARGB bitmap with SourceCopy,
					// so its alpha is copied instead of blended. On any caught failure, bitmap
					// stays null and the move goes ahead without an overlay.
					try { using (var stream = new MemoryStream()) { await browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream); stream.Position = 0; using (var temporary = new Bitmap(stream)) { bitmap = new Bitmap(temporary.Width, temporary.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb); using (var graphics = Graphics.FromImage(bitmap)) { graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; graphics.DrawImage(temporary, 0, 0, temporary.Width, temporary.Height); } } } } catch (COMException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } catch (OutOfMemoryException) { }
					// No overlay owns the bitmap yet, so it is disposed here when a newer
					// navigation has taken over during the capture.
					if (token != transferToken) { if (bitmap != null) bitmap.Dispose(); return; }
					if (bitmap != null)
					{
						var currentOrigin = GetClientOrigin();
						presented = new LayeredOverlay(bitmap, new Point(currentOrigin.X + browser.Viewport.X, currentOrigin.Y + browser.Viewport.Y));
						phase = StringTable.GetString552();
						// On success, the overlay is shown unless the window is hidden to tray,
						// and browser painting is turned off behind it. If presenting fails,
						// holdFailures is counted and the move continues uncovered.
						if (presented.TryPresent(ConsumeFlag(StringTable.GetString552()))) { if (!hiddenToTray) presented.Show(this); browser.WaitForPresent(); phase = StringTable.GetString553(); browser.SetPaintEnabled(false); paintDisabled = true; } else { holdFailures++; presented.Dispose(); presented = null; }
					}
				}
				phase = StringTable.GetString554();
				preparingViewport = presented != null;
				browser.PrepareViewport(rect);
				// 0x0010 is SWP_NOACTIVATE and 0x0040 is SWP_SHOWWINDOW, so 0x0050 is both flags.
				// While hidden to tray, no flag is passed, so the window is moved without being
				// shown.
				SetWindowPos(Handle, SurfaceZOrder, screenOrigin.X + rect.X, screenOrigin.Y + rect.Y, rect.Width, rect.Height, (uint)(hiddenToTray ? 0x0010 : 0x0050));
				ShowClickGuard(new Rectangle(screenOrigin.X + rect.X, screenOrigin.Y + rect.Y, rect.Width, rect.Height));
				ApplyWindowRegion();
				var captureViewport = presented != null && script.StartsWith(StringTable.GetString546(), StringComparison.Ordinal);
				// The 14-character prefix is swapped for a different one, but only when an overlay
				// is up.
				var executed = captureViewport ? StringTable.GetString555() + script.Substring(14) : script;
				phase = StringTable.GetString556();
				ThrowIfFlagged(StringTable.GetString556());
				if (presented != null)
				{
					frameId = Guid.NewGuid().ToString(StringTable.GetEntry13());
					// RunContinuationsAsynchronously keeps whoever completes this task from
					// running the rest of this method inline.
					var capture = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
					viewportFrames[frameId] = capture;
					executed += StringTable.GetString557() + frameId + StringTable.GetString558();
					await browser.ExecuteInViewport(rect, executed);
					// The move waits at most 150 ms for the frame registered under frameId. A
					// timeout only increments viewportFallbacks, and the move carries on.
					if (await Task.WhenAny(capture.Task, Task.Delay(150)) != capture.Task) viewportFallbacks++;
				}
				else await browser.ExecuteInViewport(rect, executed);
				phase = StringTable.GetEntry169();
				// Painting is re-enabled and presented before the overlay closes, so the overlay
				// disappears over fresh content.
				if (paintDisabled)
				{
					ThrowIfFlagged(StringTable.GetEntry169());
					browser.SetPaintEnabled(true);
					browser.WaitForPresent();
					paintDisabled = false;
				}
				if (presented != null)
				{
					presented.Close();
					presented.Dispose();
					presented = null;
				}
				phase = StringTable.GetString559();
				if (captureViewport && token == transferToken)
				{
					ThrowIfFlagged(StringTable.GetString559());
					await browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString560());
				}
				lastViewportMs = viewportPerf.ElapsedMilliseconds;
				if (preview && clickStarted != 0)
				{
					// Stopwatch ticks are turned into milliseconds. For example, 300000 ticks at
					// 10000000 Hz gives 30 ms.
					WriteDataFile(StringTable.GetEntry142(), json.Serialize(new InteractionTiming<double, string, int>((Stopwatch.GetTimestamp() - clickStarted) * 1000.0 / Stopwatch.Frequency, view, SystemInformation.DoubleClickTime)));
					clickStarted = 0;
				}
			}
			catch (ObjectDisposedException)
			{
			}
			catch (COMException comException)
			{
				// The COM failure is only recorded here; it is reported after the finally block
				// has restored painting and closed the overlay.
				failed = true;
				errorCode = comException.HResult;
				viewportFallbacks++;
			}
			finally
			{
				// This cleanup covers the paths the normal sequence did not finish: the frame
				// entry is dropped, paint is restored if still off, and any remaining overlay is
				// closed.
				if (frameId != null) viewportFrames.Remove(frameId);
				if (paintDisabled)
				{
					try
					{
						browser.SetPaintEnabled(true);
					}
					catch (ObjectDisposedException)
					{
					}
					catch (COMException paintException)
					{
						failed = true;
						errorCode = paintException.HResult;
					}
				}
				if (presented != null)
				{
					presented.Close();
					presented.Dispose();
				}
				preparingViewport = false;
			}
			if (failed) await ReportStateAsync(token, desiredView, phase, errorCode);
		}
		finally
		{
			viewportGate.Release();
		}
	}

	/// <summary>
	/// This is fire-and-forget. Once collectedForIdle is set, later calls return at once.
	/// Exceptions that signal the call is unavailable turn the feature off for all later calls.
	/// </summary>
	private async void RequestIdleCollectionAsync()
	{
		if (collectingIdle || collectedForIdle || !idleCollectionSupported || browser.CoreWebView2 == null) return;
		collectingIdle = true;
		collectedForIdle = true;
		var perf = Stopwatch.StartNew();
		try
		{
			await browser.CoreWebView2.CallDevToolsProtocolMethodAsync(StringTable.GetString561(), StringTable.GetString562());
			idleCollections++;
			lastIdleGcMs = perf.ElapsedMilliseconds;
		}
		catch (NotImplementedException) { idleCollectionSupported = false; }
		catch (NotSupportedException) { idleCollectionSupported = false; }
		catch (ArgumentException) { idleCollectionSupported = false; }
		catch (COMException) { idleCollectionSupported = false; }
		catch (ObjectDisposedException) { }
		finally { collectingIdle = false; }
	}

	/// <summary>
	/// Tells the page whether the window is hidden to tray. Failures are ignored.
	/// </summary>
	private async void SendVisibilityAsync()
	{
		if (browser.CoreWebView2 == null) return;
		try
		{
			await browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString563() + (hiddenToTray ? StringTable.GetString564() : StringTable.GetEntry254()) + StringTable.GetEntry69());
		}
		catch (COMException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
	}

private async Task NavigateToViewAsync(string next)
	{
		try
		{
			// One view name is treated as another before any other check.
			if(next == StringTable.GetEntry108()) next = StringTable.GetEntry93();
			if(!preview && next == StringTable.GetEntry94() && AreAllWindowsHidden()) { ShowLinkToast(); return; }
			if(next == StringTable.GetEntry94() && (view == StringTable.GetEntry93() || view == StringTable.GetEntry108())) return;
			if(hideCompanions && (next == StringTable.GetEntry66() || next == StringTable.GetEntry108())) { hiddenByPreference = true; HideToTray(); return; }
			// Asking for this view while hidden to tray brings the window back and notifies the
			// page.
			if(next == StringTable.GetEntry93() && hiddenToTray) { hiddenByPreference = false; hiddenToTray = false; WindowState = FormWindowState.Normal; Show(); SendVisibilityAsync(); }
			if(hiddenToTray) return;
// Only these four names go on. Any other value is ignored.
if(!new HashSet<string>{ StringTable.GetEntry66(), StringTable.GetEntry108(), StringTable.GetEntry93(), StringTable.GetEntry94() }.Contains(next)) return;
			requestedView=next;
			if(!ready)
			{
				// The request is kept in deferredView. Renderer recovery starts only if the
				// browser was ready before and no recovery is already running.
				deferredView=next;
				if(everReady && !recoveringRenderer) RecoverRenderer(null, true);
				return;
			}
			SetMemoryLevel(false); lastInteraction=DateTime.UtcNow;
			Dictionary<string,object> arrivalPayload = null;
			// While a transfer runs, only the latest request survives, because each call
			// overwrites deferredView.
			if(transferring) {deferredView=next;return;}
			if(next==view && hitActive) return;
			// Bumping the token makes queued or awaiting PositionOverlayAsync calls from earlier
			// navigations stop.
			transferToken++;
			var captureOrigin=GetClientOrigin();
			var sourceRect=new Rectangle(captureOrigin.X+(int)Math.Round(screenLeft),captureOrigin.Y+(int)Math.Round(screenTop),(int)Math.Round(screenWidth),(int)Math.Round(screenHeight));
			var targetRect=ComputeSurfaceBounds(next);
			var participants=Rectangle.Union(sourceRect,targetRect);
			// dx and dy are the distance between the rectangle centers. For example, centers at
			// (100,100) and (400,500) give dx=-300 and dy=-400, a distance of 500.
			var dx=sourceRect.X+sourceRect.Width/2.0-targetRect.X-targetRect.Width/2.0;
			var dy=sourceRect.Y+sourceRect.Height/2.0-targetRect.Y-targetRect.Height/2.0;
			Point? bodyOrigin=null;
			if(dockEdge!=0&&(view==StringTable.GetEntry66()||next==StringTable.GetEntry66()))
			{
				var workingArea=GetDockBounds();
				var bodyCandidate=new Point(workingArea.X+workingArea.Width/2-OrbLeft-OrbSize/2,workingArea.Y+workingArea.Height/2-OrbTop-OrbSize/2);
				// The window body is used as the origin only if a PageWidth×PageHeight box at that point contains
				// both rectangles.
				if(new Rectangle(bodyCandidate,new Size(PageWidth,PageHeight)).Contains(participants)) bodyOrigin=bodyCandidate;
			}
			// The move is geometric when no body origin applies and the centers are more than 620
			// px apart, or the union is wider than 944 or taller than 1280. The example distance
			// of 500 alone does not qualify.
			var geometric=!bodyOrigin.HasValue&&(Math.Sqrt(dx*dx+dy*dy)>620||participants.Width>944||participants.Height>1280);
			var sourceView=view;
			// The recorded duration is 340 for geometric moves, 220 when arriving at the
			// GetEntry66 view, and 360 otherwise.
			WriteDataFile(StringTable.GetString565(),json.Serialize(new BlitTransition<string, string, bool, int, int, int, int, int, int, int, int, int>(sourceView,next,geometric,sourceRect.X,sourceRect.Y,sourceRect.Width,sourceRect.Height,targetRect.X,targetRect.Y,targetRect.Width,targetRect.Height,geometric ? 340 : next == StringTable.GetEntry66() ? 220 : 360)));
			transferring=true;
			hitActive=false;
			ApplyWindowRegion();
			if (geometric)
			{
				// The GetEntry66 view arrives centered on the orb; other views arrive at (272,
				// 370). pendingOrigin is the target minus that point, so the target lands there
				// inside the window.
				int arrivalX = next == StringTable.GetEntry66() ? OrbLeft + (OrbSize - targetRect.Width) / 2 : 272;
				int arrivalY = next == StringTable.GetEntry66() ? OrbTop + (OrbSize - targetRect.Height) / 2 : 370;
				pendingOrigin = new Point(targetRect.X - arrivalX, targetRect.Y - arrivalY);
				pendingArrival = new Dictionary<string, object>
				{
					{ StringTable.GetEntry124(), transferToken },
					{ StringTable.GetString550(), next },
					{ StringTable.GetString566(), sourceView },
					{ StringTable.GetString567(), BuildBoundsMessage(targetRect, pendingOrigin, next == StringTable.GetEntry66() ? Math.Min(targetRect.Width, targetRect.Height) / 2 : next == StringTable.GetEntry108() ? 30 : 32) },
					{ StringTable.GetString568(), StringTable.GetString569() },
					{ StringTable.GetString570(), 180 }
				};
				var departure = new TransitionInfo<int, string, string, Dictionary<string, object>, Dictionary<string, object>, string, int>(transferToken, next, sourceView, BuildBoundsMessage(sourceRect, captureOrigin, (int)screenRadius), BuildBoundsMessage(sourceRect, captureOrigin, (int)screenRadius), StringTable.GetString571(), 160);
				// The departure rectangle is the current screen area grown by a 64 px margin. Both
				// bounds in the payload describe the source.
				await PositionOverlayAsync(ComputeDirtyRect(screenLeft, screenTop, screenWidth, screenHeight, 64), StringTable.GetString546() + json.Serialize(departure) + StringTable.GetEntry69(), null);
			}
			else
			{
				// Without a body origin, the window spans the union plus a 40 px margin, clamped
				// to PageWidth×PageHeight.
				var receiveOrigin = bodyOrigin ?? new Point(participants.Left - 40, participants.Top - 40);
				var transition = new TransitionStep<int, string, string, Dictionary<string, object>, Dictionary<string, object>, Dictionary<string, object>, string, int>(transferToken, next, sourceView, arrivalPayload, BuildBoundsMessage(sourceRect,receiveOrigin,(int)screenRadius), BuildBoundsMessage(targetRect,receiveOrigin,next==StringTable.GetEntry66()?Math.Min(targetRect.Width,targetRect.Height)/2:next==StringTable.GetEntry108()?30:32), StringTable.GetString544(), bodyOrigin.HasValue ? 235 : next==StringTable.GetEntry66() ? 220 : 360);
				// With a body origin, the rectangle is the union relative to that origin plus a 32
				// px margin. Otherwise a 600×500 union gives a 680×580 window at the receive
				// origin.
				await PositionOverlayAsync(bodyOrigin.HasValue ? ComputeDirtyRect(participants.X - receiveOrigin.X, participants.Y - receiveOrigin.Y, participants.Width, participants.Height, 32) : new Rectangle(0, 0, Math.Min(PageWidth,participants.Width+80),Math.Min(PageHeight,participants.Height+80)), StringTable.GetString546() + json.Serialize(transition) + StringTable.GetEntry69(), receiveOrigin);
			}
		}
catch(Exception e){ReportFailure(e);}
	}
}
}
