/*
 * Covers the report side. BuildWithinLimit must shrink sections until the JSON fits a byte budget
 * while keeping flagged findings. Privacy must mask the user's paths and name and replace control
 * characters. Privacy.Limit must cut text with an ellipsis. TimeText.BeforeScan must choose its
 * wording by how long before the scan start a time lies.
 */
using System.Collections.Generic;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class ReportTests
    {
        static Finding F(string name, string level = "") { return new Finding { Kind = "k", Name = name, Level = level }; }

        [Fact]
        public void ReportStepsDownCapsKeepingFlaggedFindings()
        {
            var s = new Section("files");
            // Each plain name is about 196 characters, so the twenty of them alone exceed the
            // 3000-byte budget and force cuts.
            for (int i = 0; i < 20; i++) s.Add(F("plain" + i + new string('x', 190)));
            s.Add(F("s1", "suspicious")); s.Add(F("c1", "cheat")); s.Add(F("s2", "suspicious"));
            s.Add(F("c2", "cheat")); s.Add(F("s3", "suspicious"));
            var deep = new Section("deep_x");
            for (int i = 0; i < 60; i++) deep.Add(F("d" + i, i == 59 ? "cheat" : ""));
            var p = new Privacy("", "", "", "");
            // The budget counts UTF-8 bytes, and the result must still exceed 1000 bytes, so the
            // cuts must not go too far.
            string json = ReportBuilder.BuildWithinLimit(new ReportMeta(), new[] { s, deep }, p, () => 1, 3000).Value;
            Assert.InRange(ReportBuilder.Utf8Bytes(json), 1000, 3000);
            var secs = Json.Arr(Json.Parse(json), "sections");
            var names = new List<string>();
            foreach (var it in Json.Arr(secs[0], "items")) names.Add(Json.Str(it, "name"));
            // All plain findings are dropped. The kept ones are ordered cheat first, then
            // suspicious, each group in insertion order.
            Assert.Equal(new[] { "c1", "c2", "s1", "s2", "s3" }, names);
            Assert.StartsWith("pokazano 5 z 25 pozycji", Json.Str(secs[0], "note"));
            var d = Json.Arr(secs[1], "items");
            // The deep_ section is cut to 50 of its 60 items and still starts with d0, so it is
            // not reordered flag-first as the files section is.
            Assert.Equal(50, d.Count);
            Assert.Equal("d0", Json.Str(d[0], "name"));
            Assert.StartsWith("pokazano 50 z 60 pozycji", Json.Str(secs[1], "note"));
        }

        /// <summary>
        /// Matching ignores case. A profile under any Users folder, on any drive or behind a device
        /// path, collapses to %USERPROFILE%, but Public and Default stay. The user name is masked
        /// only when it stands as its own word, with "_" counting as a boundary. Tab, 0x01 and 0x7F
        /// each become a space.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Users\Jan\AppData\Local\x.log", @"%LOCALAPPDATA%\x.log")]
        [InlineData(@"c:\users\jan\appdata\roaming\.minecraft", @"%APPDATA%\.minecraft")]
        [InlineData(@"C:\Users\Jan\Desktop\a.jar", @"%USERPROFILE%\Desktop\a.jar")]
        [InlineData(@"D:\Users\Other\Downloads\b.jar", @"%USERPROFILE%\Downloads\b.jar")]
        [InlineData(@"\Device\HarddiskVolume3\Users\Ola\c.jar", @"%USERPROFILE%\c.jar")]
        [InlineData(@"C:\Users\Public\d.jar C:\Users\Default\e", @"C:\Users\Public\d.jar C:\Users\Default\e")]
        [InlineData("gracz jan_, Janek, Bojan", "gracz %USERNAME%_, Janek, Bojan")]
        [InlineData("a\tb\u0001c\u007f", "a b c ")]
        public void PrivacyMasksOwnAndOtherAccounts(string text, string masked)
        {
            // The arguments are local app data, roaming app data (its trailing backslash must not
            // matter), profile and user name, in the same order ScanJobTests uses.
            var p = new Privacy(@"C:\Users\Jan\AppData\Local", @"C:\Users\Jan\AppData\Roaming\", @"C:\Users\Jan", "Jan");
            Assert.Equal(masked, p.Protect(text));
        }

        [Fact]
        public void LimitCutsWithEllipsis()
        {
            // The ellipsis counts toward the limit: nine characters plus "…" make 10. With keepEnd
            // the result keeps three characters at the head and six at the tail.
            Assert.Equal("abcdefghi…", Privacy.Limit("abcdefghijklmnopqrst", 10));
            Assert.Equal("abc…opqrst", Privacy.Limit("abcdefghijklmnopqrst", 10, keepEnd: true));
            // Text already within the limit is returned unchanged.
            Assert.Equal("abc", Privacy.Limit("abc", 3, keepEnd: true));
        }

        /// <summary>
        /// Offsets are in milliseconds from a scan start of 1,000,000,000. +1 falls during the
        /// scan, and just under one minute before counts as just before. The time is floored, so
        /// 7,199,999 ms shows as 119 min and 10,799,999 ms as 2 h.
        /// </summary>
        [Theory]
        [InlineData(1, "w trakcie skanu")]
        [InlineData(-59999, "tuż przed skanem")]
        [InlineData(-7199999, "119 min przed skanem")]
        [InlineData(-10799999, "2 h przed skanem")]
        public void BeforeScanBranches(long offset, string text)
        {
            Assert.Equal(text, TimeText.BeforeScan(1000000000 + offset, 1000000000));
        }
    }
}
