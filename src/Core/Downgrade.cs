using System;
using System.Collections.Generic;

namespace WarpSentinel.Core
{
    /// <summary>
    /// A cheat hit found by file name or process name outside the game folder is lowered to "suspicious" when it shows no trace of use.
    /// A trace is a run in BAM or Prefetch within 7 days, a deletion of the item within 2 days, or a recent deletion of a file with the same name.
    /// </summary>
    public static class Downgrade
    {
        /// <summary>The suffix added to the detail of a lowered hit.</summary>
        public const string Note = "bez śladu użycia w 7 dniach – obniżone do „podejrzane”";

        /// <summary>Fills in the last run from BAM and Prefetch and the location, then lowers untraced cheat name hits outside the game.</summary>
        public static void Complete(IList<Section> sections, TraceData d, Func<string, string> where, long nowMs)
        {
            foreach (var b in sections)
            {
                if (b.IsDeep) continue;
                foreach (var e in b.Items)
                {
                    var n = e.Name;
                    if (ReportBuilder.KindTitles.ContainsKey(e.Kind ?? "") || e.Kind == "mem_string") continue;
                    if (!string.IsNullOrEmpty(e.Raw))
                    {
                        long t;
                        if (d.BamRuns.TryGetValue(e.Raw.ToLowerInvariant(), out t)) e.LastRun = TimeText.Max(e.LastRun, t);
                        n = PathText.Leaf(e.Raw);
                    }
                    if (!string.IsNullOrEmpty(n) && n.ToLowerInvariant().EndsWith(".exe", StringComparison.Ordinal))
                    {
                        long t;
                        if (d.PrefetchRuns.TryGetValue(n.ToUpperInvariant(), out t)) e.LastRun = TimeText.Max(e.LastRun, t);
                    }
                    if (string.IsNullOrEmpty(e.Where) && !string.IsNullOrEmpty(e.Raw)) e.Where = where(e.Raw);
                    if (e.Level != "cheat" || (e.Sig != "file_name" && e.Sig != "process") || e.Where != "elsewhere")
                        continue;
                    bool traced = e.LastRun != null && e.LastRun.Value >= nowMs - TimeText.DayMs * 7;
                    if (!traced && e.Deleted && e.Time != null && e.Time.Value >= nowMs - TimeText.DayMs * 2) traced = true;
                    if (!traced && !string.IsNullOrEmpty(n) && d.Deleted48.ContainsKey(n.ToLowerInvariant())) traced = true;
                    if (traced) continue;
                    e.Level = "suspicious";
                    e.Detail = string.IsNullOrEmpty(e.Detail) ? Note : e.Detail + "; " + Note;
                }
                b.UpdateStatus();
            }
        }
    }
}
