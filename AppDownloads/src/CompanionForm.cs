/*
 * Builds a borderless, topmost window with no taskbar button that hosts a WebView2 page around an
 * orb, plus a tray icon that shares the same context menu. The constructor works out the folders
 * from environment variables or the program root, loads settings, restores saved positions and
 * wires up timers and events. The page counts as usable only after HandleReady runs, which starts
 * the state ticker and pushes placement and work-area bounds into the page. Static helpers draw
 * the orb and dot artwork, trim and scale tray art, and build an icon by hand when loading the
 * artwork fails. Geometry helpers clamp rectangles to the work area at a point or to the page's
 * client area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using App.Resources;
using Timer = System.Windows.Forms.Timer;
namespace App.Downloads{internal sealed partial class CompanionForm:Form{
/// <summary>
/// Timestamps start at the current time, except the gaze-hold, automation and double-click
/// deadlines, which start at DateTime.MinValue and so count as already expired. The first automatic
/// update falls due 12 seconds after construction. viewportGate has a single permit, so only one
/// caller holds it at a time. dockPull ticks every 16 ms.
/// </summary>
public CompanionForm(string root,bool diagnostics,bool applicationInstance=false){memoryHintSupported=true;idleCollectionSupported=true;lastContent=DateTime.UtcNow;lastInteraction=DateTime.UtcNow;viewportGate=new SemaphoreSlim(1,1);viewportFrames=new Dictionary<string,TaskCompletionSource<bool>>();stateDirty=true;browser=new WebViewHost();requestedView=StringTable.GetEntry66();ticker=new Timer();single=new Timer();json=new JavaScriptSerializer();showOrb=true;showDock=true;candidateId=StringTable.GetEntry74();candidateTitle=StringTable.GetEntry74();notifiedCandidate=StringTable.GetEntry74();clickEligible=true;lastMouse=DateTime.UtcNow;gazeHoldUntil=DateTime.MinValue;automationUntil=DateTime.MinValue;receiving=true;soundEnabled=true;hitActive=true;saveDirectory=StringTable.GetEntry74();lastState=StringTable.GetEntry74();view=StringTable.GetEntry66();dockPull=new Timer{Interval=16};dockNotifiedCandidate=StringTable.GetEntry74();doubleClickUntil=DateTime.MinValue;screenLeft=OrbLeft;screenTop=OrbTop;screenWidth=OrbSize;screenHeight=OrbSize;screenRadius=34;screenTilt=0;eyeX=482;eyeY=650;automaticUpdateAt=DateTime.UtcNow.AddSeconds(12);updateStatus=StringTable.GetEntry75();
// The handlers object gets its back reference here, and the menu and switch items are attached to
// it further down.
MenuHandlers handlers=new MenuHandlers();handlers.owner=this;
// An environment variable takes priority over the path built from root. The data directory must
// exist before settings are loaded and before the FileSystemWatcher below is created on it.
// MaxJsonLength is raised to 2,000,000 characters so that large page messages can be serialized.
program=root;preview=diagnostics;home=Environment.GetEnvironmentVariable(StringTable.GetEntry0())??Path.GetFullPath(Path.Combine(root,StringTable.GetEntry1()));data=Environment.GetEnvironmentVariable(StringTable.GetEntry2())??Path.Combine(root,StringTable.GetEntry3());Directory.CreateDirectory(data);LoadSettings();Directory.CreateDirectory(Path.Combine(data,StringTable.GetEntry76()));json.MaxJsonLength=2000000;
// Only preview builds hook the static Application.ThreadException event, and the delegate is kept
// in a field.
if(preview){diagnosticException=OnThreadException;Application.ThreadException+=diagnosticException;}
// A saved orb position is used only if it parses and the whole orb-sized square lies inside a work
// area, otherwise the orb stays centred on the primary screen. In preview, with the marker file
// present, the window starts at -12000,-12000 so it is off every screen.
stateWatcher=new FileSystemWatcher(data,StringTable.GetEntry77());stateWatcher.NotifyFilter=NotifyFilters.FileName|NotifyFilters.Size|NotifyFilters.LastWrite;stateWatcher.Changed+=OnWatchedFileChanged;stateWatcher.Created+=OnWatchedFileCreated;stateWatcher.Renamed+=OnWatchedFileRenamed;stateWatcher.Error+=OnWatchedFileError;stateWatcher.EnableRaisingEvents=true;Text=preview&&!applicationInstance?StringTable.GetEntry78():StringTable.GetEntry61();FormBorderStyle=FormBorderStyle.None;AutoScaleMode=AutoScaleMode.None;ShowInTaskbar=false;TopMost=true;StartPosition=FormStartPosition.Manual;ClientSize=new Size(196,196);BackColor=Color.Black;Rectangle work=Screen.PrimaryScreen.WorkingArea;anchor=new Point(work.Left+(work.Width-OrbSize)/2,work.Top+(work.Height-OrbSize)/2);try{string[]xy=File.ReadAllText(Path.Combine(data,StringTable.GetEntry79())).Split(',');Point m=new Point(int.Parse(xy[0]),int.Parse(xy[1]));if(GetWorkAreaAt(m).Contains(new Rectangle(m,new Size(OrbSize,OrbSize))))anchor=m;}catch{}cardAnchor=LoadSavedPoint(StringTable.GetEntry80(),340,310);Location=preview&&File.Exists(Path.Combine(data,StringTable.GetEntry9()))?new Point(-12000,-12000):new Point(anchor.X-OrbLeft,anchor.Y-OrbTop);ApplyWindowRegion();WireMouseEvents();
// Items are added as clipboard switch, sound switch, separator, first item, separator, second
// item. Inserting at index 4 then puts the refresh item between the first item and the second
// separator. Padding is applied after that insert so the refresh item gets it too. Check marks are
// resynced on every Opening.
handlers.menu=new OrbMenu();menuFont=new Font(SystemFonts.MenuFont.FontFamily,10);handlers.menu.Font=menuFont;handlers.menu.ShowImageMargin=false;handlers.menu.Padding=new Padding(6);handlers.menu.Renderer=new OrbMenuRenderer();handlers.menu.Opened+=handlers.OnMenuOpened;handlers.menu.ShowCheckMargin=true;handlers.clipboardSwitch=new ToolStripMenuItem(StringTable.GetEntry81()){Checked=receiving};handlers.clipboardSwitch.Click+=OnClipboardSwitchClicked;handlers.menu.Items.Add(handlers.clipboardSwitch);handlers.soundSwitch=new ToolStripMenuItem(StringTable.GetEntry82()){Checked=soundEnabled};handlers.soundSwitch.Click+=OnSoundSettingRequested;handlers.menu.Items.Add(handlers.soundSwitch);handlers.menu.Items.Add(new ToolStripSeparator());handlers.menu.Items.Add(StringTable.GetEntry83(),null,OnFirstMenuItemClicked);handlers.menu.Items.Add(new ToolStripSeparator());handlers.menu.Items.Add(StringTable.GetEntry84(),null,OnSecondMenuItemClicked);handlers.menu.Items.Insert(4,new ToolStripMenuItem(StringTable.GetEntry85(),null,OnRefreshRequested));handlers.menu.Opening+=handlers.OnMenuOpeningSyncChecks;foreach(ToolStripItem i in handlers.menu.Items)if(!(i is ToolStripSeparator)){i.Padding=new Padding(12,7,16,7);i.AutoSize=true;}popup=handlers.menu;
// The tray icon is hidden in preview. The single-click timer waits the system double-click time,
// so it only fires once a double click can no longer follow. The 50 ms state ticker is created
// here but is only started in HandleReady.
trayArtwork=LoadTrayIcon(Path.Combine(program,StringTable.GetEntry58()),SystemInformation.SmallIconSize);tray=new NotifyIcon{Text=StringTable.GetEntry54(),Icon=trayArtwork,ContextMenuStrip=handlers.menu,Visible=!preview};tray.MouseClick+=OnTrayClick;tray.MouseDoubleClick+=OnTrayDoubleClick;dockPull.Tick+=OnDockPullTick;single.Interval=SystemInformation.DoubleClickTime;single.Tick+=OnSingleClickTimeout;Load+=OnLoadAsync;ticker.Interval=50;ticker.Tick+=OnStateTimerTick;Shown+=OnFormShown;FormClosing+=OnFormClosing;FormClosed+=OnFormClosedDispose;}
/// <summary>
/// The outline is four Bézier curves given as fractions of the size, so the shape scales to any
/// bitmap. The bars are drawn after moving the origin to 56%,49% and rotating by 18 degrees, and
/// they sit ±12% of the width from that point. The pen is 13.5% of the width with a 2 px minimum,
/// so a 64 px orb gets 8.64 px bars.
/// </summary>
internal static Bitmap DrawOrbBitmap(Size size){Bitmap bitmap=new Bitmap(size.Width,size.Height,PixelFormat.Format32bppArgb);using(Graphics g=Graphics.FromImage(bitmap))using(GraphicsPath path=new GraphicsPath()){g.Clear(Color.Transparent);g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;float w=size.Width,h=size.Height;path.StartFigure();path.AddBezier(w*.04f,h*.72f,w*.04f,h*.39f,w*.25f,h*.09f,w*.49f,h*.09f);path.AddBezier(w*.49f,h*.09f,w*.79f,h*.08f,w*.97f,h*.42f,w*.97f,h*.73f);path.AddBezier(w*.97f,h*.73f,w*.97f,h*.91f,w*.73f,h*.93f,w*.5f,h*.93f);path.AddBezier(w*.5f,h*.93f,w*.2f,h*.93f,w*.04f,h*.88f,w*.04f,h*.72f);path.CloseFigure();using(LinearGradientBrush b=new LinearGradientBrush(new RectangleF(0,0,w,h),Color.FromArgb(177,121,244),Color.FromArgb(104,52,191),70)){g.FillPath(b,path);}g.TranslateTransform(w*.56f,h*.49f);g.RotateTransform(18);using(Pen p=new Pen(Color.White,Math.Max(2,w*.135f))){p.StartCap=LineCap.Round;p.EndCap=LineCap.Round;g.DrawLine(p,-w*.12f,-h*.11f,-w*.12f,h*.12f);g.DrawLine(p,w*.12f,-h*.11f,w*.12f,h*.12f);}}return bitmap;}
/// <summary>
/// Targets 24 px wide or less skip the source and are drawn directly. For larger targets, every
/// pixel is scanned to find the box of pixels with alpha 24 or more. If no pixel qualifies, right
/// stays below left and InvalidDataException is thrown.
/// </summary>
internal static Bitmap FitBitmapToContent(Bitmap source,Size target){if(target.Width<=24)return DrawOrbBitmap(target);int left=source.Width,top=source.Height,right=-1,bottom=-1;for(int y=0;y<source.Height;y++)for(int x=0;x<source.Width;x++)if(source.GetPixel(x,y).A>=24){left=Math.Min(left,x);top=Math.Min(top,y);right=Math.Max(right,x);bottom=Math.Max(bottom,y);}if(right<left)throw new InvalidDataException(StringTable.GetEntry86());Rectangle bounds=new Rectangle(left,top,right-left+1,bottom-top+1);Bitmap result=new Bitmap(target.Width,target.Height,PixelFormat.Format32bppArgb);
// Subtracting half a pixel keeps the scaled art off the target's edges while preserving its aspect
// ratio. Example: 200x100 content into 32x32 gives scale 0.1575, a 31.5x15.75 image placed at
// 0.25,8.125. SourceCopy writes the alpha values as they are instead of blending them.
float scale=Math.Min((target.Width-.5f)/bounds.Width,(target.Height-.5f)/bounds.Height);float width=bounds.Width*scale,height=bounds.Height*scale;using(Graphics g=Graphics.FromImage(result)){g.Clear(Color.Transparent);g.CompositingMode=CompositingMode.SourceCopy;g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.PixelOffsetMode=PixelOffsetMode.HighQuality;g.DrawImage(source,new RectangleF((target.Width-width)/2,(target.Height-height)/2,width,height),bounds,GraphicsUnit.Pixel);}return result;}
/// <summary>
/// GetHicon creates an unmanaged handle, so the icon is cloned before DestroyIcon releases that
/// handle. Any failure, including artwork with no opaque pixels, falls back to the generated
/// multi-size icon.
/// </summary>
internal static Icon LoadTrayIcon(string pngPath,Size size){try{using(Icon artwork=new Icon(pngPath,256,256))using(Bitmap artworkBitmap=artwork.ToBitmap())using(Bitmap bitmap=FitBitmapToContent(artworkBitmap,size)){IntPtr hicon=bitmap.GetHicon();try{using(Icon icon=Icon.FromHandle(hicon))return(Icon)icon.Clone();}finally{DestroyIcon(hicon);}}}catch{return BuildMultiSizeIcon(size);}}
/// <summary>
/// The ellipse is inset 3.5% on each side. The two white eye ellipses start at 32% and 57% across
/// and 37% down, are 25% of the size high, and are 13% wide with a 2.4 px minimum.
/// </summary>
internal static Bitmap DrawDotBitmap(int size){Bitmap bitmap=new Bitmap(size,size,PixelFormat.Format32bppArgb);using(Graphics g=Graphics.FromImage(bitmap)){g.Clear(Color.Transparent);g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;RectangleF rect=new RectangleF(size*.035f,size*.035f,size*.93f,size*.93f);using(LinearGradientBrush b=new LinearGradientBrush(rect,Color.FromArgb(179,126,249),Color.FromArgb(67,150,224),65))g.FillEllipse(b,rect);float w=Math.Max(2.4f,size*.13f),h=size*.25f,y=size*.37f;using(SolidBrush p=new SolidBrush(Color.FromArgb(255,255,255)))foreach(float x in new[]{size*.32f,size*.57f})g.FillEllipse(p,x,y,w,h);}return bitmap;}
/// <summary>
/// Writes an ICO file in memory. Each image has a 40-byte header whose height is doubled to cover
/// the AND mask, then bottom-up BGRA rows, then a 1-bit mask padded to 4-byte rows where a set bit
/// marks a fully transparent pixel. For 20 px the mask row is ((20+31)/32)*4 = 4 bytes, and for 40
/// px it is 8 bytes. With seven sizes, the first image starts at 6+16*7 = 118. Every size is 64 or
/// less, so it fits the one-byte directory fields. The loaded icon is cloned so it does not depend
/// on the stream.
/// </summary>
internal static Icon BuildMultiSizeIcon(Size size){int[]sizes={16,20,24,32,40,48,64};List<byte[]>images=new List<byte[]>();foreach(int arg in sizes){using(Bitmap bitmap=DrawDotBitmap(arg))using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms,Encoding.UTF8,true)){int rowSize=((arg+31)/32)*4;w.Write(40);w.Write(arg);w.Write(arg*2);w.Write((ushort)1);w.Write((ushort)32);w.Write(0);w.Write(arg*arg*4);w.Write(0);w.Write(0);w.Write(0);w.Write(0);for(int y=arg-1;y>=0;y--)for(int x=0;x<arg;x++){Color c=bitmap.GetPixel(x,y);w.Write(c.B);w.Write(c.G);w.Write(c.R);w.Write(c.A);}for(int y=arg-1;y>=0;y--){byte[]mask=new byte[rowSize];for(int x=0;x<arg;x++)if(bitmap.GetPixel(x,y).A==0)mask[x/8]|=(byte)(128>>x%8);w.Write(mask);}}images.Add(ms.ToArray());}}using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write((ushort)0);w.Write((ushort)1);w.Write((ushort)sizes.Length);int offset=6+16*sizes.Length;for(int i=0;i<sizes.Length;i++){w.Write((byte)sizes[i]);w.Write((byte)sizes[i]);w.Write((byte)0);w.Write((byte)0);w.Write((ushort)1);w.Write((ushort)32);w.Write(images[i].Length);w.Write(offset);offset+=images[i].Length;}foreach(byte[]image in images)w.Write(image);}ms.Position=0;using(Icon icon=new Icon(ms,size))return(Icon)icon.Clone();}}
/// <summary>
/// The requested point is first clamped so that the menu's preferred size fits the work area at
/// that point. For example, with the right edge at 1920, a 200 px menu and x=1850, the menu is
/// shown at x=1720. After showing, it is clamped again using its actual bounds.
/// </summary>
internal static void ShowMenuAt(ContextMenuStrip menu,Point point){Rectangle work=GetWorkAreaAt(point);Size preferred=menu.GetPreferredSize(Size.Empty);Point raw=new Point(Math.Max(work.Left,Math.Min(work.Right-preferred.Width,point.X)),Math.Max(work.Top,Math.Min(work.Bottom-preferred.Height,point.Y)));menu.Show(raw);KeepMenuOnScreen(menu,point);}
/// <summary>
/// When the menu is larger than the work area, the Math.Max clamp wins and the menu's left and top
/// edges are aligned to the work area.
/// </summary>
internal static void KeepMenuOnScreen(ContextMenuStrip menu,Point point){Rectangle work=GetWorkAreaAt(point);Rectangle b=menu.Bounds;menu.Location=new Point(Math.Max(work.Left,Math.Min(work.Right-b.Width,b.Left)),Math.Max(work.Top,Math.Min(work.Bottom-b.Height,b.Top)));}
/// <summary>
/// While the renderer is recovering, the only effect is to complete the pending document-ready
/// task. Otherwise the ready flag makes the rest run at most once. The window is moved before the
/// ticker starts and before placement and bounds are pushed to the page. The deferred view is
/// cleared before BeginInvoke, so the navigation runs after this handler returns and a repeat call
/// cannot queue it again.
/// </summary>
void HandleReady(){if(recoveringRenderer){if(rendererDocumentReady!=null)rendererDocumentReady.TrySetResult(true);}else{if(ready)return;ready=true;everReady=true;if(preview&&File.Exists(Path.Combine(data,StringTable.GetEntry9())))MoveSurface(-12000,-12000,false);else MoveSurface(anchor.X-OrbLeft,anchor.Y-OrbTop,false);ticker.Start();PlaceCard();PushBoundsToPage();SendVisibilityAsync();WriteDataFile(StringTable.GetEntry87(),StringTable.GetEntry88());if(deferredView!=null){DeferredNavigation pending=new DeferredNavigation();pending.Owner=this;pending.wanted=deferredView;deferredView=null;BeginInvoke(new Action(pending.Run));}}}
/// <summary>
/// Expands a fractional rectangle outward by margin and clamps it to the PageWidth by PageHeight client area. It
/// is always at least 1x1, even when it falls fully outside. For example, x=10.4, w=5, margin 2
/// gives left 8 and right 18.
/// </summary>
Rectangle ComputeDirtyRect(double x,double y,double w,double h,int margin){int left=Math.Max(0,(int)Math.Floor(x)-margin),top=Math.Max(0,(int)Math.Floor(y)-margin),right=Math.Min(PageWidth,(int)Math.Ceiling(x+w)+margin),bottom=Math.Min(PageHeight,(int)Math.Ceiling(y+h)+margin);return Rectangle.FromLTRB(left,top,Math.Max(left+1,right),Math.Max(top+1,bottom));}
/// <summary>
/// Outside preview this always returns false. A flag file is consumed by deleting it, so each file
/// triggers at most once.
/// </summary>
bool ConsumeFlag(string name){if(!preview)return false;string path=Path.Combine(data,StringTable.GetEntry89()+name+StringTable.GetEntry90());if(!File.Exists(path))return false;File.Delete(path);return true;}
/// <summary>
/// Raises a COMException once for each flag file present, so callers can exercise their COM failure
/// handling.
/// </summary>
void ThrowIfFlagged(string name){if(ConsumeFlag(name))throw new COMException(StringTable.GetEntry91(),-2147467259);}
/// <summary>
/// Turns a client-relative point into page coordinates by adding the viewport offset.
/// </summary>
Point ToViewportPoint(Point point){return new Point(point.X+browser.Viewport.X,point.Y+browser.Viewport.Y);}
/// <summary>
/// Does nothing when the hint has been found unsupported, when the requested level is already set,
/// or when CoreWebView2 does not exist yet.
/// </summary>
void SetMemoryLevel(bool low){if(!memoryHintSupported||memoryLow==low||browser.CoreWebView2==null)return;
// memoryLow changes only after the property set succeeds. Any of these four exceptions turns the
// hint off for the rest of this instance's life, and any other exception propagates.
try{browser.CoreWebView2.MemoryUsageTargetLevel=low?CoreWebView2MemoryUsageTargetLevel.Low:CoreWebView2MemoryUsageTargetLevel.Normal;memoryLow=low;}catch(NotImplementedException) {memoryHintSupported=false;}catch(NotSupportedException) {memoryHintSupported=false;}catch(ArgumentException) {memoryHintSupported=false;}catch(COMException) {memoryHintSupported=false;}}
/// <summary>
/// Only runs once the page is ready. The card is positioned around the current screen rectangle
/// with a 64 px margin in the orb view and 24 px in other views.
/// </summary>
void PlaceCard(){if(ready)PositionOverlayAsync(ComputeDirtyRect(screenLeft,screenTop,screenWidth,screenHeight,view==StringTable.GetEntry66()?64:24),StringTable.GetEntry74(),null);}
/// <summary>
/// The work area is measured at the orb's centre, which is OrbLeft/OrbTop plus half of OrbSize. Its edges are sent
/// relative to the client origin.
/// </summary>
void PushBoundsToPage(){if(!ready)return;Point origin=GetClientOrigin();Rectangle work=GetWorkAreaAt(new Point(origin.X+OrbLeft+OrbSize/2,origin.Y+OrbTop+OrbSize/2));browser.CoreWebView2.ExecuteScriptAsync(StringTable.GetEntry92()+json.Serialize(new BoxEdges<int,int,int,int>(work.Left-origin.X,work.Top-origin.Y,work.Right-origin.X,work.Bottom-origin.Y))+StringTable.GetEntry69());}
/// <summary>
/// The file holds "x,y". The result is null when the file is missing or unparsable, or when a
/// width-by-height rectangle at that point is not fully inside the work area there. The constructor
/// loads the card position with 340x310.
/// </summary>
Point? LoadSavedPoint(string file,int width,int height){try{string[]xy=File.ReadAllText(Path.Combine(data,file)).Split(',');Point m=new Point(int.Parse(xy[0]),int.Parse(xy[1]));if(GetWorkAreaAt(m).Contains(new Rectangle(m,new Size(width,height))))return m;}catch{}return null;}
/// <summary>
/// The orb surface takes the dock bounds or the orb-sized square at anchor. Other surfaces are
/// 520x590, 300x88 or 300x108. When docked, the surface sits 10px beyond the dock edge: 1 right, 2
/// left, 3 below, 4 above. The size is limited to the work area minus 16, and the position is then
/// clamped inside an 8px inset.
/// </summary>
Rectangle ComputeSurfaceBounds(string surface){if(surface==StringTable.GetEntry66())return dockEdge!=0?GetDockBounds():new Rectangle(anchor,new Size(OrbSize,OrbSize));int width=surface==StringTable.GetEntry93()?520:300;int height=surface==StringTable.GetEntry93()?590:surface==StringTable.GetEntry94()?88:108;Rectangle work=GetWorkAreaAt(anchor);Point origin=surface==StringTable.GetEntry94()?new Point(anchor.X,anchor.Y-10):new Point(anchor.X-PanelBallOffset,anchor.Y-PanelBallOffset);if(dockEdge!=0){Rectangle dock=GetDockBounds();work=GetWorkAreaAt(dockPoint);int left=dock.Left+(dock.Width-width)/2;int top=dock.Top+(dock.Height-height)/2;if(dockEdge==1)left=dock.Right+10;if(dockEdge==2)left=dock.Left-width-10;if(dockEdge==3)top=dock.Bottom+10;if(dockEdge==4)top=dock.Top-height-10;origin=new Point(left,top);}width=Math.Min(width,work.Width-16);height=Math.Min(height,work.Height-16);return new Rectangle(Math.Max(work.Left+8,Math.Min(work.Right-width-8,origin.X)),Math.Max(work.Top+8,Math.Min(work.Bottom-height-8,origin.Y)),width,height);}
/// <summary>
/// Position is made relative to origin while size and radius are passed through unchanged. The
/// sixth entry is always 0.
/// </summary>
Dictionary<string,object> BuildBoundsMessage(Rectangle r,Point origin,int radius){return new Dictionary<string,object>{{StringTable.GetEntry95(),r.X-origin.X},{StringTable.GetEntry96(),r.Y-origin.Y},{StringTable.GetEntry97(),r.Width},{StringTable.GetEntry98(),r.Height},{StringTable.GetEntry99(),radius},{StringTable.GetEntry100(),0}};}}}
