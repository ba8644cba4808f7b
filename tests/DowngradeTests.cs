using System.Collections.Generic;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class DowngradeTests
    {
        // trace: 1 BAM 1 day ago, 2 BAM 8 days ago, 3 Prefetch, 4 deleted in 48 h
        [Theory]
        [InlineData("file_name", "C:\\d\\vape.exe", 0, false)]
        [InlineData("process", "C:\\d\\vape.exe", 2, false)]
        [InlineData("file_name", "C:\\d\\Vape.exe", 1, true)]
        [InlineData("file_name", "C:\\d\\vape.exe", 3, true)]
        [InlineData("file_name", "C:\\d\\vape.exe", 4, true)]
        [InlineData("file_name", "C:\\mc\\vape.exe", 0, true)]
        [InlineData("mod_id", "C:\\d\\vape.exe", 0, true)]
        public void LowersOnlyUntracedNameHitsOutsideGame(string sig, string raw, int trace, bool kept)
        {
            // Levels drop to suspicious only for file_name hits outside the game roots.
            long now = TimeText.NowMs(), day = TimeText.DayMs;
            var d = new TraceData();
            // The BAM lookup is by lower-case path, so Vape.exe still matches row three.
            if (trace == 1) d.BamRuns["c:\\d\\vape.exe"] = now - day;
            // A run eight days ago is too old to keep the level.
            if (trace == 2) d.BamRuns["c:\\d\\vape.exe"] = now - 8 * day;
            if (trace == 3) d.PrefetchRuns["VAPE.EXE"] = now - day;
            if (trace == 4) d.Deleted48["vape.exe"] = now - day;
            var ctx = new ScanContext { GameRoots = { "C:\\mc\\" } };
            var s = new Section("files");
            var f = new Finding { Kind = "file", Name = "vape.exe", Raw = raw, Detail = "x", Level = "cheat", Sig = sig };
            s.Add(f);
            Downgrade.Complete(new List<Section> { s }, d, ctx.Where, now);
            Assert.Equal(kept ? "cheat" : "suspicious", f.Level);
            // A lowered finding gets Downgrade.Note appended to its detail.
            Assert.Equal(kept ? "x" : "x; " + Downgrade.Note, f.Detail);
        }
    }
}
