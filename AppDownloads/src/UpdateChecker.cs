using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace App.Downloads {
    /// <summary>
    /// Finds a newer release of the launcher and downloads its update helper. The feed is a JSON
    /// object with version, url and sha256, at the address in the APPDOWNLOADS_RELEASE_FEED
    /// environment variable; with no feed set every check fails and is retried later.
    /// </summary>
    internal static class UpdateChecker {
        internal sealed class ReleaseInfo { public string version; public string url; public string sha256; }

        internal static Version GetFileVersion(string path) {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// Null when the feed's version is not newer than the current one.
        /// </summary>
        internal static async Task<ReleaseInfo> FetchLatestReleaseAsync(Version current) {
            string feed = Environment.GetEnvironmentVariable("APPDOWNLOADS_RELEASE_FEED");
            if (string.IsNullOrEmpty(feed)) throw new InvalidOperationException("APPDOWNLOADS_RELEASE_FEED");
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) }) {
                Dictionary<string, object> release = JsonCodec.Deserialize<Dictionary<string, object>>(await client.GetStringAsync(feed));
                ReleaseInfo info = new ReleaseInfo { version = DownloadManager.GetStringOrDefault(release, "version", ""), url = DownloadManager.GetStringOrDefault(release, "url", ""), sha256 = DownloadManager.GetStringOrDefault(release, "sha256", "") };
                if (info.url.Length == 0 || info.sha256.Length != 64) throw new InvalidDataException();
                return new Version(info.version) > current ? info : null;
            }
        }

        /// <summary>
        /// Saves the helper under the given folder, or the temporary folder, and returns its path; a
        /// file whose SHA-256 differs from the release's is deleted and refused.
        /// </summary>
        internal static async Task<string> DownloadReleaseAsync(ReleaseInfo release, string folder) {
            string target = Path.Combine(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, Guid.NewGuid().ToString("N") + Path.GetExtension(new Uri(release.url).AbsolutePath));
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (Stream input = await client.GetStreamAsync(release.url))
            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) await input.CopyToAsync(output);
            string hash;
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(target)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!hash.Equals(release.sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(target); throw new InvalidDataException(); }
            return target;
        }
    }
}
