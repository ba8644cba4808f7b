using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WarpSentinel.Core
{
    /// <summary>One catalog item: value, what to display, and level for a match ("suspicious" if absent).</summary>
    public sealed class SigEntry
    {
        public Regex Regex; // compiled at load for fileNames (RegexOptions.IgnoreCase)
        public string Value = "";
        public string Label = "";
        public string Level = "suspicious";
    }

    /// <summary>What FindName matched: its kind, such as a fileName or process, and the level.</summary>
    public sealed class NameHit
    {
        public string SigKind = "";
        public string Label = "";
        public string Level = "";
        public string Value = "";
    }

    /// <summary>
    /// Signature catalog parsed from JSON: mod ids, packages, file name patterns, process names, SHA-256 hashes and memory strings.
    /// </summary>
    public sealed class SignatureSet
    {
        public string Version = "";
        public bool MemoryScan;    // memory scan allowed by the catalog
        public int Total;
        public int Invalid;        // entries that were not applied (a regex that fails to compile)

        public readonly Dictionary<string, SigEntry> ModIds = new Dictionary<string, SigEntry>(StringComparer.Ordinal);
        public readonly List<SigEntry> Packages = new List<SigEntry>();      // slash form, value ends with '/'
        public readonly List<SigEntry> FileNames = new List<SigEntry>();     // compiled
        public readonly Dictionary<string, SigEntry> Processes = new Dictionary<string, SigEntry>(StringComparer.Ordinal); // ".exe" stripped, lowercase
        public readonly Dictionary<string, SigEntry> Sha256 = new Dictionary<string, SigEntry>(StringComparer.Ordinal);    // lowercase
        public readonly List<SigEntry> Strings = new List<SigEntry>();       // memoryStrings (needs memoryScan)

        /// <summary>A lowercase hex SHA-256.</summary>
        private static readonly Regex HexSha = new Regex("^[0-9a-f]{64}$");

        /// <summary>memoryStrings shorter than 6 characters can appear coincidentally in unrelated memory (an English word).</summary>
        public const int MinStringLength = 6;

        private static SigEntry Entry(object e)
        {
            var level = Json.Str(e, "level");
            if (level != "cheat") level = "suspicious";
            var value = (Json.Str(e, "value") ?? "").Trim();
            var label = Json.Str(e, "label");
            if (string.IsNullOrEmpty(label)) label = Json.Str(e, "value") ?? "";
            return new SigEntry { Value = value, Label = label, Level = level };
        }

        private static bool Usable(object e)
        {
            return e is JsonObj && !string.IsNullOrEmpty(Json.Str(e, "value"));
        }

        public static SignatureSet FromJson(object raw)
        {
            bool memoryScan = Json.Field(raw, "memoryScan") is bool b && b;
            var nested = Json.Field(raw, "signatures") as JsonObj;
            if (nested != null) raw = nested;
            var s = new SignatureSet { Version = Json.Str(raw, "version") ?? "", MemoryScan = memoryScan };

            foreach (var e in Json.Arr(raw, "modIds"))
            {
                if (!Usable(e)) continue;
                var en = Entry(e);
                var key = en.Value.ToLowerInvariant();
                if (!s.ModIds.ContainsKey(key)) { s.ModIds[key] = en; s.Total++; }
            }
            foreach (var e in Json.Arr(raw, "packages"))
            {
                if (!Usable(e)) continue;
                var en = Entry(e);
                var pkg = en.Value.Replace('.', '/').Replace('\\', '/');
                if (!pkg.EndsWith("/", StringComparison.Ordinal)) pkg += "/";
                // at least two real segments before the slash (internal/top/), or startsWith would match anything from internal/ on
                int segments = 0;
                foreach (var p in pkg.Split('/')) if (p.Length > 0) segments++;
                if (segments < 2) { s.Invalid++; continue; }
                en.Value = pkg;
                s.Packages.Add(en);
                s.Total++;
            }
            foreach (var e in Json.Arr(raw, "fileNames"))
            {
                if (!Usable(e)) continue;
                var en = Entry(e);
                try
                {
                    en.Regex = new Regex(en.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
                    s.FileNames.Add(en);
                    s.Total++;
                }
                catch (ArgumentException) { s.Invalid++; }
            }
            foreach (var e in Json.Arr(raw, "processes"))
            {
                if (!Usable(e)) continue;
                var en = Entry(e);
                var key = en.Value.ToLowerInvariant();
                if (key.EndsWith(".exe", StringComparison.Ordinal)) key = key.Substring(0, key.Length - 4);
                if (!s.Processes.ContainsKey(key)) { s.Processes[key] = en; s.Total++; }
            }
            foreach (var e in Json.Arr(raw, "sha256"))
            {
                if (!Usable(e)) continue;
                var en = Entry(e);
                var key = en.Value.ToLowerInvariant();
                if (!HexSha.IsMatch(key)) { s.Invalid++; continue; }
                if (!s.Sha256.ContainsKey(key)) { s.Sha256[key] = en; s.Total++; }
            }
            var seenStrings = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in Json.Arr(raw, "strings"))
            {
                if (!Usable(e)) continue;
                var en = Entry(e);
                en.Value = Json.Str(e, "value");
                if (en.Value.Length < MinStringLength || en.Value.Length > 200) { s.Invalid++; continue; }
                if (!seenStrings.Add(en.Value)) continue;
                s.Strings.Add(en);
                s.Total++;
            }
            return s;
        }

        private static bool SafeMatch(Regex r, string text)
        {
            try { return r.IsMatch(text); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        /// <summary>
        /// The name is tested as it is and with "_" turned into a space, so a pattern written with a space also matches
        /// the underscore spelling (discord_rpc.dll, discord rpc.dll). A cheat-level hit outranks a suspicious one.
        /// </summary>
        public NameHit FindName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            NameHit hit = null;
            var spaced = fileName.Replace('_', ' ');
            foreach (var e in FileNames)
            {
                bool match = SafeMatch(e.Regex, fileName) || SafeMatch(e.Regex, spaced);
                if (!match) continue;
                if (hit == null || (e.Level == "cheat" && hit.Level != "cheat"))
                    hit = new NameHit { SigKind = "file_name", Label = e.Label, Level = e.Level, Value = e.Value };
            }
            var lowered = fileName.ToLowerInvariant();
            if (lowered.EndsWith(".exe", StringComparison.Ordinal))
            {
                var key = lowered.Substring(0, lowered.Length - 4);
                SigEntry e;
                if (Processes.TryGetValue(key, out e))
                    if (hit == null || (e.Level == "cheat" && hit.Level != "cheat"))
                        hit = new NameHit { SigKind = "process", Label = e.Label, Level = e.Level, Value = e.Value };
            }
            return hit;
        }

        /// <summary>className in slash form (dots converted), prefix on a package boundary.</summary>
        public SigEntry FindPackage(string className)
        {
            if (string.IsNullOrEmpty(className)) return null;
            var cls = className.Replace('.', '/');
            foreach (var e in Packages)
                if (cls.StartsWith(e.Value, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }
    }
}
