/*
 * Provides file attribute checks, a cached SHA-256 hasher and a time-limited breadth-first search
 * over folders for files with chosen extensions. Find walks a queue of folders and matches each
 * file by a name substring or by its FileHasher hash. It keeps the first hits as JSON objects,
 * counts the rest, and then hashes some of the name hits. FileAttr keeps the walk off reparse
 * points and keeps hashing off cloud-only files. Its Stamp changes the hash cache key when a file
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WarpSentinel.Core
{
    // Atrybuty plików: dowiązania oraz pliki dostępne tylko w chmurze.
    public static class FileAttr
    {
        private const int RecallOnDataAccess = 0x0040_0000;
        private const int RecallOnOpen = 0x0004_0000;
        private const int Offline = 0x0000_1000;

        /// <summary>
        /// Any error counts as a reparse point, so Find skips folders whose attributes cannot be
        /// read.
        /// </summary>
        public static bool IsReparse(string dir)
        {
            try { return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Errors count as cloud-only, so both hash methods return "" rather than open a file whose
        /// attributes cannot be read.
        /// </summary>
        public static bool IsCloudOnly(string path)
        {
            try { return (File.GetAttributes(path) & (FileAttributes)(RecallOnDataAccess | RecallOnOpen | Offline)) != 0; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Returns null for an empty path, a missing file or any failure, and does not throw.
        /// </summary>
        public static long? Size(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                var info = new FileInfo(path);
                return info.Exists ? info.Length : (long?)null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Works for files and folders alike; anything else or any error gives null.
        /// </summary>
        public static long? ModifiedMs(string path)
        {
            try
            {
                if (File.Exists(path)) return TimeText.FileTimeMs(File.GetLastWriteTimeUtc(path));
                if (Directory.Exists(path)) return TimeText.FileTimeMs(Directory.GetLastWriteTimeUtc(path));
            }
            catch (Exception) { }
            return null;
        }

        // "|rozmiar|czas zapisu" pliku do kluczy pamięci podręcznej, które tracą ważność po zmianie pliku; "" gdy pliku nie da się odczytać.
        public static string Stamp(string path)
        {
            // For example, a 10-byte file gives "|10|" followed by its write time in ticks, so
            // editing the file produces a new key.
            try { var f = new FileInfo(path); return "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks; }
            catch (Exception) { return ""; }
        }
    }

    // Skrót SHA-256 pliku, z pamięcią podręczną po ścieżce, rozmiarze i czasie zapisu.
    public sealed class FileHasher
    {
        public const long Mb = 1024 * 1024;

        /// <summary>
        /// Only successful hashes are stored here, so a file that failed to hash is tried again on
        /// the next call.
        /// </summary>
        private readonly Dictionary<string, string> cache =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards cache only; hashing runs outside the lock, so two threads may hash the same file
        /// at once and both store the same value.
        /// </summary>
        private readonly object gate = new object();

        public string Sha256(string path, long maxBytes = 128 * Mb)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Lowercasing lets paths that differ only in letter case share one entry.
            string key = path.ToLowerInvariant() + FileAttr.Stamp(path);
            lock (gate) { string c; if (cache.TryGetValue(key, out c)) return c; }

            try
            {
                // Cloud-only files, files over maxBytes (128 MB by default) and any I/O error all
                // give "" and are not cached.
                if (FileAttr.IsCloudOnly(path)) return "";
                var info = new FileInfo(path);
                if (info.Length > maxBytes) return "";

                string hash;
                // ReadWrite and Delete sharing let the file be read while other processes hold it
                // open for writing or delete it.
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                using (SHA256 sha = SHA256.Create()) hash = Hex(sha.ComputeHash(s));

                lock (gate) cache[key] = hash;
                return hash;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Unlike Sha256, this method has no size limit and no cache.
        /// </summary>
        public static string Sha1(string path)
        {
            try
            {
                if (FileAttr.IsCloudOnly(path)) return "";
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                using (SHA1 sha = SHA1.Create()) return Hex(sha.ComputeHash(s));
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Produces two lowercase digits per byte, so a 32-byte SHA-256 digest becomes the 64
        /// characters that KindOf and Find compare against.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Total counts every hit, while Results holds at most maxResults of them; Status stays "done"
    /// unless Find sets "error".
    /// </summary>
    public sealed class SearchOutcome
    {
        public int Total;
        public bool Truncated;
        public string Status = "done";
        public string Note = "";
        public readonly List<JsonObj> Results = new List<JsonObj>();
    }

    // Szukanie plików o wybranych rozszerzeniach po nazwie lub po skrócie SHA-256.
    public static class FileSearch
    {
        public const int MaxResults = 200;
        public const int Seconds = 60;
        /// <summary>
        /// Find hashes only files up to 64 MB, which is half the FileHasher default.
        /// </summary>
        private const long HashMax = 64 * FileHasher.Mb;

        public static readonly HashSet<string> Extensions = new HashSet<string>(
            new[] { ".exe", ".dll", ".jar", ".zip", ".rar", ".7z", ".ahk", ".bat", ".cmd", ".ps1", ".vbs" },
            StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> SkipDirs = new HashSet<string>(
            new[] { "System Volume Information", "$Recycle.Bin" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Appends one separator, so "C:\Games" becomes "C:\Games\" and a sibling such as
        /// "C:\GamesOld" is not taken for a subfolder.
        /// </summary>
        private static string Base(string dir) { return dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar; }

        // Najpierw krótsze foldery, żeby przy zagnieżdżonych ścieżkach nie przeszukiwać dwa razy.
        public static List<string> Dedupe(IEnumerable<string> roots)
        {
            var sorted = new List<string>(roots);
            // Given "C:\Games\Mods" and "C:\Games", sorting puts "C:\Games" first, and the longer
            // path is then dropped as covered.
            sorted.Sort((a, b) => a.Length.CompareTo(b.Length));
            var keep = new List<string>();
            foreach (string r in sorted)
            {
                bool covered = false;
                foreach (string k in keep)
                    if (r.StartsWith(Base(k), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(r, k, StringComparison.OrdinalIgnoreCase)) { covered = true; break; }
                if (!covered) keep.Add(r);
            }
            return keep;
        }

        // 64 znaki szesnastkowe to skrót SHA-256, wszystko inne to nazwa.
        public static string KindOf(string phrase)
        {
            string p = (phrase ?? "").Trim();
            if (p.Length != 64) return "name";
            foreach (char c in p) if (!Uri.IsHexDigit(c)) return "name";
            return "sha256";
        }

        public static SearchOutcome Find(string kind, string phrase, string scope, IList<string> roots,
                                         Privacy p, FileHasher hasher, int maxResults = MaxResults,
                                         double seconds = Seconds)
        {
            var outcome = new SearchOutcome();
            var paths = new List<string>();   // pełne ścieżki trafień, równolegle do Results
            string needle = (phrase ?? "").Trim();
            // A hash phrase is lowercased to match Hex output, so uppercase hex input still
            // matches.
            if (kind == "sha256") needle = needle.ToLowerInvariant();
            // Find only validates scope here; the folders to search come in through roots.
            if (needle.Length == 0 || (kind != "name" && kind != "sha256") ||
                (scope != "game" && scope != "profile" && scope != "drives"))
            { outcome.Status = "error"; outcome.Note = "nieznany rodzaj zapytania"; return outcome; }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool timedOut = false; int total = 0;
            try
            {
                if (roots.Count == 0) outcome.Note = "brak folderów w tym zakresie";
                // Using a queue gives breadth-first order, so shallow folders are searched before
                // deeper ones if the timeout stops the walk.
                var work = new Queue<string>(roots);
                while (work.Count > 0)
                {
                    // The time is checked once per folder; in hash mode it is also checked before
                    // each file, because hashing is the slow step.
                    if (sw.Elapsed.TotalSeconds > seconds) { timedOut = true; break; }
                    string dir = work.Dequeue();

                    try
                    {
                        foreach (string path in Directory.EnumerateFiles(dir))
                        {
                            string name = Path.GetFileName(path);
                            int dot = name.LastIndexOf('.');
                            // Files with no dot, or with an extension outside Extensions, are
                            // skipped: "setup.EXE" passes, but "notes" and "a.txt" do not.
                            if (dot < 0 || !Extensions.Contains(name.Substring(dot))) continue;

                            bool hit; string hash = "";
                            // Name mode is a case-insensitive substring test. Hash mode needs a
                            // non-empty hash equal to needle, so unreadable or oversized files
                            // never match.
                            if (kind == "name") hit = name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                            else
                            {
                                if (sw.Elapsed.TotalSeconds > seconds) { timedOut = true; break; }
                                hash = hasher.Sha256(path, HashMax);
                                hit = hash.Length > 0 && hash == needle;
                            }
                            if (!hit) continue;

                            total++;
                            // Hits beyond maxResults still raise total, which later drives the
                            // "pokazano" note and Truncated.
                            if (outcome.Results.Count >= maxResults) continue;
                            // size starts at 0 so the key exists even if FileInfo fails below; Set
                            // then replaces it in place.
                            var r = new JsonObj {
                                { "name", Privacy.Limit(p.Protect(name), 200, false) },
                                { "path", Privacy.Limit(p.Protect(path), 300, true) },
                                { "size", (long)0 },
                            };
                            try
                            {
                                var fi = new FileInfo(path);
                                r.Set("size", fi.Length);
                                DateTime wrote = fi.LastWriteTimeUtc;
                                // A missing file reports a write time in 1601, the FILETIME zero,
                                // so modifiedAt is left out in that case.
                                if (wrote.Year > 1601) r.Add("modifiedAt", TimeText.ToMs(wrote));
                            }
                            catch (Exception) { }
                            if (hash.Length > 0) r.Add("sha256", hash);
                            outcome.Results.Add(r);
                            // paths stays index-aligned with Results because both grow only here;
                            // the later hashing pass needs the real path, not the text passed
                            // through Protect.
                            paths.Add(path);
                        }
                    }
                    catch (Exception) { }
                    // A timeout inside the file loop ends the walk before this folder's subfolders
                    // are queued.
                    if (timedOut) break;

                    try
                    {
                        foreach (string sub in Directory.EnumerateDirectories(dir))
                        {
                            // Recycle-bin and volume-information folders are never queued, and
                            // neither are reparse points, which keeps the walk from following
                            // links.
                            if (SkipDirs.Contains(Path.GetFileName(sub)) || FileAttr.IsReparse(sub)) continue;
                            work.Enqueue(sub);
                        }
                    }
                    catch (Exception) { }
                }

                // Przy szukaniu po nazwie skrót liczy się dla najwyżej 25 pierwszych trafień.
                if (kind == "name")
                {
                    int budget = 25;
                    for (int i = 0; i < outcome.Results.Count && budget > 0; i++)
                    {
                        if (sw.Elapsed.TotalSeconds > seconds) break;
                        // The budget is spent per attempt, so a file that fails to hash still uses
                        // one of the 25 slots.
                        budget--;
                        string hash = hasher.Sha256(paths[i], HashMax);
                        if (hash.Length > 0) outcome.Results[i].Set("sha256", hash);
                    }
                }
            }
            catch (Exception e) { outcome.Status = "error"; outcome.Note = "błąd: " + e.Message; }

            // Notes keep this order: any earlier note, then the shown-versus-total count, then the
            // timeout. For example, 240 hits with the default cap give "pokazano 200 z 240".
            outcome.Total = total;
            var notes = new List<string>();
            if (outcome.Note.Length > 0) notes.Add(outcome.Note);
            if (total > maxResults) notes.Add("pokazano " + maxResults + " z " + total);
            if (timedOut) notes.Add("przerwano po " + (int)seconds + " s");
            // Truncated is set for capped results and also for a timeout, even when the timeout
            // came before any cap.
            outcome.Truncated = total > maxResults || timedOut;
            // The ?? keeps Note a non-null string for ResultBody and TestBody, which add it only
            // when it is non-empty.
            outcome.Note = Privacy.Limit(p.Protect(string.Join("; ", notes)), 300, false) ?? "";
            return outcome;
        }

        /// <summary>
        /// Keys are written in this order because JsonObj keeps insertion order; note is added only
        /// when present.
        /// </summary>
        public static JsonObj ResultBody(string code, string scanId, string queryId, SearchOutcome r)
        {
            var b = new JsonObj { { "code", code }, { "scanId", scanId }, { "queryId", queryId },
                                  { "status", r.Status }, { "total", r.Total },
                                  { "truncated", r.Truncated }, { "results", r.Results } };
            if (!string.IsNullOrEmpty(r.Note)) b.Add("note", r.Note);
            return b;
        }

        /// <summary>
        /// Echoes the query in place of the code and ids, and puts results after the optional note.
        /// </summary>
        public static JsonObj TestBody(string kind, string phrase, string scope, SearchOutcome r)
        {
            var b = new JsonObj { { "kind", kind }, { "phrase", phrase }, { "scope", scope },
                                  { "status", r.Status }, { "total", r.Total },
                                  { "truncated", r.Truncated } };
            if (!string.IsNullOrEmpty(r.Note)) b.Add("note", r.Note);
            b.Add("results", r.Results);
            return b;
        }
    }
}
