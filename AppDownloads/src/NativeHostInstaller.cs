using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace App.Downloads {
    /// <summary>
    /// Registers the program as a browser's native messaging host for the current user: a manifest
    /// in the data folder, named under the browsers' NativeMessagingHosts keys.
    /// </summary>
    internal static class NativeHostInstaller {
        private const string HostName = "app.downloads";

        /// <summary>
        /// The extension id, when given, is the only origin allowed to start the host.
        /// </summary>
        internal static void Install(string program, string data, string extension) {
            string manifest = Path.Combine(data, HostName + ".json");
            List<string> origins = new List<string>();
            if (!string.IsNullOrEmpty(extension)) origins.Add("chrome-extension://" + extension + "/");
            File.WriteAllText(manifest, JsonCodec.Serialize(new Dictionary<string, object> {
                { "name", HostName }, { "description", HostName }, { "path", Path.Combine(program, "AppDownloads.exe") }, { "type", "stdio" }, { "allowed_origins", origins } }));
            foreach (string browser in new[] { @"Software\Google\Chrome\NativeMessagingHosts\", @"Software\Microsoft\Edge\NativeMessagingHosts\" })
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(browser + HostName)) key.SetValue("", manifest);
        }
    }
}
