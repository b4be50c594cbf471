using System.Collections.Generic;
using System.Web.Script.Serialization;
using App.Resources;

namespace App.Downloads {
    /// <summary>
    /// JSON in and out for the companion's files and messages; lengths up to 2000000 characters.
    /// </summary>
    internal static class JsonCodec {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 2000000 };
        internal static string Serialize(object value) { return Json.Serialize(value); }
        internal static T Deserialize<T>(string text) { return Json.Deserialize<T>(text); }
    }
    /// <summary>Serialized as the type name and HRESULT of a failure, named as the tick's failure record names them.</summary>
    internal sealed class HResultPair<T1,T2>{public T1 name{get;}public T2 code{get;}
        public HResultPair(T1 name,T2 code){this.name=name;this.code=code;}}
    /// <summary>Serialized as the time from a click to the view change.</summary>
    internal sealed class InteractionTiming<T1,T2,T3>{public T1 milliseconds{get;}public T2 view{get;}public T3 doubleClickTime{get;}
        public InteractionTiming(T1 milliseconds,T2 view,T3 doubleClickTime){this.milliseconds=milliseconds;this.view=view;this.doubleClickTime=doubleClickTime;}}
    /// <summary>Serialized as a work area's edges relative to the client origin.</summary>
    internal sealed class BoxEdges<T1,T2,T3,T4>{public T1 left{get;}public T2 top{get;}public T3 right{get;}public T4 bottom{get;}
        public BoxEdges(T1 left,T2 top,T3 right,T4 bottom){this.left=left;this.top=top;this.right=right;this.bottom=bottom;}}
    /// <summary>Serialized as the first viewport.</summary>
    internal sealed class ViewportRect<T1,T2,T3,T4>{public T1 x{get;}public T2 y{get;}public T3 width{get;}public T4 height{get;}
        public ViewportRect(T1 x,T2 y,T3 width,T4 height){this.x=x;this.y=y;this.width=width;this.height=height;}}
    /// <summary>Serialized as the dock's look.</summary>
    internal sealed class DockLook<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10>{public T1 edge{get;}public T2 width{get;}public T3 height{get;}public T4 centerX{get;}public T5 centerY{get;}public T6 preview{get;}public T7 expanded{get;}public T8 showProgress{get;}public T9 meter{get;}public T10 notice{get;}
        public DockLook(T1 edge,T2 width,T3 height,T4 centerX,T5 centerY,T6 preview,T7 expanded,T8 showProgress,T9 meter,T10 notice){this.edge=edge;this.width=width;this.height=height;this.centerX=centerX;this.centerY=centerY;this.preview=preview;this.expanded=expanded;this.showProgress=showProgress;this.meter=meter;this.notice=notice;}}
    /// <summary>Serialized as a transfer between two views.</summary>
    internal sealed class BlitTransition<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10,T11,T12>{public T1 from{get;}public T2 to{get;}public T3 geometric{get;}public T4 sourceX{get;}public T5 sourceY{get;}public T6 sourceWidth{get;}public T7 sourceHeight{get;}public T8 targetX{get;}public T9 targetY{get;}public T10 targetWidth{get;}public T11 targetHeight{get;}public T12 duration{get;}
        public BlitTransition(T1 from,T2 to,T3 geometric,T4 sourceX,T5 sourceY,T6 sourceWidth,T7 sourceHeight,T8 targetX,T9 targetY,T10 targetWidth,T11 targetHeight,T12 duration){this.from=from;this.to=to;this.geometric=geometric;this.sourceX=sourceX;this.sourceY=sourceY;this.sourceWidth=sourceWidth;this.sourceHeight=sourceHeight;this.targetX=targetX;this.targetY=targetY;this.targetWidth=targetWidth;this.targetHeight=targetHeight;this.duration=duration;}}
    /// <summary>
    /// One transition sent to the page, under the keys of the arrival it pairs with: the view
    /// (read back when the script is run), its token, the view it leaves, the target frame, the
    /// phase and the duration; the source frame has no such key.
    /// </summary>
    internal sealed class TransitionInfo<T1,T2,T3,T4,T5,T6,T7> : Dictionary<string,object>{
        public TransitionInfo(T1 token,T2 view,T3 from,T4 source,T5 target,T6 phase,T7 duration){Add(StringTable.GetEntry124(),token);Add(StringTable.GetString550(),view);Add(StringTable.GetString566(),from);Add("source",source);Add(StringTable.GetString567(),target);Add(StringTable.GetString568(),phase);Add(StringTable.GetString570(),duration);}}
    /// <summary>
    /// A transition with its arrival, keyed as TransitionInfo.
    /// </summary>
    internal sealed class TransitionStep<T1,T2,T3,T4,T5,T6,T7,T8> : Dictionary<string,object>{
        public TransitionStep(T1 token,T2 view,T3 from,T4 arrival,T5 source,T6 target,T7 phase,T8 duration){Add(StringTable.GetEntry124(),token);Add(StringTable.GetString550(),view);Add(StringTable.GetString566(),from);Add("arrival",arrival);Add("source",source);Add(StringTable.GetString567(),target);Add(StringTable.GetString568(),phase);Add(StringTable.GetString570(),duration);}}
    /// <summary>
    /// A view's frame in the page, under the keys BuildBoundsMessage gives a frame.
    /// </summary>
    internal sealed class Placement<T1,T2,T3,T4,T5,T6> : Dictionary<string,object>{
        public Placement(T1 left,T2 top,T3 width,T4 height,T5 radius,T6 tilt){Add(StringTable.GetEntry95(),left);Add(StringTable.GetEntry96(),top);Add(StringTable.GetEntry97(),width);Add(StringTable.GetEntry98(),height);Add(StringTable.GetEntry99(),radius);Add(StringTable.GetEntry100(),tilt);}}
    /// <summary>Serialized as a finished renderer recovery.</summary>
    internal sealed class RecoveryReport<T1,T2,T3,T4>{public T1 ready{get;}public T2 rebuilt{get;}public T3 recoveries{get;}public T4 elapsed{get;}
        public RecoveryReport(T1 ready,T2 rebuilt,T3 recoveries,T4 elapsed){this.ready=ready;this.rebuilt=rebuilt;this.recoveries=recoveries;this.elapsed=elapsed;}}
    /// <summary>Serialized as a failed renderer recovery.</summary>
    internal sealed class RecoveryError<T1,T2,T3>{public T1 ready{get;}public T2 name{get;}public T3 code{get;}
        public RecoveryError(T1 ready,T2 name,T3 code){this.ready=ready;this.name=name;this.code=code;}}
    /// <summary>Serialized as a view restored after recovery.</summary>
    internal sealed class StageResult<T1,T2,T3,T4>{public T1 ok{get;}public T2 stage{get;}public T3 code{get;}public T4 view{get;}
        public StageResult(T1 ok,T2 stage,T3 code,T4 view){this.ok=ok;this.stage=stage;this.code=code;this.view=view;}}
    /// <summary>Serialized as a view that could not be restored.</summary>
    internal sealed class StageError<T1,T2>{public T1 stage{get;}public T2 code{get;}
        public StageError(T1 stage,T2 code){this.stage=stage;this.code=code;}}
    /// <summary>Serialized as a reply to a control request.</summary>
    internal sealed class StatusValue<T1,T2>{public T1 status{get;}public T2 ok{get;}
        public StatusValue(T1 status,T2 ok){this.status=status;this.ok=ok;}}
    /// <summary>Serialized as the file a row action starts.</summary>
    internal sealed class RowActionStart<T1,T2,T3>{public T1 file{get;}public T2 listing{get;}public T3 start{get;}
        public RowActionStart(T1 file,T2 listing,T3 start){this.file=file;this.listing=listing;this.start=start;}}
    /// <summary>Serialized as a choice sent to the share page.</summary>
    internal sealed class ListingChoice<T1,T2,T3>{public T1 file{get;}public T2 listing{get;}public T3 resend{get;}
        public ListingChoice(T1 file,T2 listing,T3 resend){this.file=file;this.listing=listing;this.resend=resend;}}
    /// <summary>Serialized as a download session's snapshot, named as its diagnostics report names the same values.</summary>
    internal sealed class DownloadSummary<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10,T11,T12,T13,T14,T15>{public T1 status{get;}public T2 message{get;}public T3 bytes{get;}public T4 totalBytes{get;}public T5 speed{get;}public T6 name{get;}public T7 path{get;}public T8 resumable{get;}public T9 cleanupPending{get;}public T10 retrySeconds{get;}public T11 transferHost{get;}public T12 directRequests{get;}public T13 accountReadable{get;}public T14 fixtureTicket{get;}public T15 downloadHost{get;}
        public DownloadSummary(T1 status,T2 message,T3 bytes,T4 totalBytes,T5 speed,T6 name,T7 path,T8 resumable,T9 cleanupPending,T10 retrySeconds,T11 transferHost,T12 directRequests,T13 accountReadable,T14 fixtureTicket,T15 downloadHost){this.status=status;this.message=message;this.bytes=bytes;this.totalBytes=totalBytes;this.speed=speed;this.name=name;this.path=path;this.resumable=resumable;this.cleanupPending=cleanupPending;this.retrySeconds=retrySeconds;this.transferHost=transferHost;this.directRequests=directRequests;this.accountReadable=accountReadable;this.fixtureTicket=fixtureTicket;this.downloadHost=downloadHost;}}
}
