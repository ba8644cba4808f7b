/*
 * Turns one process's memory-scan result into report findings and a section note. MemTarget
 * supplies the process label that starts every detail. Add reports private PE headers, then hidden
 * images, then rule-string hits; path mapping, file description and hashing come in as delegates.
 * Hidden images under the Windows folder are only counted in r.SystemImages, so Add must run
 * before Note for the note to show that count.
 */
using System;
using System.Collections.Generic;

namespace WarpSentinel.Core
{
    /// <summary>One memory-scanned process, as it is named in the report.</summary>
    public sealed class MemTarget
    {
        public int Pid;
        public string Name = "";
        public bool Test;
        /// <summary>
        /// Example: Name "" with Pid 42 and Test set gives "proces (PID 42, test)".
        /// </summary>
        public string Text { get { return (Name.Length > 0 ? Name : "proces") + " (PID " + Pid + (Test ? ", test" : "") + ")"; } }
    }

    /// <summary>Turns a memory scan result into report findings.</summary>
    public static class MemoryFindings
    {
        public const string KindPrivatePe = "mem_pe_private";
        public const string KindHidden = "mem_hidden_module";
        public const string KindString = "mem_string";

        public static void Add(Section s, MemTarget t, MemoryResult r, PatternSet patterns, string winRoot, Func<string, string> dosPath, Func<string, string> describeFile, Func<string, string> sha)
        {
            foreach (var pp in r.PrivatePe)
            {
                // The header address is shown only when the header was found past the allocation
                // base.
                string where = pp.Header == pp.AllocBase ? "" : " (nagłówek pod " + Mem.Hex(pp.Header) + ")";
                s.Add(new Finding
                {
                    Kind = KindPrivatePe, Name = Mem.Hex(pp.AllocBase), Level = "suspicious", Where = "minecraft", Sig = "generic",
                    Detail = t.Text + ": kod wykonywalny w pamięci prywatnej z nagłówkiem PE – biblioteka bez pliku, spoza listy bibliotek procesu; " + pp.Pe.Describe() + "; alokacja " + Mem.SizeText(pp.Committed) + where + ", regionów wykonywalnych: " + pp.ExecRegions + ", ochrona " + Mem.ProtectText(pp.ExecProtect),
                });
            }
            foreach (var h in r.Hidden)
            {
                // A null mapping becomes "", which makes the finding fall back to the allocation
                // address for its name and leave the hash empty.
                string dos = dosPath(h.DevicePath) ?? "";
                // An empty winRoot turns this filter off; otherwise any path with that prefix is
                // counted and not reported.
                if (winRoot.Length > 0 && dos.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase)) { r.SystemImages++; continue; }
                string fileText = dos.Length > 0 ? describeFile(dos) : "pliku nie da się ustalić";
                s.Add(new Finding
                {
                    Kind = KindHidden, Name = dos.Length > 0 ? PathText.Leaf(dos) : Mem.Hex(h.AllocBase), Raw = dos,
                    Level = "suspicious", Where = "minecraft", Sig = "generic", Sha256 = dos.Length > 0 ? (sha(dos) ?? "") : "",
                    Detail = t.Text + ": obraz pliku z kodem wykonywalnym, którego nie ma na liście bibliotek procesu (ukryta biblioteka); " + Mem.Hex(h.AllocBase) + ", " + Mem.SizeText(h.Committed) + ", regionów wykonywalnych: " + h.ExecRegions + "; " + fileText,
                });
            }
            // Sorting the keys gives a stable finding order. Each key also indexes patterns.Sigs,
            // so the same PatternSet that fed the scan must be passed here.
            var idx = new List<int>(r.Strings.Keys);
            idx.Sort();
            foreach (int i in idx)
            {
                var hit = r.Strings[i];
                var mp = patterns.Sigs[i];
                var enc = new List<string>();
                // An encoding with no matches is left out of the detail.
                if (hit.Ascii > 0) enc.Add("ASCII ×" + hit.Ascii);
                if (hit.Utf16 > 0) enc.Add("UTF-16 ×" + hit.Utf16);
                // Section.Add keys on kind, name and raw path, so the same rule string from a
                // second process in one section is dropped.
                s.Add(new Finding
                {
                    Kind = KindString, Name = mp.Value, Label = mp.Label, Level = mp.Level, Where = "minecraft", Sig = "string",
                    Detail = t.Text + ": tekst z sygnatury w pamięci gry – " + string.Join(", ", enc) + "; pierwszy pod " + Mem.Hex(hit.First) + ", pamięć prywatna, ochrona " + Mem.ProtectText(hit.FirstProtect),
                });
            }
        }

        /// <summary>Section note for a memory-scanned process.</summary>
        public static string Note(MemTarget t, MemoryResult r, int patterns, long budget)
        {
            var parts = new List<string> { t.Text + ": regionów " + r.Regions, "prywatnej " + Mem.SizeText(r.PrivateBytes) };
            // Read-byte figures are reported only when a string pass had patterns to search.
            if (patterns > 0)
            {
                string s = "przeczytano " + Mem.SizeText(r.BytesRead);
                // The byte limit takes precedence; the time limit is named only when the byte
                // budget was not hit.
                if (r.LimitBytes) s += " (limit " + Mem.SizeText(budget) + ") - teksty częściowo";
                else if (r.LimitTime) s += " (limit czasu) - teksty częściowo";
                parts.Add(s);
            }
            if (r.WalkCut) parts.Add("przegląd regionów przerwany - wyniki częściowe");
            if (r.ModulesUnavailable) parts.Add("lista bibliotek niedostępna - bez szukania ukrytych");
            if (r.SystemImages > 0) parts.Add("obrazy z folderu Windows spoza listy: " + r.SystemImages);
            return string.Join(", ", parts);
        }
    }
}
