/*
 * Runs a one-shot scripted scenario against the companion window and its embedded WebView2
 * browser, driven by a JSON request file in the data directory. RunScenarioAsync reads the file,
 * deletes it, and then acts on each recognised key in a fixed order: drag simulation, automation
 * window, pointer move, navigation, synthetic clicks, an allow-listed hotkey script, free script
 * execution, a delay, screenshots, gaze and direction scripts, a state dump and an optional close.
 * Keys in the request are only looked up, so the order in the JSON has no effect. Results go back
 * as files in the same data directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using App.Resources;

namespace App.Downloads {
    internal sealed partial class CompanionForm : Form {
        [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Sequential layout matches the Win32 MONITORINFO structure, whose Size field must hold
        /// the structure's byte size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct NativeMonitorInfo { public int Size; public NativeRect Monitor; public NativeRect Work; public uint Flags; }

        private async Task RunScenarioAsync() {
            string requestPath = Path.Combine(data, StringTable.GetString589());
            // With no request file the method returns before touching any state.
            if (!File.Exists(requestPath)) { return; }
            var request = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(requestPath));
            // Deleting right after reading means each request file is acted on at most once.
            File.Delete(requestPath);
            if (request.ContainsKey(StringTable.GetString590())) { await SimulateDockDragAsync(request[StringTable.GetString590()] as Dictionary<string, object>); }
            // The requested span is clamped to 0–30000 ms, so 45000 becomes 30000 and -5 becomes
            // 0.
            if (request.ContainsKey(StringTable.GetString591())) { automationUntil = DateTime.UtcNow.AddMilliseconds(Math.Max(0, Math.Min(30000, Convert.ToInt32(request[StringTable.GetString591()]))));}
            if (request.ContainsKey(StringTable.GetString592())) {
                Dictionary<string, object> pointer = request[StringTable.GetString592()] as Dictionary<string, object>;
                Point offset = GetSurfaceOffset();
                // Each term is cast to int separately and halving is integer division. For
                // example, with a zero offset, screenLeft 100, screenWidth 201 and x 10, the
                // target X is 100 + 100 + 10 = 210.
                Point target = new Point(offset.X + (int)screenLeft + (int)screenWidth / 2 + (int)ReadNumberSetting(pointer, StringTable.GetEntry95()), offset.Y + (int)screenTop + (int)screenHeight / 2 + (int)ReadNumberSetting(pointer, StringTable.GetEntry96()));
                MoveDragWindow((int)ReadNumberSetting(pointer, StringTable.GetEntry95()), (int)ReadNumberSetting(pointer, StringTable.GetEntry96()), offset, target);
                UpdateAnchor(true);
            }
            if (request.ContainsKey(StringTable.GetEntry141())) {await NavigateToViewAsync(request[StringTable.GetEntry141()] as string);}
            if (request.ContainsKey(StringTable.GetString593())) {
                // The cursor position is held only for the click loop, and the finally block
                // clears it even if a click step throws.
                diagnosticClickPoint = GetCursorPosition();
                try {
                    // The click count is clamped to 1–2, so 0 gives one click and 5 gives two.
                    int clicks = Math.Max(1, Math.Min(2, Convert.ToInt32(request[StringTable.GetString593()])));
                    for (int j = 0; j < clicks; j++) {
                        // Only a second click, and only when this key is present, goes through the
                        // real mouse handlers. Every other click sets the press-state fields
                        // directly and then calls EndDrag.
                        if (j > 0 && request.ContainsKey(StringTable.GetString594())) 
                        { 
                            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                        }
                        else {
                            clickEligible = true; allowDrag = false; dragging = true; moved = false;
                            pressBegan = DateTime.UtcNow;
                            EndDrag();
                        }
                        if (j + 1 < clicks) {
                            // The pause runs only between clicks. It is clamped between 50 and
                            // DoubleClickTime − 30 and defaults to 100. With a 500 ms
                            // DoubleClickTime, a request of 600 gives 470 and 20 gives 50.
                            await Task.Delay(request.ContainsKey(StringTable.GetString595()) ? Math.Max(50, Math.Min(SystemInformation.DoubleClickTime - 30, Convert.ToInt32(request[StringTable.GetString595()]))) : 100);
                        }
                    }
                } finally { diagnosticClickPoint = null; }
            }
            if (request.ContainsKey(StringTable.GetString596())) {
                string hotkey = request[StringTable.GetString596()] as string;
                // The hotkey must exactly match one of these entries under the set's default
                // case-sensitive comparison, and it is inserted into the script as a JSON string
                // literal.
                HashSet<string> allowed = new HashSet<string>();
                allowed.Add(StringTable.GetString597());
                allowed.Add(StringTable.GetString598());
                allowed.Add(StringTable.GetString599());
                allowed.Add(StringTable.GetEntry165());
                allowed.Add(StringTable.GetEntry172());
                allowed.Add(StringTable.GetString600());
                allowed.Add(StringTable.GetEntry157());
                allowed.Add(StringTable.GetString601());
                allowed.Add(StringTable.GetString602());
                allowed.Add(StringTable.GetString603());
                allowed.Add(StringTable.GetString604());
                allowed.Add(StringTable.GetString605());
                allowed.Add(StringTable.GetString606());
                allowed.Add(StringTable.GetString607());
                if (allowed.Contains(hotkey)) { await browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString608() + json.Serialize(hotkey) + StringTable.GetString609()); }
            }
            if (request.ContainsKey(StringTable.GetString610())) {
                // ExecuteScriptAsync returns the script's result JSON-encoded, and that text is
                // written unchanged to the result file.
                WriteDataFile(StringTable.GetString611(), await browser.CoreWebView2.ExecuteScriptAsync(request[StringTable.GetString610()] as string));
            }
            // The delay is clamped to 0–500 ms.
            if (request.ContainsKey(StringTable.GetString612())) {await Task.Delay(Math.Max(0, Math.Min(500, Convert.ToInt32(request[StringTable.GetString612()]))));}
            if (request.ContainsKey(StringTable.GetString551())) {
                // Path.GetFileName keeps only the last name segment, so the PNG is created
                // directly in the data directory, replacing any existing file.
                using (var stream = File.Create(Path.Combine(data, Path.GetFileName(request[StringTable.GetString551()] as string)))) { await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream); }
            }
            if (request.ContainsKey(StringTable.GetString613())) {
                string prefix = request.ContainsKey(StringTable.GetString614()) ? Path.GetFileName(request[StringTable.GetString614()] as string) : StringTable.GetString615();
                // Ten frames are taken 90 ms apart. Each writes a PNG and a script-result file
                // that share the prefix and frame index.
                for (int frame = 0; frame < 10; frame++) {
                    await Task.Delay(90);
                    using (var stream = File.Create(Path.Combine(data, prefix + StringTable.GetEntry196() + frame + StringTable.GetString616()))) { await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream); }
                    WriteDataFile(prefix + StringTable.GetEntry196() + frame + StringTable.GetEntry198(), await browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString617()));
                }
            }
            if (request.ContainsKey(StringTable.GetString618()))
            {
                gazeHoldUntil = DateTime.UtcNow.AddSeconds(2);
                var pointer = request[StringTable.GetString618()] as Dictionary<string, object>;
                // Both axes are clamped to −1..1, so 1.7 becomes 1. Invariant-culture formatting
                // keeps a dot decimal separator, as in "-0.25", whatever the UI culture.
                await browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString584() + Math.Max(-1, Math.Min(1, ReadNumberSetting(pointer, StringTable.GetEntry95()))).ToString(CultureInfo.InvariantCulture) + StringTable.GetEntry71() + Math.Max(-1, Math.Min(1, ReadNumberSetting(pointer, StringTable.GetEntry96()))).ToString(CultureInfo.InvariantCulture) + StringTable.GetString619());
            }
            if (request.ContainsKey(StringTable.GetString620()))
            {
                gazeHoldUntil = DateTime.UtcNow.AddSeconds(3);
                string direction = request[StringTable.GetString620()] as string;
                // A direction matching none of the three values gets a minimum of 0.
                int minimum = direction == StringTable.GetString621() ? 185000 : direction == StringTable.GetString622() ? 65000 : direction == StringTable.GetString623() ? 30000 : 0;
                bool x = direction == StringTable.GetString544() || direction == StringTable.GetString624();
                string actual = direction == StringTable.GetString579() ? StringTable.GetEntry63() : StringTable.GetEntry75();
                // The second direction comparison is serialized as a JSON true or false literal
                // inside the script.
                await browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString625() + json.Serialize(actual) + StringTable.GetString626() + (x ? StringTable.GetEntry254() : StringTable.GetString564()) + StringTable.GetEntry71() + (x ? StringTable.GetString628() : StringTable.GetString627()) + StringTable.GetString629() + minimum + StringTable.GetString630() + json.Serialize(direction == StringTable.GetString624()) + StringTable.GetString631());
            }
            if (request.ContainsKey(StringTable.GetString632()))
            {
                WriteDataFile(StringTable.GetString633(), await browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetString617()));
            }
            if (request.ContainsKey(StringTable.GetString634()) && (bool)request[StringTable.GetString634()])
            {
                // The flag is set first so it is already true when closing begins.
                allowClose = true;
                Close();
            }
        }
    }
}
