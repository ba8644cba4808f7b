using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WarpSentinel.Core
{
    /// <summary>
    /// Trace rules: judging DLLs loaded by the game and listing recently deleted programs.
    /// </summary>
    public static class Traces
    {
        /// <summary>The game's native libraries (lwjgl, glfw, openal, jemalloc, discord_game_sdk.dll…); not reported under .minecraft, in %TEMP% or in the LWJGL cache.</summary>
        public static readonly Regex BenignNativeDll = new Regex(
            "^(lwjgl[\\w.-]*|glfw[\\w.-]*|openal[\\w.-]*|jemalloc[\\w.-]*|jinput[\\w.-]*|jna[\\w.-]*|jnidispatch[\\w.-]*|sqlite[\\w.-]*|netty[\\w.-]*|zstd[\\w.-]*|libzstd[\\w.-]*|lz4[\\w.-]*|liblz4[\\w.-]*|brotli[\\w.-]*|opus[\\w.-]*|libopus[\\w.-]*|rnnoise[\\w.-]*|lame[\\w.-]*|speex[\\w.-]*|discord[-_]game[-_]sdk|discord-rpc|sapiwrapper[\\w.-]*)\\.dll$",
            RegexOptions.IgnoreCase);

        /// <summary>Overlay hooks legitimately loaded by games (OBS and Discord graphics hook, RTSS and NVIDIA overlay); not reported outside the user profile.</summary>
        public static readonly Regex OverlayDll = new Regex(
            "^(discordhook(64)?|graphics-hook(32|64)|obs-vulkan(32|64)|gameoverlayrenderer(64)?|rtsshooks(64)?|nvspcap(64)?)\\.dll$",
            RegexOptions.IgnoreCase);

        public static readonly Regex LauncherFile = new Regex(
            "^(tlauncher|sklauncher|multimc|polymc|prismlauncher|atlauncher|gdlauncher|technic ?launcher|minecraft ?(launcher|installer)|lunar ?client|feather|badlion ?client|curseforge|modrinth ?app)[\\w .()-]*\\.(exe|jar)$",
            RegexOptions.IgnoreCase);

        private static readonly Regex NativesDir = new Regex("\\\\(natives?|bin|libraries)\\\\", RegexOptions.IgnoreCase);
        private static readonly Regex Microsoft = new Regex("^Microsoft\\b", RegexOptions.IgnoreCase);
        private static readonly Regex WinGet = new Regex("\\\\Temp\\\\WinGet\\\\", RegexOptions.IgnoreCase);
        private static readonly Regex Drive = new Regex("^[A-Za-z]:\\\\");

        /// <summary>A folder of an overlay program; one not marked User is trusted outright, one in the user profile only vouches for signed DLLs.</summary>
        public sealed class OverlayDir
        {
            public bool User;
            public string Dir = "";
        }

        /// <summary>
        /// Decides whether a DLL loaded by the game is reported: null = not reported, a string = the reason.
        /// DLLs under <paramref name="libDirs"/> or <paramref name="launcherDirs"/> are trusted.
        /// </summary>
        public static string GameDllProblem(string path, string leaf, ScanContext ctx, IPlatform pl,
                                            IList<string> libDirs, IList<OverlayDir> overlays,
                                            IList<string> launcherDirs)
        {
            // A missing file is reported before any folder rule, because it can no longer be
            // signature-checked.
            if (!pl.FileExists(path))
                return "pliku już nie ma - biblioteka przeniesiona albo przemianowana po wczytaniu do gry";
            foreach (var lib in libDirs)
                if (path.StartsWith(lib, StringComparison.OrdinalIgnoreCase)) return null;        // the launcher's trusted libraries folders
            foreach (var launcher in launcherDirs)
                if (path.StartsWith(launcher, StringComparison.OrdinalIgnoreCase)) return null;   // a launcher's own folder
            string scope = ctx.UserScope(path);
            bool underMc = ctx.Where(path) == "minecraft";
            bool underProfile = !string.IsNullOrEmpty(ctx.Profile) && path.StartsWith(ctx.Profile + "\\", StringComparison.OrdinalIgnoreCase);
            bool benign = BenignNativeDll.IsMatch(leaf);
            if (underMc)
            {
                // Under .minecraft a known native name, or any DLL in a natives, bin or libraries
                // folder, is not reported.
                if (benign || NativesDir.IsMatch(path)) return null;
            }
            if (scope == "temp" && benign) return null;   // LWJGL natives unpacked to %TEMP%
            if (benign && !string.IsNullOrEmpty(ctx.Profile) && path.StartsWith(ctx.Profile + "\\.lwjgl\\", StringComparison.OrdinalIgnoreCase)) return null;   // LWJGL's own cache, not a cheat unpacking folder
            OverlayDir overlay = null;
            foreach (var o in overlays)
                if (path.StartsWith(o.Dir, StringComparison.OrdinalIgnoreCase)) { overlay = o; break; }
            // The first matching overlay folder wins. One not marked User ends the check here,
            // while a User one only counts later as vouching for a valid signature.
            if (overlay != null && !overlay.User) return null;
            if (!underProfile && OverlayDll.IsMatch(leaf)) return null; // overlay hook DLLs outside the user profile are never a cheat library
            FileSig sig = pl.Signature(path);
            // The path rules above run before the signature is read, so a DLL they pass is never
            // signature-checked.
            if (sig.Status == "Valid")
            {
                if (!underProfile || overlay != null || underMc) return null;          // signed outside the user profile, in an overlay folder or under .minecraft
                if (Microsoft.IsMatch(sig.Signer ?? "")) return null;                     // signed by Microsoft
                return "z folderu użytkownika; " + sig.Text;
            }
            // Every other case is reported, including an Unknown status inside the profile.
            if (!underProfile && sig.Status == "Unknown") return null;    // an uninspectable DLL outside the user profile is not a cheat library
            // an unsigned library is reported, stating its origin if it is in the user profile
            return sig.Text + (underProfile ? "; z folderu użytkownika" : "");
        }

        /// <summary>
        /// Whether a copy with the same name sits in the folder two levels up or in one of its first 60 subfolders,
        /// i.e. the file was replaced by an update.
        /// </summary>
        public static bool ReplacedByUpdate(string path, IPlatform pl)
        {
            try
            {
                // For C:\A\app\1.2\x.exe the parent is C:\A\app\1.2 and the wrapper is C:\A\app.
                // The checks are C:\A\app\x.exe and C:\A\app\*\x.exe.
                string leaf = PathText.Leaf(path), parent = PathText.Parent(path), wrapper = PathText.Parent(parent);
                if (string.IsNullOrEmpty(wrapper) || !pl.DirectoryExists(wrapper)) return false;
                if (pl.FileExists(PathText.Combine(wrapper, leaf))) return true;
                int n = 0;
                // Only the first 60 subfolders, in the platform's enumeration order, are checked.
                // Any exception from the platform yields false.
                foreach (var sub in pl.Directories(wrapper))                       // 1-deep limit
                {
                    n++;
                    if (n > 60) break;
                    if (pl.FileExists(PathText.Combine(sub, leaf))) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// A stronger kind of disappearance replaces a weaker one: deleted outranks recycle, which
        /// outranks renamed, which outranks none.
        /// </summary>
        private static int HowRank(string how)
        {
            switch (how)
            {
                case "renamed": return 1;
                case "recycle": return 2;
                case "deleted": return 3;
                default: return 0;
            }
        }

        private sealed class DelCand
        {
            public string Path = "";
            public long? Run;
            public string RunSrc = "";
            public string How = "none";
            public long? Del;
        }

        private static DelCand Cand(Dictionary<string, DelCand> map, string path)
        {
            // Paths differing only in case merge into one candidate. Path keeps the casing of the
            // first source that named it, which is BAM first since it is read first.
            string key = path.ToLowerInvariant();
            DelCand x;
            if (!map.TryGetValue(key, out x))
            {
                x = new DelCand { Path = path };
                map[key] = x;
            }
            return x;
        }

        private static void SetHow(DelCand x, string how, long? time)
        {
            // A higher-ranked kind replaces the time with its own. The same kind keeps the latest
            // time, and a lower-ranked kind is ignored.
            if (HowRank(how) > HowRank(x.How)) { x.How = how; x.Del = time; }
            else if (how == x.How) x.Del = TimeText.Max(x.Del, time);
        }

        /// <summary>
        /// Executable programs that disappeared from the user's folders during the last day (BAM runs, journal deletions and renames, recycle bin),
        /// each described with how and when it left and whether it ran (BAM, or Prefetch by name).
        /// Files under .minecraft, those matching a signature, WinGet's cache and app-data copies replaced by an update are left out; at most 40 are shown.
        /// </summary>
        public static void AddDeletedPrograms(Section s, ScanContext ctx, TraceData d, SignatureSet sig, IPlatform pl, DateTime todayLocal)
        {
            // The one-day window ends at the scan start, not at the current time.
            long scanStart = d.ScanStartMs, dayAgo = scanStart - TimeText.DayMs;
            var cand = new Dictionary<string, DelCand>(StringComparer.Ordinal);
            foreach (var r in d.BamRuns)
            {
                if (r.Value < dayAgo) continue;
                string bp;
                d.BamPaths.TryGetValue(r.Key, out bp);
                if (string.IsNullOrEmpty(bp) || !Drive.IsMatch(bp) || PathText.Ext(bp) != ".exe") continue;
                // An empty scope means outside the user's folders, which are never listed.
                if (ctx.UserScope(bp).Length == 0) continue;
                if (pl.FileExists(bp)) continue;                                  // the file is still there
                var x = Cand(cand, bp);
                x.Run = r.Value;
                x.RunSrc = "BAM";
            }
            foreach (var u in d.UsnRecords)                             // journal: deleted or renamed away
            {
                if (u.Ext != ".exe" || string.IsNullOrEmpty(u.Full) || u.Time == null || u.Time.Value < dayAgo) continue;
                if (ctx.UserScope(u.Full).Length == 0) continue;
                if (pl.FileExists(u.Full)) continue;
                // Every journal record type other than "deleted" is treated as a rename.
                SetHow(Cand(cand, u.Full), u.Type == "deleted" ? "deleted" : "renamed", u.Time);
            }
            foreach (var rcf in d.RecycledExe.Values)
            {
                if (rcf.Time < dayAgo || ctx.UserScope(rcf.Path).Length == 0) continue;
                if (pl.FileExists(rcf.Path)) continue;
                SetHow(Cand(cand, rcf.Path), "recycle", rcf.Time);
            }

            long? gameStart = ctx.GameStartMs();
            var keep = new List<DelCand>();
            foreach (var x in cand.Values)
            {
                string leaf = PathText.Leaf(x.Path), scope = ctx.UserScope(x.Path);
                if (x.Run == null)
                {
                    long t;
                    // Candidates from the journal or recycle bin still get a BAM run stored under
                    // the lower-cased path, without the one-day limit.
                    if (d.BamRuns.TryGetValue(x.Path.ToLowerInvariant(), out t)) { x.Run = t; x.RunSrc = "BAM"; }
                    else
                    {
                        long? pf = d.PrefetchRun(leaf);
                        // Prefetch matches by file name only, so a run counts only within 7 days
                        // before the scan and at most 2 minutes after the deletion. For a deletion
                        // at 10:00, a run at 10:01:30 is accepted and one at 10:03 is not.
                        if (pf != null && pf.Value >= scanStart - TimeText.DayMs * 7 && (x.Del == null || pf.Value <= x.Del.Value + 2 * 60 * 1000))
                        { x.Run = pf; x.RunSrc = "Prefetch, po nazwie"; }
                    }
                }
                long deletedAt;
                // The name-based 48-hour deletion list is used only when no source gave a way of
                // disappearance. It is accepted unless it lies over a minute before the run.
                if (x.How == "none" && d.Deleted48.TryGetValue(leaf.ToLowerInvariant(), out deletedAt))
                {
                    if (x.Run == null || deletedAt >= x.Run.Value - 60000) { x.How = "deleted"; x.Del = deletedAt; }
                }
                if (ctx.Where(x.Path) == "minecraft" || sig.FindName(leaf) != null) continue;   // handled by other sections
                if (WinGet.IsMatch(x.Path)) continue;                           // WinGet's temporary installer cache
                // Without a run, app-data files, files with no known way of disappearance and
                // renames inside %TEMP% are dropped.
                if (x.Run == null && (scope == "appdata" || x.How == "none" || (x.How == "renamed" && scope == "temp"))) continue;
                if (scope == "appdata" && ReplacedByUpdate(x.Path, pl)) continue;
                keep.Add(x);
            }
            List<DelCand> shown = new List<DelCand>(keep);
            // The newest of run and deletion comes first, and candidates with neither sort last as
            // 0. Ties keep dictionary enumeration order.
            StableSortDesc(shown, x => TimeText.Max(x.Run, x.Del) ?? 0);
            for (int i = 0; i < shown.Count && i < 40; i++)
            {
                var x = shown[i];
                var parts = new List<string>();
                if (x.Run != null) parts.Add("uruchomiony " + TimeText.Short(x.Run, todayLocal) + " (" + x.RunSrc + ")");
                else parts.Add("uruchomienia nie widać (BAM i Prefetch bez wpisu)");
                string act = x.How == "deleted" ? "usunięty" : x.How == "recycle" ? "przeniesiony do kosza" : x.How == "renamed" ? "przeniesiony albo zmieniona nazwa" : "";
                if (act.Length > 0 && x.Del != null) parts.Add(act + " " + TimeText.Short(x.Del, todayLocal) + " - " + TimeText.BeforeScan(x.Del.Value, scanStart));
                else parts.Add("pliku już nie ma, czasu usunięcia nie ustalono");
                var tags = new List<string>();
                if (gameStart != null && x.Run != null && x.Run.Value >= gameStart.Value) tags.Add("uruchomiony po starcie gry (" + TimeText.Short(gameStart, todayLocal) + ")");
                // DayMs / 24 is 3,600,000 ms, one hour.
                if (x.Del != null && x.Del.Value >= scanStart - TimeText.DayMs / 24) tags.Add("usunięty w ostatniej godzinie przed skanem");
                string det = string.Join(", ", parts);
                string scopeName = ScanContext.ScopeName(ctx.UserScope(x.Path));
                if (scopeName.Length > 0) det = det + "; " + scopeName;
                if (tags.Count > 0) det = det + "; UWAGA: " + string.Join(", ", tags);
                s.Add(new Finding {
                    Kind = "exe_deleted_recent", Name = PathText.Leaf(x.Path), Raw = x.Path, Detail = det, Level = "suspicious",
                    Where = "elsewhere", Time = x.Del, LastRun = x.Run, Deleted = true, Sig = "generic" });
            }
            // The count covers every kept candidate, not only the 40 shown.
            string note = "usuniętych programów z ostatniej doby: " + keep.Count;
            if (keep.Count > 40) note = note + " (pokazano " + 40 + " najnowszych)";
            s.AddNote(note);
        }

        /// <summary>Sorts descending by key; List.Sort is not stable, so entries with the same key keep their original order.</summary>
        public static void StableSortDesc<T>(List<T> list, Func<T, long> key)
        {
            // Each item is paired with its original index, which breaks ties.
            var idx = new List<KeyValuePair<int, T>>();
            for (int i = 0; i < list.Count; i++) idx.Add(new KeyValuePair<int, T>(i, list[i]));
            idx.Sort(delegate(KeyValuePair<int, T> a, KeyValuePair<int, T> b)
            {
                // Comparing b to a gives descending order, and equal keys fall back to ascending
                // index.
                int c = key(b.Value).CompareTo(key(a.Value));
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            for (int i = 0; i < idx.Count; i++) list[i] = idx[i].Value;
        }
    }
}
