/*
 * Tests the memory scanner against a fake process. StreamMatcher must find patterns that straddle
 * two adjacent chunks, in both ASCII and UTF-16. PeHeader must parse a built header and refuse
 * truncated reads. MemoryScan.Run must walk regions and report three things: a private PE image, a
 * mapped image missing from the module list, and a string in private memory. FakeMemory implements
 * IProcessMemory from plain collections, and its reads are zero-filled wherever no bytes were
 * supplied.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class MemoryTests
    {
        /// <summary>
        /// PAGE_EXECUTE_READ and PAGE_READWRITE protection values.
        /// </summary>
        const uint RX = 0x20, RW = 0x04;

        // A process whose regions are a list and whose bytes are a map of region base -> contents.
        sealed class FakeMemory : IProcessMemory
        {
            public readonly List<MemRegion> List = new List<MemRegion>();
            public readonly Dictionary<ulong, byte[]> Bytes = new Dictionary<ulong, byte[]>();
            /// <summary>
            /// Allocation bases that count as loaded modules; an image region not listed here is
            /// one the scanner should call hidden.
            /// </summary>
            public HashSet<ulong> Modules = new HashSet<ulong>();
            /// <summary>
            /// Mapped file name per region base; addresses not present return an empty string.
            /// </summary>
            public readonly Dictionary<ulong, string> Files = new Dictionary<ulong, string>();

            public void Add(ulong at, ulong size, uint type, uint protect, byte[] data = null)
            {
                // Every region is committed (MEM_COMMIT, 0x1000) and is its own allocation,
                // because AllocBase equals Base.
                List.Add(new MemRegion { Base = at, AllocBase = at, Size = size, State = 0x1000, Protect = protect, Type = type });
                if (data != null) Bytes[at] = data;
            }
            public IEnumerable<MemRegion> Regions() { return List; }
            public HashSet<ulong> ModuleBases() { return Modules; }
            public string MappedFile(ulong address) { string f; return Files.TryGetValue(address, out f) ? f : ""; }
            /// <summary>
            /// Serves a read from the first region containing the address and clamps it at that
            /// region's end, so one read never spans two regions. Bytes past the stored data, or in
            /// regions without data, read as zero, and an address outside every region returns 0.
            /// </summary>
            public int Read(ulong address, byte[] buffer, int count)
            {
                foreach (var r in List)
                {
                    if (address < r.Base || address >= r.End) continue;
                    byte[] d;
                    Bytes.TryGetValue(r.Base, out d);
                    // Example: a read of 0x4000 at 0x41000 in the region 0x40000–0x43000 is
                    // clamped to n = 0x2000, starting at off = 0x1000.
                    int n = (int)Math.Min((ulong)count, r.End - address), off = (int)(address - r.Base);
                    for (int i = 0; i < n; i++) buffer[i] = d != null && off + i < d.Length ? d[off + i] : (byte)0;
                    return n;
                }
                return 0;
            }
        }

        /// <summary>
        /// Builds a pattern set from bare values, with no label or level.
        /// </summary>
        static PatternSet Rules(params string[] values)
        {
            var list = new List<SigEntry>();
            foreach (var v in values) list.Add(new SigEntry { Value = v });
            return PatternSet.From(list);
        }

        // A 64-bit DLL header: e_lfanew 0x80, 5 sections, built 2024-03-01, SizeOfImage 0x130000.
        static byte[] PeBytes()
        {
            var b = new byte[0x200];
            b[0] = (byte)'M'; b[1] = (byte)'Z';
            BitConverter.GetBytes(0x80).CopyTo(b, 0x3C);
            // Offsets follow the PE layout: the signature at e_lfanew, machine at +4, section
            // count at +6, timestamp at +8, Characteristics at +0x16, and the optional header from
            // +0x18.
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(b, 0x80);
            BitConverter.GetBytes((ushort)0x8664).CopyTo(b, 0x84);
            BitConverter.GetBytes((ushort)5).CopyTo(b, 0x86);
            BitConverter.GetBytes(1709251200u).CopyTo(b, 0x88);
            // 0x2022 includes the DLL flag 0x2000 along with the executable-image flag 0x0002.
            BitConverter.GetBytes((ushort)0x2022).CopyTo(b, 0x96);
            BitConverter.GetBytes((ushort)0x20B).CopyTo(b, 0x98);
            // SizeOfImage sits 56 bytes into the PE32+ optional header. 0x130000 is 1,245,184
            // bytes, about 1.19 MB, which Describe shows as "1.2 MB".
            BitConverter.GetBytes(0x130000u).CopyTo(b, 0x98 + 56);
            return b;
        }

        /// <summary>
        /// A single matcher sees every chunk, so its state carries from one chunk to the next. Each
        /// hit is recorded as encoding@hex start address.
        /// </summary>
        static List<string> Feed(PatternSet set, params object[] chunks)   // address, bytes, address, bytes...
        {
            var found = new List<string>();
            var m = new StreamMatcher(set);
            for (int i = 0; i < chunks.Length; i += 2)
            {
                var b = (byte[])chunks[i + 1];
                m.Feed((ulong)chunks[i], b, b.Length, (p, at) => found.Add(set.Patterns[p].Encoding + "@" + Mem.Hex(at)));
            }
            return found;
        }

        [Fact]
        public void StreamMatcherFindsStringCutBetweenAdjacentChunks()
        {
            var set = Rules("KillAuraModule");
            byte[] a = Encoding.ASCII.GetBytes("..KillAura"), u = Encoding.Unicode.GetBytes("..KillAuraModule..");

            // "..KillAura" fills 0x1000–0x1009 and "Module" starts right after it at 0x100A. The
            // hit is reported at its true start, 0x1002, inside the first chunk.
            Assert.Equal(new[] { "ASCII@0x1002" }, Feed(set, 0x1000UL, a, 0x100AUL, Encoding.ASCII.GetBytes("Module")));
            // Cut in the middle of a UTF-16 character.
            Assert.Equal(new[] { "UTF-16@0x2004" }, Feed(set, 0x2000UL, Sub(u, 0, 11), 0x200BUL, Sub(u, 11, u.Length - 11)));
            // The second chunk does not follow the first (0x100A versus 0x5000), so the partial
            // match is dropped and nothing is found.
            Assert.Empty(Feed(set, 0x1000UL, a, 0x5000UL, Encoding.ASCII.GetBytes("Module")));
        }

        static byte[] Sub(byte[] b, int from, int n)
        {
            var r = new byte[n];
            Array.Copy(b, from, r, 0, n);
            return r;
        }

        [Fact]
        public void PeHeaderParsesValidAndRejectsCut()
        {
            var b = PeBytes();
            string d = PeHeader.Parse(b, b.Length).Describe();
            // "5" is the section count and "1.2 MB" is SizeOfImage; Parse's second argument is the
            // number of bytes actually read.
            foreach (var part in new[] { "DLL", "x64", "5", "1.2 MB", "2024-03-01" }) Assert.Contains(part, d);
            Assert.Null(PeHeader.Parse(b, 0x80));   // e_lfanew points past the bytes read
            Assert.Null(PeHeader.Parse(b, 0x90));   // file header cut
        }

        [Fact]
        public void RunFindsPrivatePeHiddenImageAndString()
        {
            var p = new FakeMemory();
            // Private, executable and starting with a PE header: this region should become the
            // PrivatePe finding.
            p.Add(0x10000, 0x1000, Mem.MemPrivate, RX, PeBytes());
            // An image region absent from Modules but with a mapped file: the hidden image.
            p.Add(0x20000, 0x2000, Mem.MemImage, RX);
            // An image region listed in Modules, so it must not be reported.
            p.Add(0x30000, 0x2000, Mem.MemImage, RX);
            var heap = new byte[0x3000];
            // The leading 'x' shifts the match by one: 0x40000 + 0x1800 + 1 = 0x41801.
            Encoding.ASCII.GetBytes("xAimAssistBot").CopyTo(heap, 0x1800);
            p.Add(0x40000, 0x3000, Mem.MemPrivate, RW, heap);
            p.Modules.Add(0x30000);
            p.Files[0x20000] = "\\Device\\HarddiskVolume3\\x\\hide.dll";

            // "Unrelated1" occurs nowhere, so the only string hit must come from the second rule.
            var r = MemoryScan.Run(p, Rules("Unrelated1", "AimAssistBot"), new MemoryLimits(), () => 0, 1 << 20);

            var pe = Assert.Single(r.PrivatePe);
            Assert.Equal(0x10000UL, pe.AllocBase);
            var h = Assert.Single(r.Hidden);
            Assert.Equal(0x20000UL, h.AllocBase);
            Assert.Equal("\\Device\\HarddiskVolume3\\x\\hide.dll", h.DevicePath);
            var s = Assert.Single(r.Strings);
            // Strings is keyed 1 here, which matches the second rule.
            Assert.Equal(1, s.Key);
            Assert.Equal(1, s.Value.Ascii);
            Assert.Equal(0x41801UL, s.Value.First);
        }
    }
}
