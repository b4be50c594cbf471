/*
 * Carries a server reply's status, flags and body, starting as status 200 with preset kind and
 * category, and an exception holding a rate-limit state and its retry seconds.
 */
using System;
using App.Resources;

namespace App.Downloads {
    internal sealed class ServerResponse {internal int Status;internal string ContentKind;internal string RetryAfter;internal string FailureCategory;internal bool ProxyAuthChallenge;internal bool ViaHeader;internal bool Redirect;internal System.Collections.Generic.Dictionary<string,object> Body;public ServerResponse() { Status = 200; ContentKind = StringTable.GetEntry262(); FailureCategory = StringTable.GetEntry263(); }}
    /// <summary>
    /// Without an explicit value, RetrySeconds is 900, matching the limiter's indefinite figure.
    /// </summary>
    internal sealed class RateLimitException:Exception{internal readonly string State;internal readonly long RetrySeconds;internal RateLimitException(string state,string message,long retrySeconds=900):base(message){State=state;RetrySeconds=retrySeconds;}}
}
