using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace App.Downloads {
    /// <summary>
    /// Asks the share service for a direct download ticket, as the signed-in page would. Every call
    /// goes through the handler when one is given (a diagnostics replay), else over HTTP to the
    /// share host: GET /account, then either GET /share/link (share, code) or a copy into the cache
    /// folder (share, code and the cache root) and POST /cache/delete (the cache root and name)
    /// when the copy is not kept. A ticket reply holds url, name, size and md5.
    /// </summary>
    internal sealed class NetdiskClient {
        internal delegate Task<ServerResponse> RequestHandler(string method, string endpoint, Dictionary<string, string> values, string agent, CancellationToken cancellation);

        private readonly string cookies, userAgent;
        private readonly RequestHandler handler;
        private readonly bool discardCache;
        internal readonly List<object> Responses = new List<object>();

        internal NetdiskClient(string cookies, string userAgent, RequestHandler handler, bool discardCache) {
            this.cookies = cookies; this.userAgent = userAgent; this.handler = handler; this.discardCache = discardCache;
        }

        /// <summary>
        /// Counts the request being sent as well as those before it.
        /// </summary>
        internal int RequestCount { get; private set; }

        internal bool AccountReadable { get; private set; }

        internal static bool IsCloudShareUrl(string url) {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == StringTable.GetEntry236() && uri.Host == StringTable.GetEntry266();
        }

        /// <summary>
        /// The last segment of a share link's path, or null for any other address.
        /// </summary>
        internal static string ExtractShareCode(string url) {
            if (!IsCloudShareUrl(url)) return null;
            string last = new Uri(url).AbsolutePath.TrimEnd('/');
            last = last.Substring(last.LastIndexOf('/') + 1);
            return last.Length == 0 ? null : Uri.UnescapeDataString(last);
        }

        /// <summary>
        /// Encodes plain values as name=value pairs joined by '&amp;'; a nested object or list throws.
        /// </summary>
        internal static string BuildQueryString(Dictionary<string, object> values) {
            return string.Join("&", values.Select(pair => {
                if (pair.Value is IDictionary || (pair.Value is IEnumerable && !(pair.Value is string))) throw new ArgumentException(pair.Key);
                string text = pair.Value is bool ? ((bool)pair.Value ? "true" : "false") : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                return Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(text ?? "");
            }));
        }

        internal async Task<ManifestEntry> ResolveLinkAsync(string url, string code, CancellationToken cancellation) {
            await ReadAccountAsync(cancellation);
            ServerResponse reply = await SendAsync("GET", "/share/link", new Dictionary<string, string> { { "share", ExtractShareCode(url) }, { "code", code ?? "" } }, cancellation);
            return ReadTicket(reply.Body);
        }

        /// <summary>
        /// A copy that is to be discarded but can't be deleted is reported as kept.
        /// </summary>
        internal async Task<ManifestEntry> CopyFileAsync(string url, string code, string cacheRoot, CancellationToken cancellation) {
            await ReadAccountAsync(cancellation);
            ServerResponse reply = await SendAsync("POST", StringTable.GetEntry337(), new Dictionary<string, string> { { StringTable.GetEntry268(), cacheRoot }, { "share", ExtractShareCode(url) }, { "code", code ?? "" } }, cancellation);
            ManifestEntry ticket = ReadTicket(reply.Body);
            if (ticket == null) return null;
            ticket.CacheRetained = true;
            if (discardCache) {
                try { await SendAsync("POST", "/cache/delete", new Dictionary<string, string> { { StringTable.GetEntry268(), cacheRoot }, { "name", ticket.Name } }, cancellation); ticket.CacheRetained = false; }
                catch (InvalidDataException) { }
                catch (HttpRequestException) { }
            }
            return ticket;
        }

        private async Task ReadAccountAsync(CancellationToken cancellation) {
            AccountReadable = (await SendAsync("GET", "/account", new Dictionary<string, string>(), cancellation)).Body != null;
        }

        /// <summary>
        /// Null when the reply names no address.
        /// </summary>
        private static ManifestEntry ReadTicket(Dictionary<string, object> body) {
            string address = DownloadManager.GetStringOrDefault(body, "url", "");
            if (address.Length == 0) return null;
            string md5 = DownloadManager.GetStringOrDefault(body, "md5", null);
            return new ManifestEntry { Url = address, Route = new Uri(address).Host, Name = DownloadManager.GetStringOrDefault(body, "name", ""), Md5 = string.IsNullOrEmpty(md5) ? null : md5, Size = Convert.ToInt64(DownloadManager.GetStringOrDefault(body, "size", "0"), CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// 429 raises a rate limit (Retry-After seconds, at least 60, else 900); any other failing
        /// status, or a reply that is not a JSON object, is invalid data.
        /// </summary>
        private async Task<ServerResponse> SendAsync(string method, string endpoint, Dictionary<string, string> values, CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            RequestCount++;
            ServerResponse reply = handler != null ? await handler(method, endpoint, values, userAgent, cancellation) : await SendHttpAsync(method, endpoint, values, cancellation);
            Responses.Add(new Dictionary<string, object> { { "endpoint", endpoint }, { "status", reply.Status } });
            long seconds;
            if (reply.Status == 429) throw new RateLimitException(StringTable.GetEntry258(), StringTable.GetString1008(), long.TryParse(reply.RetryAfter, out seconds) ? Math.Max(60, seconds) : 900);
            if (reply.Status >= 400 || reply.Redirect || reply.Body == null) throw new InvalidDataException(endpoint);
            return reply;
        }

        private async Task<ServerResponse> SendHttpAsync(string method, string endpoint, Dictionary<string, string> values, CancellationToken cancellation) {
            string address = StringTable.GetEntry236() + "://" + StringTable.GetEntry266() + endpoint;
            using (HttpClientHandler transport = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
            using (HttpClient client = new HttpClient(transport) { Timeout = TimeSpan.FromSeconds(30) })
            using (HttpRequestMessage request = method == "GET"
                ? new HttpRequestMessage(HttpMethod.Get, address + "?" + BuildQueryString(values.ToDictionary(pair => pair.Key, pair => (object)pair.Value)))
                : new HttpRequestMessage(HttpMethod.Post, address) { Content = new FormUrlEncodedContent(values) }) {
                request.Headers.TryAddWithoutValidation("Cookie", cookies);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                using (HttpResponseMessage response = await client.SendAsync(request, cancellation)) {
                    int status = (int)response.StatusCode;
                    ServerResponse reply = new ServerResponse { Status = status, Redirect = status >= 300 && status < 400, ProxyAuthChallenge = status == 407, ViaHeader = response.Headers.Via.Count > 0, RetryAfter = response.Headers.RetryAfter == null ? null : response.Headers.RetryAfter.ToString() };
                    if (response.Content.Headers.ContentType != null) reply.ContentKind = response.Content.Headers.ContentType.MediaType;
                    try { reply.Body = JsonCodec.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync()); }
                    catch (ArgumentException) { reply.Body = null; }
                    catch (InvalidOperationException) { reply.Body = null; }
                    return reply;
                }
            }
        }
    }
}
