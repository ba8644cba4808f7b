using System;
using System.Collections.Generic;

namespace WarpSentinel.Core
{
    /// <summary>
    /// Accumulated scan state: BAM and prefetch execution evidence, deleted files, the USN journal
    /// records kept for the deep scan, and Recycle Bin entries.
    /// </summary>
    public sealed class TraceData
    {
        /// <summary>Registry value name to value, whatever its type, each keeping the highest value seen.</summary>
        public void SetMax(Dictionary<string, long> map, string key, long? value)
        {
            if (value == null) return;
            long cur;
            if (!map.TryGetValue(key, out cur) || value.Value > cur) map[key] = value.Value;
        }

        /// <summary>Latest prefetch run for a file name or prefetch name, with a 29-character prefix fallback.</summary>
        public long? PrefetchRun(string leaf)
        {
            if (string.IsNullOrEmpty(leaf)) return null;
            string key = leaf.ToUpperInvariant();
            long ms;
            if (PrefetchRuns.TryGetValue(key, out ms)) return ms;
            if (key.Length > 29 && PrefetchRuns.TryGetValue(key.Substring(0, 29), out ms)) return ms;
            return null;
        }

        public readonly Dictionary<string, long> BamRuns = new Dictionary<string, long>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> BamPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, long> PrefetchRuns = new Dictionary<string, long>(StringComparer.Ordinal);
        public bool PrefetchOff;
        public readonly Dictionary<string, long> Deleted48 = new Dictionary<string, long>(StringComparer.Ordinal);
        public readonly List<UsnEntry> UsnRecords = new List<UsnEntry>();
        // $I metadata records from $Recycle.Bin: the original path and the deletion time of each item.
        public readonly Dictionary<string, RecycledFile> RecycledExe = new Dictionary<string, RecycledFile>(StringComparer.Ordinal);
        public long ScanStartMs = TimeText.NowMs();
    }
}
