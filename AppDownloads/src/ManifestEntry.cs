/*
 * Holds one manifest item's location, name, checksum and size, with Route preset.
 */
using App.Resources;

namespace App.Downloads {
    internal sealed class ManifestEntry {internal string Route;internal string Url;internal string Name;internal string Md5;
        internal long Size;internal bool CacheRetained;public ManifestEntry() { Route = StringTable.GetEntry261(); }
    }
}
