/*
 * Hosts a WebView2 composition controller whose output is drawn into a DirectComposition visual
 * attached to an owner window handle. EnsureAsync must run first; until the controller exists, the
 * other members return early or report defaults. The closing flag is shared by every member: once
 * Dispose sets it, later calls do nothing. Mouse input is shifted into controller coordinates
 * using the stored viewport origin.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using App.Resources;
namespace App.Downloads{
sealed class WebViewHost : IDisposable{
 /// <summary>
 /// PreserveSig=false turns a failing HRESULT into an exception. The device is created with a zero
 /// DXGI device pointer.
 /// </summary>
 [DllImport("dcomp.dll", EntryPoint="DCompositionCreateDevice", PreserveSig=false)] private static extern void DCompositionCreateDevice(nint dxgiDevice,ref Guid iid,out ICompositionDevice compositionDevice);
 [DllImport("dwmapi.dll", EntryPoint="DwmFlush")] private static extern int DwmFlush();
 /// <summary>
 /// The origin is subtracted from mouse points, and the size becomes the controller bounds.
 /// </summary>
 private Rectangle viewport=new Rectangle(0,0,1024,1360);
 public Rectangle Viewport=>viewport;
 private ICompositionDevice device;
 private ICompositionTarget target;
 private ICompositionVisual visual;
 private CoreWebView2CompositionController controller;
 /// <summary>
 /// Set only by Dispose and never cleared.
 /// </summary>
 private bool closing;
 public double RasterizationScale=>controller==null?1d:controller.RasterizationScale;
 public CoreWebView2 CoreWebView2{get{
  if(controller==null||closing)return null;
  try{return controller.CoreWebView2;}catch(System.Runtime.InteropServices.COMException){return null;}catch(System.InvalidOperationException){return null;}
 }}
 public async Task EnsureAsync(CoreWebView2Environment env,nint owner,Size size){
  Guid guid=typeof(ICompositionDevice).GUID;
  DCompositionCreateDevice(IntPtr.Zero,ref guid,out device);
  device.CreateTargetForHwnd(owner,true,out target);
  device.CreateVisual(out visual);
  target.SetRoot(visual);
  // If Dispose ran during this await, the new controller is closed and dropped so it cannot
  // outlive the host. The composition objects created above are still released by Dispose.
  CoreWebView2CompositionController owned=await env.CreateCoreWebView2CompositionControllerAsync(owner);
  if(closing){
   try{owned.Close();}catch(System.Runtime.InteropServices.COMException){}catch(System.InvalidOperationException){}
   return;
  }
  controller=owned;
  // Fixing the scale at 1 keeps the bounds equal to the viewport pixel size.
  controller.ShouldDetectMonitorScaleChanges=false;
  controller.RasterizationScale=1d;
  controller.RootVisualTarget=visual;
  controller.Bounds=new Rectangle(Point.Empty,size);
  controller.DefaultBackgroundColor=Color.Transparent;
  controller.IsVisible=true;
  controller.CursorChanged+=delegate{
   // Comparing against owned makes a handler from a replaced controller ignore its events.
   if(closing||controller!=owned)return;
   Control control=Control.FromHandle(owner);
   if(control!=null){
    try{
     // System cursor ids map to IBeam or Hand; any other id gives the default cursor.
     control.Cursor=owned.SystemCursorId==32513U?Cursors.IBeam:owned.SystemCursorId==32649U?Cursors.Hand:Cursors.Default;
    }catch(System.Runtime.InteropServices.COMException){}catch(System.InvalidOperationException){}
   }
  };
  // Nothing created above becomes visible until the device commits.
  device.Commit();
 }
 public void SetPaintEnabled(bool enabled){
  if(closing||target==null)return;
  // Detaching the root hides the content without closing the controller.
  target.SetRoot(enabled?visual:null);
  device.Commit();
 }
 public void WaitForPresent(){
  if(closing||device==null)return;
  // Waits for the last commit, then for the DWM flush, so the frame is on screen. A negative
  // HRESULT is thrown.
  device.WaitForCommitCompletion();
  int hr=DwmFlush();
  if(hr<0)Marshal.ThrowExceptionForHR(hr);
 }
 public void PrepareViewport(Rectangle rect){
  viewport=rect;
  if(controller!=null&&!closing)controller.Bounds=new Rectangle(Point.Empty,rect.Size);
 }
 public Task ExecuteInViewport(Rectangle rect,string script){
  if(controller==null||closing)return Task.FromResult(0);
  viewport=rect;
  controller.Bounds=new Rectangle(Point.Empty,rect.Size);
  // The script is prefixed with the rectangle values, interleaved with string table entries.
  return controller.CoreWebView2.ExecuteScriptAsync(string.Concat(new object[]{StringTable.GetEntry223(),rect.X,StringTable.GetEntry224(),rect.Y,StringTable.GetEntry225(),rect.Width,StringTable.GetEntry226(),rect.Height,StringTable.GetEntry227(),script}));
 }
 public void Focus(){
  if(controller==null||closing)return;
  try{
   controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
  }catch(System.Runtime.InteropServices.COMException){}
  catch(System.InvalidOperationException){}
 }
 public void Mouse(CoreWebView2MouseEventKind kind,CoreWebView2MouseEventVirtualKeys keys,uint value,Point point){
  if(controller==null||closing)return;
  try{
   // For example, with a viewport at (100,200), a point at (150,260) is sent as (50,60). Leave
   // sends no coordinates.
   if(kind==CoreWebView2MouseEventKind.Leave)controller.SendMouseInput(kind,CoreWebView2MouseEventVirtualKeys.None,0,Point.Empty);
   else controller.SendMouseInput(kind,keys,value,new Point(point.X-viewport.X,point.Y-viewport.Y));
  }catch(System.Runtime.InteropServices.COMException){}
  catch(System.InvalidOperationException){}
 }
 public void PositionChanged(){
  if(controller==null||closing)return;
  try{
   controller.NotifyParentWindowPositionChanged();
  }catch(System.Runtime.InteropServices.COMException){}
  catch(System.InvalidOperationException){}
 }
 public void Dispose(){
  if(closing)return;
  closing=true;
  CoreWebView2CompositionController owned=controller;
  // The field is cleared before Close so that concurrent calls see no controller.
  controller=null;
  if(owned!=null){
   try{owned.RootVisualTarget=null;}catch(System.Runtime.InteropServices.COMException){}catch(System.InvalidOperationException){}
   try{owned.Close();}catch(System.Runtime.InteropServices.COMException){}catch(System.InvalidOperationException){}
  }
  // Objects are released in reverse order of creation.
  foreach(object m in new object[]{visual,target,device})if(m!=null){
   try{Marshal.ReleaseComObject(m);}catch(System.Runtime.InteropServices.InvalidComObjectException){}
  }
  visual=null;
  target=null;
  device=null;
 }
}
}
