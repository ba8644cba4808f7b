using System;
using System.Collections.Generic;
using System.Globalization;

namespace WarpSentinel.Core
{
    /// <summary>Read access to another process: its regions, their bytes, the module list and mapped file names.</summary>
    public interface IProcessMemory
    {
        IEnumerable<MemRegion> Regions();
        int Read(ulong address, byte[] buffer, int count);
        HashSet<ulong> ModuleBases();          // null when the module list cannot be read
        string MappedFile(ulong address);      // native path (\Device\...), "" when unknown
    }

    /// <summary>One region of the address space, as VirtualQueryEx describes it.</summary>
    public sealed class MemRegion
    {
        private const uint MemCommit = 0x1000;

        public ulong Base;
        public ulong AllocBase;
        public ulong Size;
        public uint State;
        public uint Protect;
        public uint Type;

        public bool Committed { get { return State == MemCommit; } }
        public ulong End { get { return Base + Size; } }
    }

    /// <summary>Region types, page protections and the texts used for them in the report.</summary>
    public static class Mem
    {
        public const uint MemPrivate = 0x20000;
        public const uint MemImage = 0x1000000;

        private const uint Guard = 0x100;
        private const uint NoAccess = 0x01;
        private const uint ReadableMask = 0xEE;    // R, RW, WC, RX, RWX, WCX
        private const uint ExecutableMask = 0xF0;  // X, RX, RWX, WCX

        public static bool IsReadable(uint protect)
        {
            return (protect & (Guard | NoAccess)) == 0 && (protect & ReadableMask) != 0;
        }

        public static bool IsExecutable(uint protect)
        {
            return (protect & ExecutableMask) != 0;
        }

        public static string Hex(ulong value)
        {
            return "0x" + value.ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>"812 B", "512 KB", "12.5 MB", "1.2 GB".</summary>
        public static string SizeText(long bytes)
        {
            if (bytes < 1024) return Math.Max(0, bytes).ToString(CultureInfo.InvariantCulture) + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes / 1024.0;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(v < 100 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + units[u];
        }

        /// <summary>"R", "RW", "WC", "X", "RX", "RWX", "WCX"; "+G" for a guard page.</summary>
        public static string ProtectText(uint protect)
        {
            string s;
            switch (protect & 0xFF)
            {
                case 0x01: s = "NA"; break;
                case 0x02: s = "R"; break;
                case 0x04: s = "RW"; break;
                case 0x08: s = "WC"; break;
                case 0x10: s = "X"; break;
                case 0x20: s = "RX"; break;
                case 0x40: s = "RWX"; break;
                case 0x80: s = "WCX"; break;
                default: s = Hex(protect & 0xFF); break;
            }
            return (protect & Guard) != 0 ? s + "+G" : s;
        }
    }

    /// <summary>The MZ/PE header fields shown for a PE image found in memory.</summary>
    public sealed class PeHeader
    {
        private ushort machine;
        private int sections;
        private uint timeStamp;
        private bool dll;
        private bool is64;
        private uint imageSize;   // 0 when it lies past the bytes read

        /// <summary>Null when the first count bytes hold no valid MZ/PE header.</summary>
        public static PeHeader Parse(byte[] buffer, int count)
        {
            if (buffer == null) return null;
            count = Math.Min(count, buffer.Length);
            if (count < 0x40 || buffer[0] != (byte)'M' || buffer[1] != (byte)'Z') return null;
            int pe = BitConverter.ToInt32(buffer, 0x3C);
            // signature (4) + file header (20) + optional header magic (2)
            if (pe < 0 || pe > count - 26) return null;
            if (buffer[pe] != (byte)'P' || buffer[pe + 1] != (byte)'E' || buffer[pe + 2] != 0 || buffer[pe + 3] != 0) return null;
            int fh = pe + 4;
            ushort magic = BitConverter.ToUInt16(buffer, fh + 20);
            if (magic != 0x10B && magic != 0x20B) return null;
            var h = new PeHeader
            {
                machine = BitConverter.ToUInt16(buffer, fh),
                sections = BitConverter.ToUInt16(buffer, fh + 2),
                timeStamp = BitConverter.ToUInt32(buffer, fh + 4),
                dll = (BitConverter.ToUInt16(buffer, fh + 18) & 0x2000) != 0,
                is64 = magic == 0x20B,
            };
            int sizeAt = fh + 20 + 56;   // SizeOfImage: same offset in PE32 and PE32+
            if (sizeAt + 4 <= count) h.imageSize = BitConverter.ToUInt32(buffer, sizeAt);
            return h;
        }

        /// <summary>E.g. "DLL x64, sekcji: 5, rozmiar obrazu 1.2 MB, kompilacja 2024-03-01".</summary>
        public string Describe()
        {
            string arch;
            switch (machine)
            {
                case 0x14C: arch = "x86"; break;
                case 0x8664: arch = "x64"; break;
                case 0xAA64: arch = "ARM64"; break;
                case 0x1C4: arch = "ARM"; break;
                default: arch = (is64 ? "64-bit" : "32-bit") + " (maszyna " + Mem.Hex(machine) + ")"; break;
            }
            string s = (dll ? "DLL " : "EXE ") + arch + ", sekcji: " + sections;
            if (imageSize > 0) s += ", rozmiar obrazu " + Mem.SizeText(imageSize);
            DateTime built = DateTimeOffset.FromUnixTimeSeconds(timeStamp).UtcDateTime;
            // Reproducible builds put a hash in the time stamp: only a plausible date is shown.
            if (built.Year >= 1995 && built <= DateTime.UtcNow.AddDays(1))
                s += ", kompilacja " + built.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return s;
        }
    }

    /// <summary>An executable private allocation with a PE header (a manually mapped library).</summary>
    public sealed class PrivatePe
    {
        public ulong AllocBase;
        public ulong Header;        // address of the header (the allocation base or an executable region in it)
        public long Committed;
        public int ExecRegions;
        public uint ExecProtect;
        public PeHeader Pe;
    }

    /// <summary>An executable MEM_IMAGE allocation that is missing from the module list.</summary>
    public sealed class HiddenImage
    {
        public ulong AllocBase;
        public long Committed;
        public int ExecRegions;
        public string DevicePath = "";
    }

    /// <summary>Limits of the memory scan (time and bytes are for all scanned processes together).</summary>
    public sealed class MemoryLimits
    {
        public int MaxRegions = 200000;
        public double MaxSeconds = 40;
        public int MaxFindings = 25;                   // per kind and process
        public int ChunkBytes = 1 << 20;
        public long MaxBytes = 256L * 1024 * 1024;     // read budget for the string search
    }
}
