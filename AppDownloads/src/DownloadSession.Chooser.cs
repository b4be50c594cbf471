/*
 * Hosts a download flow inside a WebView2 control, where fields shared across the session
 * (finished, operation, listing, chosenFile, pendingChoice, awaitingListing) carry state between
 * calls. PromptChoiceAsync sends the current or pending selection to the page by script and
 * branches on the returned action to update that state and the chooser list. ProcessTick runs on
 * the timer: during a transfer it computes speed, and otherwise it inspects the page at a
 * throttled rate; in both cases it then pumps the transfer. WebPage vets new-window and
 * download-start events by origin, file name and size, then redirects an accepted download to the
 * FileStore transfer path. OnResponseReceivedAsync reads small tracked responses and reports any
 * ticket parsed from them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using App.Resources;
using Microsoft.Web.WebView2.Core;

namespace App.Downloads {
internal sealed partial class DownloadManager: IDisposable {
private sealed partial class DownloadSession:IDisposable {
/// <summary>
/// Returns false if already clicked, after either action that hides the chooser, or when an empty
/// list arrives with nothing awaited and the chooser hidden; otherwise it returns true.
/// </summary>
async System.Threading.Tasks.Task<bool> PromptChoiceAsync() {
if(this.clicked) return false;
object choice = null;
// A pending choice takes priority and is sent with the flag false, then moved into chosenFile and
// reset so it is sent only once; otherwise, while selecting, chosenFile is resent with the flag
// true; if neither applies, choice stays null and is serialized as such.
if(this.pendingChoice.Length!=0) {
choice=new ListingChoice<string,string,bool>(this.pendingChoice,this.listing,false);
this.chosenFile=this.pendingChoice;
this.pendingChoice=StringTable.GetEntry74();
}
else if(this.selectingFile) choice=new ListingChoice<string,string,bool>(this.chosenFile,this.listing,true);
string replyJson = await this.web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString907()+this.host.json.Serialize(choice)+StringTable.GetEntry69());
// The session can finish while the script runs, so no reply is processed after that.
if(this.finished) return true;
var reply = this.host.json.Deserialize<Dictionary<string,object>>(replyJson);
string replyListing = DownloadManager.GetStringOrDefault(reply,StringTable.GetString908(),StringTable.GetEntry74());
string action = DownloadManager.GetStringOrDefault(reply,StringTable.GetString909(),StringTable.GetEntry74());
if(action == StringTable.GetString639()) {
// The clock starts on the first such reply, and every reply after 30 seconds also reports a status
// while polling continues.
if(this.resolutionStarted==DateTime.MinValue) this.resolutionStarted=DateTime.UtcNow;
if((DateTime.UtcNow-this.resolutionStarted).TotalSeconds>30) {
await this.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString910());
}
return true;
}
if(action == StringTable.GetString911() || action == StringTable.GetString912()) {
await this.ReportStatusAsync(StringTable.GetEntry245(), StringTable.GetString913());
return true;
}
if(action == StringTable.GetString914()) {
// Recording the current listing makes the comparison below ignore replies for this same listing
// until the page moves on.
this.awaitingListing=this.listing;
this.resolutionStarted=DateTime.UtcNow;
this.state = StringTable.GetEntry64();
this.label.Text = StringTable.GetString915();
return true;
}
if(action == StringTable.GetString916()) {
this.selectingFile=true;
this.resolutionStarted=DateTime.UtcNow;
return true;
}
if(action == StringTable.GetString917()) {
this.selectingFile=true;
this.rowAction=true;
this.chooser.Hide();
return false;
}
if(action == StringTable.GetString918()) {
this.chooser.Hide();
return false;
}
// This action does not return: it clears the selection fields and falls through, so the next
// non-empty reply is treated as a new listing.
if(action == StringTable.GetString919()) {
this.selectingFile=false;
this.rowAction=false;
this.requestedFile=StringTable.GetEntry74();
this.chosenFile=StringTable.GetEntry74();
this.listing=StringTable.GetEntry74();
}
if(this.awaitingListing==replyListing) return true;
var items = (IList)reply[StringTable.GetString920()];
if(items.Count==0) {
if(this.awaitingListing!=StringTable.GetEntry74()||this.chooser.Visible) return true;
return false;
}
// Computed before awaitingListing is reset, because that reset would change its value.
bool allowBack = this.enteredFolder||this.awaitingListing!=StringTable.GetEntry74()||this.chooser.Visible;
this.awaitingListing=StringTable.GetEntry74();
// A lone item whose flag is false is picked automatically when back navigation is not allowed: its
// name becomes pendingChoice, is sent on the next call, and the chooser is skipped.
if(items.Count==1&&!allowBack&&!Convert.ToBoolean(((Dictionary<string,object>)items[0])[StringTable.GetEntry165()])) {
this.listing=replyListing;
this.pendingChoice=DownloadManager.GetStringOrDefault((Dictionary<string,object>)items[0],StringTable.GetString636(),StringTable.GetEntry74());
return true;
}
// The chooser is rebuilt only for a new listing or when it is hidden, so repeated polls of the
// same listing leave the user's view intact.
if(this.listing!=replyListing || !this.chooser.Visible) {
this.PopulateChooser(items);
this.listing=replyListing;
this.chooser.Show();
this.chooser.BringToFront();
this.label.BringToFront();
this.EnsureWindowVisible();
}
if(this.pendingChoice==StringTable.GetEntry74()) this.chooser.Enabled=true;
this.state = StringTable.GetString921();
this.label.Text = StringTable.GetString922();
return true;
}
async void ProcessTick() {
// The working flag keeps async void ticks from overlapping while an earlier tick is still
// awaiting.
if(this.working||this.finished) return;
this.working=true;
try {
try {
if(this.operation != null) {
this.RefreshProgress();
// Masking with int.MaxValue keeps the tick count non-negative; across a wrap, elapsed turns
// negative and the speed update is skipped.
var now = ((long)Environment.TickCount) & int.MaxValue;
var elapsed = now-this.lastTick;
// Gives bytes per second, for example (900000-400000)*1000/250 = 2000000; Max clamps a drop in the
// byte count to zero.
if(elapsed>0) this.speed=Math.Max(0L,this.lastBytes-this.previousBytes)*1000L/elapsed;
this.previousBytes=this.lastBytes;
this.lastTick=now;
if(!this.paused) this.state = StringTable.GetEntry63();
}
else if(this.web.CoreWebView2 != null&&(DateTime.UtcNow-this.lastInspect).TotalMilliseconds>=(this.state == StringTable.GetString923()?750:120)) {
this.lastInspect=DateTime.UtcNow;
await this.CheckPageAsync();
}
this.timer.Interval = this.operation != null ? 250 : 120;
if(!this.finished) await this.PumpTransferAsync();
}
catch {
DownloadManager.ObserveTask(this.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString924()));
}
}
finally {
this.working=false;
}
}
private sealed class WebPage {
public CoreWebView2 core;
public DownloadSession owner;
public void OnNewWindowRequested(object sender,CoreWebView2NewWindowRequestedEventArgs e) {
// Marking the event handled stops a separate window from opening, and an allowed URL is loaded in
// the same view instead.
e.Handled=true;
if(this.owner.finished) return;
if(DownloadManager.IsUrlAllowed(e.Uri,DownloadSession.origins)) {
try {
this.core.Navigate(e.Uri);
}
catch {
DownloadManager.ObserveTask(this.owner.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString925()));
}
}
else DownloadManager.ObserveTask(this.owner.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString926()));
}
public void OnDownloadStarting(object sender,CoreWebView2DownloadStartingEventArgs e) {
this.owner.WriteTrace(StringTable.GetString927(),this.owner.activeNavigation);
// Rejects the download if the session is finished, is login-only, already has a transfer, or the
// URL's origin is not allowed.
if(this.owner.finished||this.owner.loginOnly||this.owner.operation != null||!DownloadManager.IsUrlAllowed(e.DownloadOperation.Uri,DownloadSession.origins)) {
e.Cancel=true;
return;
}
string expectedName=this.owner.requestedFile.Length>0?this.owner.requestedFile:this.owner.chosenFile;
// Cancels when a folder was entered without a requested file, or when the sanitized expected and
// result names differ, ignoring case.
if((this.owner.enteredFolder&&this.owner.requestedFile.Length==0)||(!string.IsNullOrEmpty(expectedName) && !string.Equals(DownloadSession.SanitizeFileName(expectedName),DownloadSession.SanitizeFileName(Path.GetFileName(e.ResultFilePath)),StringComparison.OrdinalIgnoreCase))) {
e.Cancel=true;
DownloadManager.ObserveTask(this.owner.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString928()));
return;
}
long expectedSize;
// Only in diagnostics mode, an environment variable can require an exact total size, and an
// unknown size also fails this check.
if(this.owner.host.diagnostics&&long.TryParse(Environment.GetEnvironmentVariable(StringTable.GetString929()),out expectedSize)&&expectedSize>0&&(!e.DownloadOperation.TotalBytesToReceive.HasValue||checked((long)e.DownloadOperation.TotalBytesToReceive.Value)!=expectedSize)) {
e.Cancel=true;
DownloadManager.ObserveTask(this.owner.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString930()));
return;
}
try {
// The checked cast throws on overflow, which the catch below turns into a cancellation.
if(this.owner.directTicket!=null&&e.DownloadOperation.TotalBytesToReceive.HasValue&&checked((long)e.DownloadOperation.TotalBytesToReceive.Value)!=this.owner.directTicket.Size) {
e.Cancel=true;
DownloadManager.ObserveTask(this.owner.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString931()));
return;
}
if(!this.owner.transferClock.IsRunning) this.owner.transferClock.Start();
this.owner.downloadHost=new Uri(e.DownloadOperation.Uri).Host;
this.owner.name=DownloadSession.SanitizeFileName(this.owner.directTicket!=null?this.owner.directTicket.Name:Path.GetFileName(e.ResultFilePath));
this.owner.files=new FileStore(this.owner.host.data,this.owner.directory);
// Redirects the download to the FileStore's transfer path before the operation is stored and its
// state events are subscribed.
e.ResultFilePath=this.owner.files.TransferPath;
e.Handled=true;
this.owner.operation=e.DownloadOperation;
this.owner.state = StringTable.GetEntry63();
this.owner.RefreshProgress();
this.owner.lastTick=((long)Environment.TickCount) & int.MaxValue;
this.owner.operation.StateChanged+=this.OnDownloadStateChanged;
this.owner.ReportDownloadState();
if(!this.owner.finished) {
this.owner.form.Hide();
core.Navigate(StringTable.GetString668());
}
}
catch {
e.Cancel=true;
DownloadManager.ObserveTask(this.owner.ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString932()));
}
}
private void OnDownloadStateChanged(object sender,object args) {
this.owner.ReportDownloadState();
}
}
async void OnResponseReceivedAsync(object sender,CoreWebView2WebResourceResponseReceivedEventArgs e) {
if(this.finished||!this.IsTrackedRequest(e.Request.Uri)||e.Response.StatusCode != 200) return;
try {
string contentType = e.Response.Headers.Contains(StringTable.GetString933()) ? e.Response.Headers.GetHeader(StringTable.GetString933()) : StringTable.GetEntry74();
if(contentType.IndexOf(StringTable.GetString860(),StringComparison.OrdinalIgnoreCase)<0) return;
if(e.Response.Headers.Contains(StringTable.GetString934())&&e.Response.Headers.GetHeader(StringTable.GetString934()).IndexOf(StringTable.GetString935(),StringComparison.OrdinalIgnoreCase)>=0) return;
string bodyText;
using(var contentStream = await e.Response.GetContentAsync()) {
using(var reader = new StreamReader(contentStream)) {
// The buffer holds one character more than the accepted limit, so a read that fills it marks the
// body as too large and it is skipped.
char[] buffer = new char[65537];
int charsRead = await reader.ReadAsync(buffer,0,buffer.Length);
if(charsRead==buffer.Length) return;
bodyText = new string(buffer,0,charsRead);
}
}
string extractedUrl = DownloadSession.ParseTicketJson(bodyText);
if(this.finished||extractedUrl==null) return;
// Reports the parsed value with one of two messages, chosen by whether it equals the GetEntry259
// entry.
await this.ReportStatusAsync(extractedUrl,extractedUrl==StringTable.GetEntry259()?StringTable.GetString937():StringTable.GetString936());
}
catch {
}
}
}
}
}
