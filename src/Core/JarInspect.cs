/*
 * Reads a .jar (zip) file or stream and collects the mod ids from loader description files, every
 * directory path in the archive, whether any loader description was seen, and whether the
 * top-level manifest declares a Java agent. ReadFile and ReadStream create a JarInfo and hand it
 * to ReadZip. ReadZip walks the entries once and goes one level into jars stored under
 * META-INF/jars/ or META-INF/jarjar/, adding what it finds there to the same JarInfo. Hits matches
 * a JarInfo against a SignatureSet, Merge folds those hits into one Finding, and DeepModDetail
 * turns a JarInfo into a short text. Read failures are stored in Error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace WarpSentinel.Core
{
    // Co udało się odczytać z pliku .jar: id modów, katalogi, opis moda i nagłówki agenta Javy.
    public sealed class JarInfo
    {
        /// <summary>
        /// Ids are trimmed, lower-cased and kept once each, in the order they were found (see
        /// AddModId).
        /// </summary>
        public readonly List<string> ModIds = new List<string>();
        /// <summary>
        /// Holds every directory prefix ending in '/', compared case-insensitively; for example, an
        /// entry "a/b/C.class" adds "a/" and "a/b/".
        /// </summary>
        public readonly HashSet<string> Dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set when any known loader descriptor or manifest header is present, even if no id could
        /// be read from it.
        /// </summary>
        public bool HasMeta;
        public bool Agent;
        /// <summary>
        /// Null on success; otherwise "cloud", "too_big", the exception message, or "error" when
        /// that message is empty.
        /// </summary>
        public string Error;
        /// <summary>
        /// Shared with the nested jars, so it counts outer and inner entries together against
        /// MaxEntries.
        /// </summary>
        public int Entries;
        public bool Truncated;
    }

    /// <summary>
    /// One signature match; Merge checks Level against "cheat" and takes Label and Kind from the
    /// first hit that has them.
    /// </summary>
    public sealed class JarHit
    {
        public string SigKind = "";
        public string Kind = "";
        public string Label = "";
        public string Level = "";
        public string Detail = "";
    }

    public static class JarInspector
    {
        // Większych plików się nie otwiera; po MaxEntries wpisach odczyt jest przerywany.
        public const long MaxBytes = 128 * 1024 * 1024;
        private const int MaxEntries = 120000;
        /// <summary>
        /// Nested jars are copied whole into memory, so any jar over 16 MiB uncompressed is
        /// skipped.
        /// </summary>
        private const long NestedMax = 16L * 1024 * 1024;

        /// <summary>
        /// Fallback used by JsonId: it takes the first "id": "..." pair anywhere in the text.
        /// </summary>
        private static readonly Regex IdField = new Regex("\"id\"\\s*:\\s*\"([^\"]+)\"");
        /// <summary>
        /// Matches both "[table]" and "[[array]]" headers and captures the trimmed name; "[[mods]]"
        /// yields "mods".
        /// </summary>
        private static readonly Regex TomlHeader = new Regex(@"^\s*\[\[?\s*([^\]]+?)\s*\]\]?");
        private static readonly Regex TomlModId = new Regex("^\\s*modId\\s*=\\s*\"([^\"]+)\"");
        private static readonly Regex McmodId = new Regex("\"modid\"\\s*:\\s*\"([^\"]+)\"");
        private static readonly Regex AgentHeader = new Regex(
            "^(Premain-Class|Agent-Class|Launcher-Agent-Class)\\s*:", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex MetaHeader = new Regex(
            "^(FMLCorePlugin|TweakClass|MixinConfigs|FMLModType)\\s*:", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        /// <summary>
        /// The cloudOnly check runs before the file is touched, and the size check runs before it
        /// is opened. FileShare ReadWrite|Delete lets the file be read while other processes hold
        /// it open for writing or deletion.
        /// </summary>
        public static JarInfo ReadFile(string path, Func<string, bool> cloudOnly, long maxBytes = MaxBytes)
        {
            var info = new JarInfo();
            try
            {
                if (cloudOnly != null && cloudOnly(path)) { info.Error = "cloud"; return info; }
                if (new FileInfo(path).Length > maxBytes) { info.Error = "too_big"; return info; }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    ReadZip(zip, info, 0);
            }
            catch (Exception e) { info.Error = string.IsNullOrEmpty(e.Message) ? "error" : e.Message; }
            return info;
        }

        // Odczyt z podanego strumienia; strumień zostaje otwarty.
        public static JarInfo ReadStream(Stream s)
        {
            var info = new JarInfo();
            try { using (var zip = new ZipArchive(s, ZipArchiveMode.Read, true)) ReadZip(zip, info, 0); }
            catch (Exception e) { info.Error = string.IsNullOrEmpty(e.Message) ? "error" : e.Message; }
            return info;
        }

        private static string ReadText(ZipArchiveEntry e, int max = 256 * 1024)
        {
            // Length is the uncompressed size. Oversized or unreadable entries give "", so the
            // parsers simply find no id.
            if (e.Length > max) return "";
            try { using (var r = new StreamReader(e.Open(), System.Text.Encoding.UTF8)) return r.ReadToEnd(); }
            catch (Exception) { return ""; }
        }

        private static void AddModId(JarInfo info, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Normalising here makes " MyMod " and "mymod" one id, which matches the lower-case
            // lookup in Hits.
            id = id.Trim().ToLowerInvariant();
            if (id.Length > 0 && !info.ModIds.Contains(id)) info.ModIds.Add(id);
        }

        /// <summary>
        /// Parses the JSON, optionally goes into the outer object (for example "quilt_loader"), and
        /// reads its "id". If the parse fails with FormatException or no id comes out, the regex
        /// fallback is used instead.
        /// </summary>
        private static string JsonId(string text, string outer)
        {
            string modId = null;
            try
            {
                object doc = Json.Parse(text);
                if (outer != null) doc = Json.Field(doc, outer);
                modId = Json.Str(doc, "id");
            }
            catch (FormatException) { }
            if (string.IsNullOrEmpty(modId))
            {
                Match m = IdField.Match(text);
                if (m.Success) modId = m.Groups[1].Value;
            }
            return modId;
        }

        public static void ReadZip(ZipArchive zip, JarInfo info, int depth)
        {
            foreach (var e in zip.Entries)
            {
                info.Entries++;
                // Checked after counting, so entry number MaxEntries+1 is not processed. A nested
                // walk that returns here leaves the outer loop to hit the same limit on its next
                // entry.
                if (info.Entries > MaxEntries) { info.Truncated = true; return; }

                string name = e.FullName;
                int slash = name.LastIndexOf('/');
                // A slash at index 0 or no slash means the entry has no directory to record.
                // Ancestors are added only when the directory is new, because an existing one
                // already had its ancestors added. For "a/b/c/", i=1 adds "a/", i=3 adds "a/b/",
                // and i=5 stops at the trailing slash.
                if (slash > 0)
                {
                    string dir = name.Substring(0, slash + 1);
                    if (info.Dirs.Add(dir))
                        for (int i = dir.IndexOf('/'); i > 0 && i < dir.Length - 1; i = dir.IndexOf('/', i + 1))
                            info.Dirs.Add(dir.Substring(0, i + 1));
                }

                // Descriptors are matched by their full lower-cased path, so they count only at
                // the archive root.
                string low = name.ToLowerInvariant();
                if (low == "fabric.mod.json") { info.HasMeta = true; AddModId(info, JsonId(ReadText(e), null)); continue; }
                if (low == "quilt.mod.json") { info.HasMeta = true; AddModId(info, JsonId(ReadText(e), "quilt_loader")); continue; }
                if (low == "meta-inf/mods.toml" || low == "meta-inf/neoforge.mods.toml")
                {
                    info.HasMeta = true;
                    // Only modId lines under a "mods" header are taken. Under
                    // "[[dependencies.examplemod]]" the section becomes "dependencies.examplemod",
                    // so a modId = "forge" line there is ignored.
                    string section = "";
                    foreach (string line in ReadText(e).Split('\n'))
                    {
                        Match m = TomlHeader.Match(line);
                        if (m.Success) { section = m.Groups[1].Value.Trim().ToLowerInvariant(); continue; }
                        if (section != "mods") continue;
                        Match id = TomlModId.Match(line);
                        if (id.Success) AddModId(info, id.Groups[1].Value);
                    }
                    continue;
                }
                if (low == "mcmod.info")
                {
                    info.HasMeta = true;
                    string text = ReadText(e);
                    // Takes every "modid" match, so a file listing several mods adds all of them.
                    foreach (Match m in McmodId.Matches(text)) AddModId(info, m.Groups[1].Value);
                    continue;
                }
                if (low == "litemod.json" || low == "riftmod.json") { info.HasMeta = true; continue; }
                // Read only at depth 0, so agent headers in bundled libraries do not mark the
                // outer jar.
                if (low == "meta-inf/manifest.mf" && depth == 0)
                {
                    string text = ReadText(e, 64 * 1024);
                    if (AgentHeader.IsMatch(text)) info.Agent = true;
                    if (MetaHeader.IsMatch(text)) info.HasMeta = true;
                    continue;
                }

                // Only the top level recurses, and only into .jar files under these two
                // directories; depth 1 never goes deeper.
                if (depth > 0 || !low.EndsWith(".jar", StringComparison.Ordinal)) continue;
                if (!low.StartsWith("meta-inf/jars/", StringComparison.Ordinal) &&
                    !low.StartsWith("meta-inf/jarjar/", StringComparison.Ordinal)) continue;
                if (e.Length > NestedMax) continue;
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        // The entry is copied into memory and rewound before it is opened as an
                        // archive. A broken nested jar is swallowed by the catch below, and
                        // anything already added to info is kept.
                        using (Stream inner = e.Open()) inner.CopyTo(ms);
                        ms.Position = 0;
                        using (var z = new ZipArchive(ms, ZipArchiveMode.Read, true))
                            ReadZip(z, info, 1);
                    }
                }
                catch (Exception) { }
            }
        }

        // Trafienia sygnatur dla jednego pliku .jar: id modów, pakiety, skrót i nazwa pliku.
        public static List<JarHit> Hits(SignatureSet sig, JarInfo info, string fileName, string sha)
        {
            // The order is mod ids, then directory packages, then SHA-256, then file name; Merge
            // depends on this order for label and kind. A package Value must end in '/' to match
            // Dirs.
            var hits = new List<JarHit>();
            foreach (string modId in info.ModIds)
            {
                SigEntry e;
                if (sig.ModIds.TryGetValue(modId, out e))
                    hits.Add(new JarHit { SigKind = "mod_id", Kind = "mod",
                        Label = e.Label, Level = e.Level, Detail = "id moda: " + modId });
            }
            foreach (SigEntry e in sig.Packages)
                if (info.Dirs.Contains(e.Value))
                    hits.Add(new JarHit { SigKind = "package", Kind = "jar_package",
                        Label = e.Label, Level = e.Level, Detail = "pakiet: " + e.Value });
            SigEntry bySha;
            if (!string.IsNullOrEmpty(sha) && sig.Sha256.TryGetValue(sha, out bySha))
                hits.Add(new JarHit { SigKind = "sha256", Kind = "jar_sha256",
                    Label = bySha.Label, Level = bySha.Level, Detail = "skrót pliku z listy zespołu" });
            NameHit name = sig.FindName(fileName);
            if (name != null)
                hits.Add(new JarHit { SigKind = name.SigKind, Kind = "file",
                    Label = name.Label, Level = name.Level, Detail = "nazwa pliku" });
            return hits;
        }

        /// <summary>
        /// Level starts as "suspicious" and becomes "cheat" at the first cheat hit, whose label
        /// replaces any earlier one. Otherwise the label comes from the first non-empty one. Kind
        /// comes from the first hit, and sig from the last hit that is not file_name or process.
        /// For hits (mod_id suspicious "A", package cheat "B", file_name), the result is level
        /// cheat, label B, kind mod, sig package. Empty hits give kind "" and sig "file_name".
        /// </summary>
        public static Finding Merge(List<JarHit> hits, string name, string raw, string where,
            string sha, string prefix, long? time)
        {
            string level = "suspicious", label = "", kind = "", sig = "file_name";
            var details = new List<string>();
            if (!string.IsNullOrEmpty(prefix)) details.Add(prefix);
            foreach (var h in hits)
            {
                if (h.Level == "cheat" && level != "cheat") { level = "cheat"; label = h.Label; }
                if (string.IsNullOrEmpty(label)) label = h.Label;
                if (string.IsNullOrEmpty(kind)) kind = h.Kind;
                if (h.SigKind != "file_name" && h.SigKind != "process") sig = h.SigKind;
                if (!details.Contains(h.Detail)) details.Add(h.Detail);
            }
            return new Finding { Kind = kind, Name = name, Raw = raw, Detail = string.Join("; ", details),
                Label = label, Level = level, Where = where, Sha256 = sha ?? "", Sig = sig, Time = time };
        }

        // Krótki opis zawartości pliku .jar do szczegółów znaleziska.
        public static string DeepModDetail(JarInfo info)
        {
            string d;
            if (info.Error == "too_big" || info.Error == "cloud") d = "duży plik albo tylko w chmurze - zawartości nie czytano";
            else if (info.Error != null) d = "pliku nie da się odczytać jako .jar";
            else if (info.ModIds.Count > 0)
            {
                // Only the first 12 ids are shown, to keep the detail short.
                var ids = info.ModIds.Count > 12 ? info.ModIds.GetRange(0, 12) : info.ModIds;
                d = "id: " + string.Join(", ", ids);
            }
            else d = info.HasMeta ? "opis moda bez id" : "bez opisu moda";
            // Appended after any branch, including an error branch, if the manifest was read
            // before the failure.
            if (info.Agent) d += "; agent Javy (Premain-Class)";
            return d;
        }
    }
}
