/*
 * Polls the page shown in a WebView2 download session and takes the next step: reporting a status,
 * showing the window so the user can act, entering a stored code, reloading the target after
 * sign-in, or driving the page toward the file. Page flags come from a script result, sign-in is
 * judged from cookies, and timers run from resolutionStarted. Fields such as clicked,
 * ordinaryClicked, codeSubmitted, waitingForSignIn and returnedToShare carry progress from one
 * poll to the next.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using App.Resources;

namespace App.Downloads {
    internal sealed partial class DownloadManager : IDisposable {
        private sealed partial class DownloadSession : IDisposable {
            private async Task CheckPageAsync() {
                // A finished session or a pending interrupted navigation skips every check below,
                // including the timeouts.
                if (finished || interruptedNavigation != null) return;
                // documentBeforeSignIn is set by the post-sign-in reload below, which also
                // restarts resolutionStarted, so this branch only waits and reports a status once
                // 30 seconds pass.
                if (documentBeforeSignIn != null) {
                    if ((DateTime.UtcNow - resolutionStarted).TotalSeconds > 30) await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString971());
                } else if (!preparingDirect) if (directTicket != null) {
                    // The else below pairs with the directTicket test, so while preparingDirect is
                    // true nothing runs; with a ticket held, only the 30-second limit is checked.
                    if ((DateTime.UtcNow - resolutionStarted).TotalSeconds > 30) await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString972());
                } else {
                    // The page flags are tested in order and the first true one decides this poll,
                    // so earlier flags take priority over later ones.
                    Dictionary<string, object> page = host.json.Deserialize<Dictionary<string, object>>(await web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString973()));
                    if ((bool)page[StringTable.GetString974()]) await ReportStatusAsync(StringTable.GetEntry259(), StringTable.GetString975());
                    else if ((bool)page[StringTable.GetString976()]) await ReportStatusAsync(StringTable.GetEntry258(), StringTable.GetString675());
                    else if ((bool)page[StringTable.GetEntry327()]) await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString977());
                    else if ((bool)page[StringTable.GetString978()]) {
                        // The user must act in the window here; no status is reported and no timer
                        // is checked.
                        state = StringTable.GetString923(); label.Text = StringTable.GetString979(); EnsureWindowVisible();
                    } else if ((bool)page[StringTable.GetString980()]) await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString981());
                    else if ((bool)page[StringTable.GetString982()]) {
                        // codeSubmitted keeps the stored code from being entered twice; it is
                        // cleared again when sign-in is lost or the target is reloaded.
                        if (codeSubmitted) return;
                        if (string.IsNullOrEmpty(code)) {
                            // With no stored code, the user is asked to enter it in the shown
                            // window.
                            state = StringTable.GetString923(); label.Text = StringTable.GetString983(); EnsureWindowVisible();
                        } else { codeSubmitted = true; await web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString984() + host.json.Serialize(code) + StringTable.GetString985()); }
                    } else {
                        // Only an absolute address with the expected scheme is examined further;
                        // anything else ends this poll quietly.
                        if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out Uri source) || source.Scheme != StringTable.GetEntry236()) return;
                        bool sharePage = source.Host == StringTable.GetEntry266() && (source.AbsolutePath.StartsWith(StringTable.GetString986()) || source.AbsolutePath.StartsWith(StringTable.GetString987()));
                        // needsAccount is always false in login-only mode.
                        bool needsAccount = !loginOnly && (sharePage || !string.IsNullOrEmpty(fixture));
                        bool signedIn = false;
                        // Either of the two named cookies with a non-empty value is enough to
                        // count as signed in.
                        foreach (CoreWebView2Cookie cookie in await web.CoreWebView2.CookieManager.GetCookiesAsync(StringTable.GetString884())) if ((cookie.Name == StringTable.GetEntry315() || cookie.Name == StringTable.GetString988()) && !string.IsNullOrEmpty(cookie.Value)) signedIn = true;
                        // A page count above zero is treated as signed out even when a cookie is
                        // present.
                        if (!signedIn || Convert.ToInt32(page[StringTable.GetString989()]) > 0) {
                            // Clearing the click flags and setting resolutionStarted to MinValue
                            // restarts the flow, and the timer starts again below, once sign-in
                            // completes.
                            waitingForSignIn = true; clicked = false; ordinaryClicked = false; codeSubmitted = false; resolutionStarted = DateTime.MinValue;
                            state = StringTable.GetString923(); label.Text = StringTable.GetString990(); EnsureWindowVisible();
                        } else if (!loginOnly && waitingForSignIn && !returnedToShare) {
                            // returnedToShare stays true, so the target is reloaded at most once
                            // per session.
                            returnedToShare = true; waitingForSignIn = false; clicked = false; ordinaryClicked = false; codeSubmitted = false; resolutionStarted = DateTime.UtcNow;
                            state = StringTable.GetEntry64(); label.Text = StringTable.GetString991();
                            documentBeforeSignIn = activeNavigation;
                            WriteTrace(sharePage ? StringTable.GetString993() : StringTable.GetString992(), activeNavigation);
                            web.CoreWebView2.Navigate(url);
                        } else if (loginOnly) {
                            // In login-only mode a status is reported only when this flag is true;
                            // otherwise the poll does nothing.
                            if ((bool)page[StringTable.GetString994()]) await ReportStatusAsync(StringTable.GetString995(), StringTable.GetString996());
                        } else if (needsAccount && await PromptChoiceAsync()) {
                            // A timer cleared by a lost sign-in starts again here, as below.
                            if (resolutionStarted == DateTime.MinValue) resolutionStarted = DateTime.UtcNow;
                            // The 30-second limit applies only while awaitingListing differs from
                            // that table entry.
                            if (awaitingListing != StringTable.GetEntry74() && (DateTime.UtcNow - resolutionStarted).TotalSeconds > 30) await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString997());
                        } else {
                            if (resolutionStarted == DateTime.MinValue) resolutionStarted = DateTime.UtcNow;
                            int budget = 30000;
                            string overrideText = string.IsNullOrEmpty(fixture) ? null : Environment.GetEnvironmentVariable(StringTable.GetString998());
                            // The override takes effect only with a fixture and a numeric value,
                            // clamped to 200–30000 ms: 50 gives 200, 90000 gives 30000, 5000 stays
                            // 5000.
                            if (!string.IsNullOrEmpty(fixture) && int.TryParse(overrideText, out int overrideMs)) budget = Math.Max(200, Math.Min(30000, overrideMs));
                            // In this state the timer restarts on every poll, so the budget cannot
                            // run out.
                            if (state == StringTable.GetString921() && awaitingListing == StringTable.GetEntry74() && !selectingFile) resolutionStarted = DateTime.UtcNow;
                            if ((DateTime.UtcNow - resolutionStarted).TotalMilliseconds > budget) await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString999());
                            else {
                                state = StringTable.GetEntry64(); label.Text = StringTable.GetString1000();
                                // A successful direct path ends the poll before any click is
                                // tried.
                                if (await TryDirectPathAsync()) return;
                                if (!clicked && rowAction) {
                                    string selection = host.json.Serialize(new RowActionStart<string, string, bool>(chosenFile, listing, true));
                                    Dictionary<string, object> result = host.json.Deserialize<Dictionary<string, object>>(await web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString907() + selection + StringTable.GetEntry69()));
                                    // Only the expected result marks the row as clicked; any other
                                    // result reports a status.
                                    if (DownloadManager.GetStringOrDefault(result, StringTable.GetString909(), StringTable.GetEntry74()) != StringTable.GetString1001()) await ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString1002());
                                    else clicked = true;
                                } else if (clicked || selectingFile || await web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString1003()) != StringTable.GetEntry254()) {
                                    // Each flag is set only when the script returns the expected
                                    // entry, so a failed click is tried again on the next poll.
                                    if (!clicked) clicked = (await web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString1004())) == StringTable.GetEntry254();
                                    else if (!ordinaryClicked) ordinaryClicked = (await web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString1005())) == StringTable.GetEntry254();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
