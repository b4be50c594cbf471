/*
 * Starts a direct download for a share link by building a NetdiskClient from the WebView2 cookies,
 * getting a ticket, and navigating the WebView to the ticket's URL. It also finishes the session
 * exactly once. In fixture mode the client's HTTP requests are answered from a recorded JSON
 * script instead of the network. ReportStatusAsync is the single exit: it checks and commits a
 * completed file or cancels the running operation, writes an optional diagnostics summary, and
 * closes the UI. It then cleans up the spool and posts the last snapshot. It always releases the
 * held lane and completes `done`, even on failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Resources;

namespace App.Downloads{internal sealed partial class DownloadManager:IDisposable{
sealed partial class DownloadSession:IDisposable{
 /// <summary>
 /// Returning false tells the caller the direct path was not taken, and returning true means it is
 /// running or already handled. The early exits before `directAttempted` is set let the check run
 /// again while login cookies are still arriving.
 /// </summary>
 async Task<bool> TryDirectPathAsync(){if(directAttempted||loginOnly)return false;
  if(NetdiskClient.ExtractShareCode(url)==null||(!string.IsNullOrEmpty(fixture)&&!File.Exists(Path.Combine(fixture,StringTable.GetString1006()))))
  {directAttempted=true;return false;}
  bool complete=false;var cookieNames=new List<string>();
  // The session counts as logged in once either of the two named cookies has a non-empty value,
  // and every cookie is kept as name, separator and value for the client's cookie header.
  foreach(CoreWebView2Cookie cookie in await web.CoreWebView2.CookieManager.GetCookiesAsync(StringTable.GetString884())){cookieNames.Add(cookie.Name+StringTable.GetEntry319()+cookie.Value);if((cookie.Name==StringTable.GetEntry315()||cookie.Name==StringTable.GetString988())&&!string.IsNullOrEmpty(cookie.Value))complete=true;}
  // The cookie read is awaited, so another call may have started or finished the session
  // meanwhile, and this check comes after it.
  if(finished||preparingDirect)return true;
  if(directAttempted||!complete)return false;
  directAttempted=true;preparingDirect=true;
  // Without a fixture the copy-to-storage route is always used. With a fixture, it is used only
  // when the fixture folder holds the marker file.
  bool discardCache=string.IsNullOrEmpty(fixture)||File.Exists(Path.Combine(fixture,StringTable.GetString1007()));
  // The request handler is passed only in fixture mode, so live sessions use the client's own
  // transport.
  ticketClient=new NetdiskClient(string.Join(StringTable.GetString833(),cookieNames),web.CoreWebView2.Settings.UserAgent,string.IsNullOrEmpty(fixture)?null:new NetdiskClient.RequestHandler(SendRequestAsync),discardCache);cookieNames.Clear();
  try{
  if(string.IsNullOrEmpty(fixture)&&sourcePause.Blocked)throw new RateLimitException(sourcePause.State,StringTable.GetString1008(),sourcePause.RemainingSeconds);
  // Publishes a snapshot with the new state before the ticket request, which may take a while.
  state=StringTable.GetEntry64();label.Text=StringTable.GetString1009();await PumpTransferAsync();
  directTicket=discardCache?await ticketClient.CopyFileAsync(url,code,Path.Combine(host.data,StringTable.GetString1010()),sourceCancellation.Token):await ticketClient.ResolveLinkAsync(url,code,sourceCancellation.Token);
  // A null ticket returns false with `directAttempted` still set, so later calls also return
  // false.
  if(finished)return true;if(directTicket==null)return false;
  long expectedSize=0;
  // In diagnostics mode a size given in the environment variable must match the ticket size; a
  // mismatch ends the session with the failure status instead of downloading.
  if(host.diagnostics&&long.TryParse(Environment.GetEnvironmentVariable(StringTable.GetString929()),out expectedSize)&&expectedSize>0&&directTicket.Size!=expectedSize){ObserveTask(ReportStatusAsync(StringTable.GetEntry245(),StringTable.GetString930()));return true;}
  resolutionStarted=DateTime.UtcNow;label.Text=StringTable.GetString1011();
  transferClock.Start();web.CoreWebView2.NavigateWithWebResourceRequest(sourceEnvironment.CreateWebResourceRequest(directTicket.Url,StringTable.GetString772(),null,StringTable.GetString1012()));
  // `retrySeconds` is stored before reporting because ReportStatusAsync passes it to
  // `sourcePause.ApplyState`.
  return true;}catch(RateLimitException unavailable){retrySeconds=unavailable.RetrySeconds;ObserveTask(ReportStatusAsync(unavailable.State,unavailable.Message));return true;}
  catch(OperationCanceledException){if(!finished)ObserveTask(ReportStatusAsync(StringTable.GetString653(),StringTable.GetString654()));return true;}
  finally{preparingDirect=false;}}

 /// <summary>
 /// Replays the fixture script, reading the file again on each call.
 /// </summary>
 async Task<ServerResponse> SendRequestAsync(string method,string endpoint,Dictionary<string,string>values,string agent,CancellationToken cancellation){
  cancellation.ThrowIfCancellationRequested();
  var doc=host.json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(fixture,StringTable.GetString1006())));
  var responses=(IList)doc[StringTable.GetString1013()];
  // Index is RequestCount minus one, so the client must already count the current request. With
  // one request made, entry 0 is answered. Running past the list throws.
  int next=ticketClient.RequestCount-1;if(next>=responses.Count)throw new InvalidDataException(StringTable.GetString1014());
  var item=(Dictionary<string,object>)responses[next];
  if(GetStringOrDefault(item,StringTable.GetString834(),StringTable.GetEntry74())!=method||GetStringOrDefault(item,StringTable.GetString1015(),StringTable.GetEntry74())!=endpoint)throw new InvalidDataException(StringTable.GetString1016());
  File.AppendAllText(Path.Combine(fixture,StringTable.GetString1017()),method+StringTable.GetEntry127()+endpoint+Environment.NewLine);
  // A recorded delay is clamped to 0–10000 ms, so 25000 waits 10 s and -5 waits 0. It still
  // observes cancellation.
  if(item.ContainsKey(StringTable.GetString612()))await Task.Delay(Math.Max(0,Math.Min(10000,Convert.ToInt32(item[StringTable.GetString612()]))),cancellation);
  // This endpoint's request value becomes the cache root, which replaces the placeholder in later
  // response bodies.
  if(endpoint==StringTable.GetEntry337())fixtureCacheRoot=values[StringTable.GetEntry268()];
  string body=host.json.Serialize(item[StringTable.GetString1018()]);
  if(fixtureCacheRoot.Length>0)body=body.Replace(StringTable.GetString1019(),fixtureCacheRoot);
  // Entries without a status field answer 200.
  return new ServerResponse{Status=item.ContainsKey(StringTable.GetString909())?Convert.ToInt32(item[StringTable.GetString909()]):200,Body=host.json.Deserialize<Dictionary<string,object>>(body)};}

 async Task PumpTransferAsync(){
  // The `publishing` flag stops snapshot posts from overlapping, and ReportStatusAsync waits for
  // it before its final post.
  if(publishing||finished)return;publishing=true;
  try{await host.PostValueAsync(id,CreateSnapshot(StringTable.GetEntry74()),null);}finally{publishing=false;}}

 async Task ReportStatusAsync(string status,string message){
  // Setting `finished` first makes every later call, and any caller that checks it, stop.
  if(finished)return;finished=true;
  if(string.IsNullOrEmpty(fixture))sourcePause.ApplyState(status,retrySeconds);
  transferClock.Stop();sourceCancellation.Cancel();timer.Stop();RefreshProgress();await Task.Yield();
  try{
  try{
  // A success report is accepted only if the transfer file exists and, when the total is known,
  // has exactly that length.
  if(status==StringTable.GetEntry65()){if(files==null||!File.Exists(files.TransferPath)||(totalBytes>0?new FileInfo(files.TransferPath).Length!=totalBytes:false))throw new IOException(StringTable.GetString1020());
   if(directTicket!=null&&directTicket.Md5!=null)
   {bool verified=await Task.Run<bool>(VerifyChecksum);
    if(!verified)throw new IOException(StringTable.GetString1021());}
   // Checksum and commit run on the thread pool to keep file I/O off the UI thread.
   path=await Task.Run<string>(CommitFile);
   lastBytes=totalBytes=new FileInfo(path).Length;if(directTicket!=null&&directTicket.CacheRetained)message=StringTable.GetString1022();
  }else if(operation!=null){try{operation.Cancel();}catch(System.Runtime.InteropServices.COMException){}catch(InvalidOperationException){}}
  }catch{status=StringTable.GetEntry245();message=StringTable.GetString1023();}
  state=status;speed=0;resumable=false;
  // The diagnostics summary is written on a best-effort basis, and I/O or access errors are
  // ignored.
  if(host.diagnostics)try{File.WriteAllText(Path.Combine(host.data,StringTable.GetString1024()),host.json.Serialize(new{finalStatus=state,transferHost=directTicket==null?StringTable.GetString651():directTicket.Route,directRequests=ticketClient==null?0:ticketClient.RequestCount,responses=ticketClient==null?new List<object>():ticketClient.Responses,accountReadable=ticketClient!=null&&ticketClient.AccountReadable,fixtureTicket=!string.IsNullOrEmpty(fixture),downloadHost=downloadHost,bytes=lastBytes,totalBytes=totalBytes,elapsedMilliseconds=transferClock.ElapsedMilliseconds}));}catch(IOException){}catch(UnauthorizedAccessException){}
  try{if(!form.IsDisposed)form.Close();web.Dispose();}catch(System.Runtime.InteropServices.COMException){}catch(InvalidOperationException){}
  // `cleanupPending` records that the spool or its record could not be removed.
  if(files!=null)cleanupPending=!files.Cleanup();
  while(publishing)await Task.Delay(10);
  // Posting the final snapshot after any in-flight pump makes it the last value the host receives.
  await host.PostValueAsync(id,CreateSnapshot(message),null);}finally{if(laneHeld){laneHeld=false;sharePreparation.Release();}done.TrySetResult(true);}}
}}}
