using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WarpSentinel.Core
{
    /// <summary>One detected item; an unset field means no value.</summary>
    public sealed class Finding
    {
        public string Kind = "", Name = "", Raw = "", Detail = "", Sha256 = "";
        public string Label = "", Level = "", Where = "", Sig = "";
        public long? Time, LastRun, Size;
        public bool Deleted;
    }

    /// <summary>One report section.</summary>
    public sealed class Section
    {
        public readonly string Key;
        public string Status = "ok", Note = "";
        public readonly List<Finding> Items = new List<Finding>();
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Section(string key) { Key = key; }

        public bool IsDeep { get { return Key.StartsWith("deep_", StringComparison.Ordinal); } }

        /// <summary>Duplicate found in several roots: listed once.</summary>
        public void Add(Finding f)
        {
            if (seen.Add((f.Kind + "|" + f.Name + "|" + f.Raw).ToLowerInvariant())) Items.Add(f);
        }

        /// <summary>A repeated parser error does not need to be deduplicated.</summary>
        public void AddRaw(Finding f) { Items.Add(f); }

        /// <summary>Assessment findings become 'found'; other data is shown but is not an assessment.</summary>
        public void UpdateStatus()
        {
            if (Status == "error" || Status == "skipped") return;
            if (IsDeep) return;
            bool found = false;
            foreach (var f in Items) if (!string.IsNullOrEmpty(f.Level)) { found = true; break; }
            Status = found ? "found" : "ok";
        }

        /// <summary>Appends a note to the section's single note field.</summary>
        public void AddNote(string text)
        {
            Note = string.IsNullOrEmpty(Note) ? text : (Note + ", " + text);
        }
    }

    /// <summary>A directory the user owns, tagged for the privacy-sensitive file scan.</summary>
    public sealed class ScopeDir { public string Dir = "", Kind = ""; }

    /// <summary>One process snapshot row.</summary>
    public sealed class ProcInfo
    {
        public int Pid;
        public DateTime? Created;
        public string Name = "", Exe = "", Cmd = "";
        public int Session = -1;   // -1 unknown
    }

    /// <summary>One Minecraft Java process with its command line split into tokens.</summary>
    public sealed class GameInfo
    {
        public int Pid;
        public DateTime? Created;
        public int MainIndex;
        public string Exe = "", Main = "", GameDir = "";
        public List<string> Tokens = new List<string>();
        public List<string> ClassPath = new List<string>();
    }

    /// <summary>State of one report/scan run.</summary>
    public sealed class ScanContext
    {
        public string Profile = "", AppData = "", LocalAppData = "", Sid = "", UserName = "";
        public List<ProcInfo> AllProcs = new List<ProcInfo>();
        public List<GameInfo> GameInfos = new List<GameInfo>();
        public List<string> GameRoots = new List<string>();
        public string Desktop = "", Downloads = "", Documents = "";
        public List<ScopeDir> Scope = new List<ScopeDir>();
        /// <summary>PIDs chosen for the memory scan. Empty before a scan.</summary>
        public List<int> MemoryPids = new List<int>();
        public bool IsAdmin, MemoryScan;

        public string Where(string path)
        {
            if (!string.IsNullOrEmpty(path))
                foreach (string gr in GameRoots)
                    if (path.StartsWith(gr, StringComparison.OrdinalIgnoreCase)) return "minecraft";
            return "elsewhere";
        }

        /// <summary>Scope of a file path: downloads, desktop, temp or appdata if the user owns it.</summary>
        public string UserScope(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            foreach (var sd in Scope) if (path.StartsWith(sd.Dir, StringComparison.OrdinalIgnoreCase)) return sd.Kind;
            return "";
        }

        /// <summary>Polish label for a user scope ("" for any other scope).</summary>
        public static string ScopeName(string kind)
        {
            switch (kind)
            {
                case "downloads": return "z Pobranych";
                case "desktop": return "z Pulpitu";
                case "temp": return "z folderu tymczasowego";
                case "appdata": return "z AppData";
                default: return "";
            }
        }

        /// <summary>Start of the earliest Minecraft process.</summary>
        public long? GameStartMs()
        {
            long? best = null;
            foreach (var g in GameInfos)
                if (g.Created.HasValue) { long ms = TimeText.ToMs(g.Created.Value); if (best == null || ms < best.Value) best = ms; }
            return best;
        }
    }

    /// <summary>Leaf name / extension / dir+leaf helpers for path strings.</summary>
    public static class PathText
    {
        public static string Leaf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int i = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return i < 0 ? path : path.Substring(i + 1);
        }

        public static string Ext(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            int i = name.LastIndexOf('.');
            return i < 0 ? "" : name.Substring(i).ToLowerInvariant();
        }

        /// <summary>Parent directory (drive root kept as "C:\").</summary>
        public static string Parent(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string t = path.TrimEnd('\\', '/');
            int i = Math.Max(t.LastIndexOf('\\'), t.LastIndexOf('/'));
            if (i <= 0) return null;
            string p = t.Substring(0, i);
            if (p.Length == 2 && p[1] == ':') p += "\\";
            return p;
        }

        public static string Combine(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return "";
            if (string.IsNullOrEmpty(b)) return a;
            return (a.EndsWith("\\", StringComparison.Ordinal) || a.EndsWith("/", StringComparison.Ordinal)) ? a + b : a + "\\" + b;
        }
    }

    /// <summary>
    /// Anonymises a text before it goes into the report: the user's own folders become placeholders,
    /// a path into any other account's profile becomes %USERPROFILE%, the user name becomes
    /// %USERNAME%, and every control character becomes a space. The longest paths are masked first,
    /// so a path under AppData is not also caught by the plain user-profile rule.
    /// </summary>
    public sealed class Privacy
    {
        readonly Regex userName;

        public Privacy(string localAppData, string appData, string profile, string user)
        {
            AddMask(localAppData, "%LOCALAPPDATA%");
            AddMask(appData, "%APPDATA%");
            AddMask(profile, "%USERPROFILE%");
            string u = user ?? "";
            if (u.Length >= 3)
                userName = new Regex(@"(?<![A-Za-z0-9])" + Regex.Escape(u) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        }

        readonly List<KeyValuePair<Regex, string>> masks = new List<KeyValuePair<Regex, string>>();

        void AddMask(string path, string replacement)
        {
            string p = path ?? "";
            if (p.Length < 4) return;
            masks.Add(new KeyValuePair<Regex, string>(
                new Regex(Regex.Escape(p.TrimEnd('\\')), RegexOptions.IgnoreCase), replacement));
        }

        public string Protect(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string s = text;
            foreach (var mask in masks)
            {
                string rep = mask.Value;
                s = mask.Key.Replace(s, _ => rep);          // '$' in a replacement is literal
            }
            s = GenericUser.Replace(s, _ => "%USERPROFILE%");
            if (userName != null) s = userName.Replace(s, _ => "%USERNAME%");
            return Control.Replace(s, " ");
        }

        /// <summary>Shortens a value for the report, marking the cut with an ellipsis.</summary>
        public static string Limit(string text, int max, bool keepEnd = false)
        {
            if (text == null || text.Length <= max) return text;
            if (keepEnd)
            {
                // A third for the start, the rest for the end with the leaf name, so neither end is lost.
                int head = (max - 1) / 3, tail = max - 1 - head;
                return text.Substring(0, head) + "…" + text.Substring(text.Length - tail);
            }
            return text.Substring(0, max - 1) + "…";
        }

        // Catches a path into another account's profile that is left after masking, for instance one
        // copied out of a jar or a log line. "Public" and "Default" are shared folders, not accounts.
        static readonly Regex GenericUser = new Regex(
            @"(\b[A-Za-z]:|\\Device\\HarddiskVolume\d+)\\Users\\(?!Public\\|Default\\)[^\\/:*?""<>|\r\n]+",
            RegexOptions.IgnoreCase);

        static readonly Regex Control = new Regex(@"[\x00-\x1F\x7F]");
    }

    /// <summary>Scan header that goes into the report.</summary>
    public sealed class ReportMeta
    {
        public bool Admin;
        public long StartedAt;
        public string Script = "", ScriptSha256 = "", SignaturesVersion = "";
        public string Os = "Windows";
    }

    /// <summary>
    /// Builds the sharing summary as a JSON object, capped at the limits the server applies
    /// (up to 200 ordinary and 500 deep-scan entries, about 1.4 MB) and with control characters
    /// stripped. Truncation itself, not a check afterwards, is what keeps a report within limits.
    /// Value encoding (escaping) belongs to the serializer, not here.
    /// </summary>
    public static class ReportBuilder
    {
        public const int MaxItems = 200, MaxDeepItems = 500, MaxReportBytes = 1433600;

        public static JsonObj Item(Finding f, Privacy p)
        {
            var o = new JsonObj { { "kind", Privacy.Limit(f.Kind, 40) }, { "name", Privacy.Limit(p.Protect(f.Name ?? ""), 200) } };
            if (!string.IsNullOrEmpty(f.Raw)) o.Add("path", Privacy.Limit(p.Protect(f.Raw), 300, keepEnd: true));
            if (!string.IsNullOrEmpty(f.Sha256)) o.Add("sha256", f.Sha256);
            if (f.Time != null) o.Add("time", f.Time.Value);
            if (!string.IsNullOrEmpty(f.Detail)) o.Add("detail", Privacy.Limit(p.Protect(f.Detail), 300));
            if (!string.IsNullOrEmpty(f.Label)) o.Add("label", Privacy.Limit(f.Label, 60));
            if (!string.IsNullOrEmpty(f.Level)) o.Add("level", f.Level);
            if (!string.IsNullOrEmpty(f.Where)) o.Add("where", f.Where);
            if (f.LastRun != null) o.Add("lastRun", f.LastRun.Value);
            if (f.Deleted) o.Add("deleted", true);
            if (f.Size != null && f.Size.Value >= 0) o.Add("size", f.Size.Value);
            return o;
        }

        /// <summary>Suspicious and cheat findings go first so the per-section cap keeps them.</summary>
        public static List<Finding> Ordered(Section s)
        {
            if (s.IsDeep) return new List<Finding>(s.Items);
            var rank = new List<Finding>();
            foreach (var f in s.Items) if (f.Level == "cheat") rank.Add(f);
            foreach (var f in s.Items) if (f.Level == "suspicious") rank.Add(f);
            foreach (var f in s.Items) if (string.IsNullOrEmpty(f.Level)) rank.Add(f);
            return rank;
        }

        public static JsonObj Build(ReportMeta meta, IList<Section> sections, int cap, int deepCap, Privacy p, long finishedAt)
        {
            var arr = new List<object>();
            foreach (var s in sections)
            {
                int sectionCap = s.IsDeep ? deepCap : cap;
                var ordered = Ordered(s);
                string note = s.Note ?? "";
                if (ordered.Count > sectionCap)
                    note = "pokazano " + sectionCap + " z " + ordered.Count + " pozycji; " + note;
                var items = new List<object>();
                for (int i = 0; i < ordered.Count && i < sectionCap; i++) items.Add(Item(ordered[i], p));
                var sec = new JsonObj { { "key", s.Key }, { "status", s.Status } };
                if (note.Length > 0) sec.Add("note", Privacy.Limit(p.Protect(note), 300));
                sec.Add("items", items);
                arr.Add(sec);
            }
            return new JsonObj
            {
                { "script", meta.Script }, { "scriptSha256", meta.ScriptSha256 },
                { "signaturesVersion", Privacy.Limit(meta.SignaturesVersion ?? "", 100) },
                { "admin", meta.Admin }, { "os", Privacy.Limit(meta.Os ?? "Windows", 120) },
                { "startedAt", meta.StartedAt }, { "finishedAt", finishedAt }, { "sections", arr },
            };
        }

        /// <summary>Caps from the ordinary to the most constrained: ordinary list, then deep-scan list.</summary>
        public static readonly int[][] Caps = {
            new[]{ 200, 500 }, new[]{ 200, 300 }, new[]{ 200, 150 }, new[]{ 200, 50 },
            new[]{ 100, 50 }, new[]{ 50, 50 }, new[]{ 20, 50 }, new[]{ 5, 50 }, new[]{ 5, 0 },
        };

        public static int Utf8Bytes(string s) { return new System.Text.UTF8Encoding(false).GetByteCount(s); }

        /// <summary>Serializes with the most generous caps that stay under the limit; the most constrained pair is the last resort.</summary>
        public static KeyValuePair<JsonObj, string> BuildWithinLimit(ReportMeta meta, IList<Section> sections, Privacy p, Func<long> now, int maxBytes = MaxReportBytes)
        {
            JsonObj obj = null; string json = "";
            foreach (var cap in Caps)
            {
                obj = Build(meta, sections, cap[0], cap[1], p, now());
                json = Json.Serialize(obj);
                if (Utf8Bytes(json) <= maxBytes) break;
            }
            return new KeyValuePair<JsonObj, string>(obj, json);
        }

        /// <summary>Polish titles for some finding kinds.</summary>
        public static readonly Dictionary<string, string> KindTitles = new Dictionary<string, string> {
            { "exe_deleted_recent", "Usunięty program" }, { "unsigned_recent", "Program bez podpisu" },
            { "game_dll", "Obca biblioteka w grze" }, { "java_attach", "Dołączenie do Javy" },
            { "mem_pe_private", "Biblioteka bez pliku w grze" }, { "mem_hidden_module", "Ukryta biblioteka w grze" },
        };
    }
}
