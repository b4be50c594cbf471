/*
 * Starts and recovers the WebView2 renderer behind the form's floating window, and moves that
 * window between views. InitializeAsync builds the environment, places the top-most window over a
 * dirty rectangle, wires the events and navigates. RecoverRenderer reloads or rebuilds the host
 * while holding viewportGate, and retries until a view confirms arrival. ReportStateAsync places
 * the window for one view and sends the transition script. After each await, the code re-checks
 * the shared counters browserGeneration and transferToken and quits if they moved, so work begun
 * for a replaced host or an older transition stops there.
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
using Microsoft.Web.WebView2.Core;

namespace App.Downloads;
sealed partial class CompanionForm:Form {
    /// <summary>
    /// Each call takes a new generation and records the host it started with; a later call or a
    /// timeout in RecoverRenderer advances browserGeneration, which turns this run into a no-op at
    /// its next check.
    /// </summary>
    async Task InitializeAsync()
    {
        var relay=new GenerationState();
        relay.owner=this;
        relay.generation=browserGeneration=browserGeneration+1;
        var host=browser;
        try {
            var context=new BrowserInitContext();
            context.relay=relay;
            var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(data,StringTable.GetString533()),null);
            // Environment creation can be slow, so the form may have closed, or the host may have
            // been replaced, while it ran.
            if(IsDisposed || relay.generation!=browserGeneration || !ReferenceEquals(host,browser))return;
            var bounds=ComputeDirtyRect(OrbLeft,OrbTop,OrbSize,OrbSize,64);
            var origin=GetSurfaceOffset();
            await host.EnsureAsync(environment,Handle,bounds.Size);
            if(IsDisposed || relay.generation!=browserGeneration)return;
            host.PrepareViewport(bounds);
            // Under Win32 SetWindowPos, -1 puts the window topmost and flag 16 keeps it from
            // taking activation, so the orb floats without stealing focus.
            SetWindowPos(Handle,new IntPtr(-1),origin.X+bounds.X,origin.Y+bounds.Y,bounds.Width,bounds.Height,16);
            ApplyWindowRegion();
            context.coreWebView=host.CoreWebView2;
            // The download manager is created before any handlers or navigation, so every exit
            // path below can dispose it.
            downloadManager=new DownloadManager(this,environment,context.coreWebView,data,preview);
            context.coreWebView.Settings.AreDefaultContextMenusEnabled=true;
            context.coreWebView.Settings.AreDevToolsEnabled=false;
            context.coreWebView.Settings.IsStatusBarEnabled=false;
            context.coreWebView.Settings.IsZoomControlEnabled=false;
            context.coreWebView.SetVirtualHostNameToFolderMapping(StringTable.GetString534(),Path.Combine(program,StringTable.GetEntry66()),CoreWebView2HostResourceAccessKind.DenyCors);
            context.coreWebView.NavigationStarting+=OnNavigationStarting;
            context.coreWebView.NewWindowRequested+=OnNewWindowRequested;
            context.coreWebView.WebMessageReceived+=relay.OnWebMessageReceived;
            context.coreWebView.NavigationCompleted+=context.OnNavigationCompleted;
            context.coreWebView.ProcessFailed+=context.OnProcessFailed;
            ThrowIfFlagged(StringTable.GetString535());
            // The page script receives the orb's starting rectangle as JSON, so the document knows
            // its viewport before any transition message arrives.
            await context.coreWebView.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.GetString536()+json.Serialize(new ViewportRect<int,int,int,int>(bounds.X,bounds.Y,bounds.Width,bounds.Height))+StringTable.GetString537());
            // The last-write tick count of the page file goes into the URL, so an edited file
            // yields a different address.
            if(!IsDisposed && relay.generation==browserGeneration)context.coreWebView.Navigate(StringTable.GetString538()+File.GetLastWriteTimeUtc(Path.Combine(program,StringTable.GetEntry66(),StringTable.GetString539())).Ticks);
        }catch(Exception ex){
            // Failures from a stale generation or a replaced host are ignored, so they cannot tear
            // down a newer renderer's state.
            if(relay.generation==browserGeneration && ReferenceEquals(host,browser)){
                if(downloadManager!=null){try{downloadManager.Dispose();}catch(COMException){}catch(InvalidOperationException){}downloadManager=null;}
                WriteDataFile(StringTable.GetString540(),ex.Message);
                // A full restart is queued through BeginInvoke unless RecoverRenderer is active,
                // because that loop handles its own retries and timeouts.
                if(!recoveringRenderer && !IsDisposed && !allowClose)BeginInvoke(new Action(InitializeBrowser));
            }
        }
    }

    /// <summary>
    /// Extra calls made during a recovery only raise the request to a full rebuild; they do not
    /// start a second pass.
    /// </summary>
    async void RecoverRenderer(CoreWebView2 core,bool recreate)
    {
        if(allowClose || IsDisposed)return;
        if(recoveringRenderer){
            if(recreate)rebuildRenderer=true;
            return;
        }
        recoveringRenderer=true;
        rebuildRenderer=recreate;
        // A pending deferred view wins; otherwise the target of an unfinished transition;
        // otherwise the current view.
        rendererReturnView=deferredView??(transferring?requestedView:view);
        ready=false;
        lastState=StringTable.GetEntry74();
        stateDirty=true;
        // Advancing the token makes any ReportStateAsync still in flight fail its token check.
        transferToken++;
        pendingArrival=null;
        transferring=false;
        dragging=false;
        edgeDragging=false;
        CancelPendingClick();
        // Viewport frame waiters are completed with false. The loop runs over a copy, because
        // completing them may change the dictionary.
        foreach(var frame in new List<TaskCompletionSource<bool>>(viewportFrames.Values))frame.TrySetResult(false);
        var elapsed=Stopwatch.StartNew();
        bool gateAcquired=false;
        bool rendererRebuilt=false;
        rendererDocumentReady=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try {
            try {
                if(!recreate){
                    // A soft reload is tried first; if it throws, a full rebuild is needed.
                    try{core.Reload();}catch(COMException){rebuildRenderer=true;}catch(InvalidOperationException){rebuildRenderer=true;}
                }
                // If the gate is still held after 1.5 s, the browser is disposed to unblock its
                // holder, and the gate gets one more 1.5 s wait before recovery gives up.
                if(!await viewportGate.WaitAsync(1500)){
                    browser.Dispose();
                    rebuildRenderer=true;
                    if(!await viewportGate.WaitAsync(1500))throw new TimeoutException(StringTable.GetString541());
                }
                gateAcquired=true;
                // This early return still runs the finally block, which releases the gate, but
                // rendererRecoveries is not counted.
                if(IsDisposed || allowClose)return;
                // At most two passes; each failed pass sets rebuildRenderer, so a second pass
                // always builds a new host.
                for(int attempt=0;attempt<2;attempt++){
                    if(rebuildRenderer){
                        rebuildRenderer=false;
                        rendererRebuilt=true;
                        if(downloadManager!=null){try{downloadManager.Dispose();}catch(COMException){}catch(InvalidOperationException){}downloadManager=null;}
                        browser.Dispose();
                        browser=new WebViewHost();
                        memoryLow=false;
                        memoryHintSupported=true;
                        idleCollectionSupported=true;
                        collectedForIdle=false;
                        rendererDocumentReady=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        var host=browser;
                        var readyTask=InitializeAsync();
                        // If InitializeAsync takes longer than 6 s, the generation is advanced so
                        // the late task stops at its own checks, and its host is disposed.
                        if(!ReferenceEquals(await Task.WhenAny(readyTask,Task.Delay(6000)),readyTask)){
                            browserGeneration++;
                            host.Dispose();
                            rebuildRenderer=true;
                            continue;
                        }
                        await readyTask;
                    }
                    var documentReadyTask=rendererDocumentReady.Task;
                    // The document must signal ready within 3.5 s, and no rebuild may have been
                    // requested meanwhile.
                    if(ReferenceEquals(await Task.WhenAny(documentReadyTask,Task.Delay(3500)),documentReadyTask) && !rebuildRenderer){
                        var viewName=deferredView??rendererReturnView??StringTable.GetEntry66();
                        deferredView=null;
                        var navigateTask=ReportStateAsync(transferToken,viewName,StringTable.GetString542(),0);
                        if(ReferenceEquals(await Task.WhenAny(navigateTask,Task.Delay(2000)),navigateTask)){
                            await navigateTask;
                            // Polls every 15 ms, up to 100 times (about 1.5 s), for the page to
                            // settle on viewName with hit testing active and no transition
                            // pending.
                            for(int pollCount=0;pollCount<100 && !IsDisposed && (!(hitActive && !transferring) || view!=viewName);pollCount++)await Task.Delay(15);
                            if(hitActive && !transferring && view==viewName && !rebuildRenderer){
                                ready=true;
                                everReady=true;
                                stateDirty=true;
                                lastState=StringTable.GetEntry74();
                                ticker.Start();
                                PushBoundsToPage();
                                SendVisibilityAsync();
                                break;
                            }
                        }
                    }
                    // A failed pass invalidates its transition and generation before the next pass
                    // rebuilds.
                    transferToken++;
                    browserGeneration++;
                    rebuildRenderer=true;
                }
                rendererRecoveries++;
                WriteDataFile(StringTable.GetString543(),json.Serialize(new RecoveryReport<bool,bool,int,long>(ready,rendererRebuilt,rendererRecoveries,elapsed.ElapsedMilliseconds)));
            }catch(Exception ex){
                WriteDataFile(StringTable.GetString543(),json.Serialize(new RecoveryError<bool,string,int>(false,ex.GetType().Name,ex.HResult)));
            }
        } finally {
            // Only a recovery that reached ready keeps its download manager.
            if(!ready && downloadManager!=null){try{downloadManager.Dispose();}catch(COMException){}catch(InvalidOperationException){}downloadManager=null;}
            if(gateAcquired)viewportGate.Release();
            rendererDocumentReady=null;
            recoveringRenderer=false;
        }
    }

    /// <summary>
    /// Holds a target view and the form, so a navigation can be passed around as a parameterless
    /// Run call.
    /// </summary>
    sealed class DeferredNavigation {
        public string wanted;
        public CompanionForm Owner;

        /// <summary>
        /// The task from NavigateToViewAsync is discarded, not awaited.
        /// </summary>
        public void Run()=>Owner.NavigateToViewAsync(wanted);
    }

    /// <summary>
    /// epoch must equal the current transferToken; a caller holding an older token is ignored.
    /// </summary>
    async Task ReportStateAsync(int epoch,string wanted,string stage,int hresult)
    {
        if(epoch!=transferToken || IsDisposed || browser.CoreWebView2==null)return;
        viewportRecoveries++;
        // Success leaves transferring set; RecoverRenderer's poll waits for something else to
        // clear it.
        int token=transferToken=transferToken+1;
        var host=browser;
        pendingArrival=null;
        deferredView=null;
        transferring=true;
        preparingViewport=false;
        var bounds=ComputeSurfaceBounds(wanted);
        // The compact view is centred in the orb's square at OrbLeft,OrbTop, e.g. width 48 gives
        // OrbLeft+10; other views use a fixed 272,370 and corner radius 32.
        var left=wanted==StringTable.GetEntry66()?OrbLeft+(OrbSize-bounds.Width)/2:272;
        var top=wanted==StringTable.GetEntry66()?OrbTop+(OrbSize-bounds.Height)/2:370;
        // The round radius is half the smaller side; for example, 48 by 40 gives 20.
        var radius=wanted==StringTable.GetEntry66()?Math.Min(bounds.Width,bounds.Height)/2:32;
        var origin=new Point(bounds.X-left,bounds.Y-top);
        // In preview, when the marker file exists, the window moves to -12000,-12000, off any
        // usual screen, while the page layout stays the same.
        if(preview && File.Exists(Path.Combine(data,StringTable.GetEntry9())))origin=new Point(-12000,-12000);
        var layout=new Placement<int,int,int,int,int,int>(left,top,bounds.Width,bounds.Height,radius,0);
        var viewportRect=ComputeDirtyRect(left,top,bounds.Width,bounds.Height,wanted==StringTable.GetEntry66()?64:24);
        screenLeft=left;
        screenTop=top;
        screenWidth=bounds.Width;
        screenHeight=bounds.Height;
        screenRadius=radius;
        screenTilt=0;
        view=wanted;
        hitActive=true;
        try {
            host.SetPaintEnabled(true);
            host.PrepareViewport(viewportRect);
            // Flag 80 adds show-window to no-activate, except while hidden to the tray, where 16
            // leaves visibility unchanged.
            SetWindowPos(Handle,new IntPtr(-1),origin.X+viewportRect.X,origin.Y+viewportRect.Y,viewportRect.Width,viewportRect.Height,(uint)(hiddenToTray?16:80));
            ApplyWindowRegion();
            var message=new TransitionInfo<int,string,string,Placement<int,int,int,int,int,int>,Placement<int,int,int,int,int,int>,string,int>(token,wanted,wanted,layout,layout,StringTable.GetString544(),1);
            ThrowIfFlagged(StringTable.GetString545());
            await host.ExecuteInViewport(viewportRect,StringTable.GetString546()+json.Serialize(message)+StringTable.GetEntry69());
            // The script await can outlive the transition, so no success is recorded for a
            // superseded token or host.
            if(IsDisposed || token!=transferToken || !ReferenceEquals(host,browser))return;
            WriteDataFile(StringTable.GetString547(),json.Serialize(new StageResult<bool,string,int,string>(true,stage,hresult,wanted)));
        }catch(ObjectDisposedException){
        }catch(COMException ex){
            if(IsDisposed || token!=transferToken || !ReferenceEquals(host,browser))return;
            // During recovery a COM failure forces a rebuild, so RecoverRenderer's current pass
            // fails and the next one builds a new host.
            if(recoveringRenderer)rebuildRenderer=true;
            transferring=false;
            hitActive=true;
            ApplyWindowRegion();
            WriteDataFile(StringTable.GetString548(),json.Serialize(new StageError<string,int>(StringTable.GetString545(),ex.HResult)));
        }
    }
}
