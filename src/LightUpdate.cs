/*
 * Plain property holders for a published patch manifest, per-file installed state and a staged
 * patch; none of them hold logic, so any hash, size or version checks happen wherever they are
 * filled or read.
 */
using System.Collections.Generic;

namespace TorraVan
{
    internal sealed class PatchManifest
    {
        public string version { get; set; }

        public long buildTime { get; set; }

        public string notes { get; set; }

        public int totalFiles { get; set; }

        public long totalBytes { get; set; }

        public string updaterSha256 { get; set; }

        public long updaterSize { get; set; }

        public List<PatchFile> files { get; set; }
    }

    internal sealed class PatchFile
    {
        public string path { get; set; }

        public string sha256 { get; set; }

        public long size { get; set; }
    }

    internal sealed class PatchStateEntry
    {
        public long size { get; set; }

        /// <summary>
        /// Modification time stored as UTC ticks, a long count of 100-nanosecond intervals.
        /// </summary>
        public long mtimeUtcTicks { get; set; }

        public string sha256 { get; set; }
    }

    internal sealed class PatchStateFile
    {
        public string version { get; set; }

        public Dictionary<string, PatchStateEntry> files { get; set; }
    }

    internal sealed class StagedPatchManifest
    {
        public string version { get; set; }

        public long buildTime { get; set; }

        public string patchBaseUrl { get; set; }

        public string updaterSha256 { get; set; }

        public List<PatchFile> files { get; set; }

        /// <summary>
        /// Holds the same element type as files; nothing here ties the two lists together.
        /// </summary>
        public List<PatchFile> allManifestFiles { get; set; }
    }
}
