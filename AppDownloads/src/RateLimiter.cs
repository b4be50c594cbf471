/*
 * Tracks a block deadline against an injectable clock, which defaults to UTC now. Two statuses
 * block indefinitely; a third extends the deadline by at least 60 seconds but never shortens it.
 */
using System;
using App.Resources;

namespace App.Downloads {
    internal sealed class RateLimiter {
        private DateTime until=DateTime.MinValue;private string state=StringTable.GetEntry258();
        private readonly Func<DateTime> clock;
        internal RateLimiter(Func<DateTime> source=null){clock=source??(()=>DateTime.UtcNow);}
        internal bool Blocked{get{return until>clock();}}
        internal string State{get{return state;}}
        /// <summary>
        /// An indefinite block reports 900; otherwise the seconds left are rounded up, so 2.1 s
        /// gives 3, with 0 as the floor.
        /// </summary>
        internal long RemainingSeconds{get{return until==DateTime.MaxValue?900:Math.Max(0,(long)Math.Ceiling((until-clock()).TotalSeconds));}}
        internal void ApplyState(string status,long seconds){
            if(status==StringTable.GetEntry259()||status==StringTable.GetEntry260()){until=DateTime.MaxValue;state=status;}
            else if(status==StringTable.GetEntry258()){var now=clock();var candidate=now.AddSeconds(Math.Max(60,Math.Min(seconds,(long)(DateTime.MaxValue-now).TotalSeconds)));if(candidate>until){until=candidate;state=status;}}
        }
    }
}
