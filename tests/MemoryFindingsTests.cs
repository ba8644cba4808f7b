/*
 * Builds a MemoryResult by hand and passes it through MemoryFindings.Add to check each finding
 * produced. It then checks the one-line summary that Note builds from the same result's limit
 * flags. Add combines the section, target, pattern set and three delegates: device-path mapping,
 * file description and hash.
 */
using System.Collections.Generic;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class MemoryFindingsTests
    {
        [Fact]
        public void AddTurnsResultIntoFindingsAndNoteTellsLimits()
        {
            var pe = new byte[0x80];
            // A minimal PE header: e_lfanew at 0x3C points to the PE signature at 0x40, and
            // machine 0x8664 at 0x44 means x64.
            pe[0] = (byte)'M'; pe[1] = (byte)'Z'; pe[0x3C] = 0x40; pe[0x40] = (byte)'P'; pe[0x41] = (byte)'E';
            // The 0x20 high byte of Characteristics sets the DLL flag, and optional-header magic
            // 0x20B marks PE32+. The section count and sizes stay zero, which explains "sekcji: 0"
            // in the detail.
            pe[0x44] = 0x64; pe[0x45] = 0x86; pe[0x57] = 0x20; pe[0x58] = 0x0B; pe[0x59] = 2;
            var r = new MemoryResult { LimitBytes = true, WalkCut = true, ModulesUnavailable = true };
            r.PrivatePe.Add(new PrivatePe { AllocBase = 0x10000, Header = 0x11000, ExecProtect = 0x20, Pe = PeHeader.Parse(pe, pe.Length) });
            r.Hidden.Add(new HiddenImage { AllocBase = 0x20000, DevicePath = @"\D\Users\e.dll" });
            // No AllocBase, and once mapped the path falls under the Windows folder given to Add
            // (matched case-insensitively). It therefore produces no finding and is only counted
            // in SystemImages.
            r.Hidden.Add(new HiddenImage { DevicePath = @"\D\WINDOWS\s.dll" });
            r.Strings[1] = new StringHit { Ascii = 2, First = 0x30000, FirstProtect = 4 };
            // The string hit keyed 1 is reported with the KillAura entry's value, label and level.
            var pat = PatternSet.From(new List<SigEntry> { new SigEntry(), new SigEntry { Value = "KillAura", Label = "KA", Level = "cheat" } });
            var s = new Section("mem");
            var t = new MemTarget { Pid = 7, Name = "javaw.exe" };
            // The mapping delegate rewrites the \D prefix to C:. The description "opis" ends the
            // hidden-module detail, and the hash "ab" becomes its Sha256.
            MemoryFindings.Add(s, t, r, pat, @"C:\Windows", d => d.Replace(@"\D", "C:"), f => "opis", f => "ab");
            // Three findings: the private PE, the hidden image under Users, and the string; the
            // image in the Windows folder is left out.
            Assert.Equal(3, s.Items.Count);
            Finding p = s.Items[0], h = s.Items[1], m = s.Items[2];
            Assert.Equal("mem_pe_private 0x10000 suspicious", p.Kind + " " + p.Name + " " + p.Level);
            Assert.Contains("DLL x64, sekcji: 0; alokacja 0 B (nagłówek pod 0x11000), regionów wykonywalnych: 0, ochrona RX", p.Detail);
            Assert.Equal(@"mem_hidden_module e.dll C:\Users\e.dll ab", h.Kind + " " + h.Name + " " + h.Raw + " " + h.Sha256);
            Assert.EndsWith("0x20000, 0 B, regionów wykonywalnych: 0; opis", h.Detail);
            Assert.Equal("mem_string KillAura KA cheat", m.Kind + " " + m.Name + " " + m.Label + " " + m.Level);
            // FirstProtect 4 is PAGE_READWRITE and is printed as RW.
            Assert.EndsWith("– ASCII ×2; pierwszy pod 0x30000, pamięć prywatna, ochrona RW", m.Detail);
            Assert.Equal(1, r.SystemImages);
            // The byte limit of 1024 is printed as 1 KB, and each set flag adds its own clause in
            // order: bytes, walk cut, modules unavailable, then the system-image count.
            Assert.Equal("javaw.exe (PID 7): regionów 0, prywatnej 0 B, przeczytano 0 B (limit 1 KB) - teksty częściowo, " +
                "przegląd regionów przerwany - wyniki częściowe, lista bibliotek niedostępna - bez szukania ukrytych, " +
                "obrazy z folderu Windows spoza listy: 1", MemoryFindings.Note(t, r, 1, 1024));
            // Switching from the byte limit to the time limit replaces "(limit 1 KB)" with the
            // time-limit wording.
            r.LimitBytes = false; r.LimitTime = true;
            Assert.Contains("przeczytano 0 B (limit czasu) - teksty", MemoryFindings.Note(t, r, 1, 1024));
            // With 0 as the third argument, the clause about bytes read disappears entirely.
            Assert.DoesNotContain("przeczytano", MemoryFindings.Note(t, r, 0, 1024));
        }
    }
}
