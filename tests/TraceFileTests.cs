/*
 * Covers two binary readers. RecycleInfo.TryParse reads recycle-bin info records in their version
 * 1 and version 2 layouts. UsnParser reads change-journal records: it skips unknown major
 * versions, stops at a record whose length runs past the buffer, and maps reason bits to a kind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class TraceFileTests
    {
        [Fact]
        public void RecycleInfoReadsBothVersions()
        {
            // A FILETIME value that TryParse must return as Unix milliseconds.
            long ft = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc(), ms;
            string p;
            var v1 = new byte[544];
            // Version 1: the version at 0, the time at 16, and a fixed path field from 24. 544 =
            // 24 + 520 bytes, room for 260 UTF-16 characters.
            v1[0] = 1;
            BitConverter.GetBytes(ft).CopyTo(v1, 16);
            Encoding.Unicode.GetBytes("C:\\a.jar").CopyTo(v1, 24);
            Assert.True(RecycleInfo.TryParse(v1, out ms, out p));
            Assert.Equal("C:\\a.jar|1704067200000", p + "|" + ms);
            var v2 = new byte[46];
            // Version 2: a path length of 9 characters (8 plus the terminator) at 24, with the
            // path from 28. 46 = 28 + 18 bytes, and the terminator is not part of the result.
            v2[0] = 2; v2[24] = 9;
            Encoding.Unicode.GetBytes("D:\\b.exe\0").CopyTo(v2, 28);
            Assert.True(RecycleInfo.TryParse(v2, out ms, out p));
            Assert.Equal("D:\\b.exe", p);
            // A buffer shorter than the 24-byte header, and a zero-filled one, are both refused.
            Assert.False(RecycleInfo.TryParse(new byte[23], out ms, out p));
            Assert.False(RecycleInfo.TryParse(new byte[40], out ms, out p));
        }

        // A USN record with FRN 11, parent 22, time 33, reason 0x200 at the offsets given, then name length/offset and name.
        static void Rec(List<byte> b, int len, int major, string name, params int[] at)
        {
            var r = new byte[len];
            BitConverter.GetBytes(len).CopyTo(r, 0);
            r[4] = (byte)major;
            for (int i = 0; i < 4; i++) BitConverter.GetBytes(new long[] { 11, 22, 33, 0x200 }[i]).CopyTo(r, at[i]);
            // Name length in bytes goes in the low 16 bits and name offset in the high 16.
            // Operator precedence makes this (len*2) | ((at[4]+4) << 16).
            BitConverter.GetBytes(name.Length * 2 | at[4] + 4 << 16).CopyTo(r, at[4]);
            Encoding.Unicode.GetBytes(name).CopyTo(r, at[4] + 4);
            b.AddRange(r);
        }

        [Fact]
        public void UsnParsesV2AndV3SkipsOthersAndStopsPastEnd()
        {
            var b = new List<byte>();
            Rec(b, 72, 2, "a.jar", 8, 16, 32, 40, 56);
            // Major version 4 is skipped without being counted.
            Rec(b, 72, 4, "x", 8, 16, 32, 40, 56);
            // Version 3 has wider file references, so parent, time, reason and name sit further
            // along than in version 2.
            Rec(b, 80, 3, "b", 8, 24, 48, 56, 72);
            Rec(b, 64, 2, "c", 8, 16, 32, 40, 56);
            var buf = b.ToArray();
            // The last record starts at 224 (72+72+80). Raising its length byte from 64 to 65
            // makes it end one byte past the buffer, so parsing stops there.
            buf[224] = 65;
            var o = new List<UsnRecord>();
            // Only the v2 "a.jar" and v3 "b" records are returned.
            Assert.Equal(2, UsnParser.Parse(buf, 0, buf.Length, o));
            foreach (var r in o) Assert.Equal("11 22 33 512", r.Frn + " " + r.ParentFrn + " " + r.TimeStamp + " " + r.Reason);
            Assert.Equal("a.jar b", o[0].Name + " " + o[1].Name);
        }

        /// <summary>
        /// 0x200 (file delete) yields "deleted" only together with the close bit 0x80000000. Alone
        /// it gives "". 0x1000, the old name of a rename, gives "renamed".
        /// </summary>
        [Theory]
        [InlineData(0x80000200u, "deleted")]
        [InlineData(0x200u, "")]
        [InlineData(0x1000u, "renamed")]
        public void UsnClassify(uint reason, string kind) => Assert.Equal(kind, UsnParser.Classify(reason));
    }
}
