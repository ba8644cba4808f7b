using System;
using System.Collections.Generic;

namespace WarpSentinel.Core
{
    /// <summary>One rule string found in process memory: match counts per encoding and the first location.</summary>
    public sealed class StringHit
    {
        public int Sig;                // index in PatternSet.Sigs
        public int Ascii;              // positions matched in the ASCII forms
        public int Utf16;              // positions matched in the UTF-16 forms
        public ulong First;
        public uint FirstProtect;
        public bool FirstExec;
    }

    public sealed class MemoryResult
    {
        public int Regions;
        public long PrivateBytes;
        public long BytesRead;
        public bool LimitBytes;
        public bool LimitTime;
        public bool WalkCut;
        public bool ModulesUnavailable;
        public int SystemImages;
        public readonly List<PrivatePe> PrivatePe = new List<PrivatePe>();
        public readonly List<HiddenImage> Hidden = new List<HiddenImage>();
        public readonly Dictionary<int, StringHit> Strings = new Dictionary<int, StringHit>();
        // The string pass stopped before it covered all the readable private regions, so a missing
        // rule string is not proof that the rule strings are absent.
        public bool StringsPartial { get { return LimitBytes || LimitTime; } }
    }

    /// <summary>
    /// Deep checks of a running game process: PE code in private memory, executable images that are
    /// missing from the module list, and rule strings in private memory.
    /// </summary>
    public static class MemoryScan
    {
        const int Page = 0x1000;

        public static MemoryResult Run(IProcessMemory p, PatternSet patterns, MemoryLimits lim, Func<double> elapsed, long bytesBudget)
        {
            // The region walk stops at the region limit, or when time runs out (checked every 1024
            // regions); the checks then work on the regions seen so far.
            var regions = new List<MemRegion>();
            bool cut = false;
            foreach (var r in p.Regions())
            {
                regions.Add(r);
                if (regions.Count >= lim.MaxRegions || ((regions.Count & 0x3FF) == 0 && elapsed() > lim.MaxSeconds)) { cut = true; break; }
            }
            return Finish(p, regions, cut, patterns, lim, elapsed, bytesBudget);
        }

        static MemoryResult Finish(IProcessMemory p, List<MemRegion> regions, bool walkCut, PatternSet patterns, MemoryLimits lim, Func<double> elapsed, long bytesBudget)
        {
            var r = new MemoryResult { Regions = regions.Count, WalkCut = walkCut };

            // Group image regions by allocation and tally private bytes.
            var byAlloc = new Dictionary<ulong, List<MemRegion>>();
            var order = new List<ulong>();
            foreach (var reg in regions)
            {
                if (!reg.Committed) continue;
                if (reg.Type == Mem.MemPrivate && Mem.IsReadable(reg.Protect)) r.PrivateBytes += (long)reg.Size;
                if (reg.Type != Mem.MemPrivate && reg.Type != Mem.MemImage) continue;
                List<MemRegion> list;
                if (!byAlloc.TryGetValue(reg.AllocBase, out list)) { byAlloc[reg.AllocBase] = list = new List<MemRegion>(); order.Add(reg.AllocBase); }
                list.Add(reg);
            }

            var buf = new byte[Page];
            var peAllocs = new HashSet<ulong>();
            var moduleBases = p.ModuleBases();
            if (moduleBases == null) r.ModulesUnavailable = true;
            // Executable image allocations that are not on the module list yet: checked again after the
            // file names are known.
            var unlisted = new List<HiddenImage>();

            foreach (ulong alloc in order)
            {
                var group = byAlloc[alloc];
                int exec = 0;
                uint protect = 0; long committed = 0;
                foreach (var reg in group)
                {
                    committed += (long)reg.Size;
                    if (Mem.IsExecutable(reg.Protect)) { exec++; if (protect == 0) protect = reg.Protect; }
                }
                if (exec == 0) continue;

                if (group[0].Type == Mem.MemPrivate)
                {
                    // Only the allocation base or an executable region is worth a header read - the
                    // runtime has thousands of RW regions.
                    var probe = new List<MemRegion>();
                    foreach (var reg in group) if (reg.Base == alloc || Mem.IsExecutable(reg.Protect)) probe.Add(reg);
                    foreach (var reg in probe)
                    {
                        if (!Mem.IsReadable(reg.Protect)) continue;
                        int n = p.Read(reg.Base, buf, (int)Math.Min((ulong)Page, reg.Size));
                        var pe = PeHeader.Parse(buf, n);
                        if (pe == null) continue;
                        if (r.PrivatePe.Count < lim.MaxFindings)
                            r.PrivatePe.Add(new PrivatePe { AllocBase = alloc, Header = reg.Base, Committed = committed, ExecRegions = exec, ExecProtect = protect, Pe = pe });
                        peAllocs.Add(alloc);   // a header already found this allocation
                        break;                 // header checked once per allocation
                    }
                }
                else if (moduleBases != null && !moduleBases.Contains(alloc))
                {
                    // MEM_IMAGE allocations are the file-backed regions of modules (data and code).
                    unlisted.Add(new HiddenImage { AllocBase = alloc, Committed = committed, ExecRegions = exec });
                }
            }
            if (unlisted.Count > 0)
            {
                // The module list is read again, so a module loaded after the walk is not reported.
                var bases2 = p.ModuleBases();
                foreach (var h in unlisted)
                {
                    if (bases2 != null && bases2.Contains(h.AllocBase)) continue;
                    h.DevicePath = p.MappedFile(h.AllocBase) ?? "";
                    if (r.Hidden.Count < lim.MaxFindings) r.Hidden.Add(h);
                }
            }

            if (patterns != null && patterns.Count > 0) SearchStrings(p, patterns, lim, elapsed, bytesBudget, regions, peAllocs, r);
            return r;
        }

        static void SearchStrings(IProcessMemory p, PatternSet patterns, MemoryLimits lim, Func<double> elapsed, long budget,
                                  List<MemRegion> regions, HashSet<ulong> peAllocs, MemoryResult r)
        {
            // Private readable regions only: heap, private PE and JVM-managed code.
            var work = new List<MemRegion>();
            foreach (var reg in regions)
                if (reg.Committed && reg.Type == Mem.MemPrivate && Mem.IsReadable(reg.Protect)) work.Add(reg);

            // Priority: allocations with a PE header first, then executable regions (JVM-managed code),
            // so a tight byte budget is spent where a rule string is most likely; ties by size.
            Func<MemRegion, int> prio = reg => peAllocs.Contains(reg.AllocBase) ? 0 : (Mem.IsExecutable(reg.Protect) ? 1 : 2);
            work.Sort((a, b) => { int c = prio(a).CompareTo(prio(b)); if (c != 0) return c; c = a.Size.CompareTo(b.Size); return c != 0 ? c : a.Base.CompareTo(b.Base); });

            var matcher = new StreamMatcher(patterns);
            var chunk = new byte[lim.ChunkBytes];
            uint curProt = 0;

            Action<int, ulong> record = (pi, addr) =>
            {
                var mp = patterns.Patterns[pi];
                StringHit h;
                if (!r.Strings.TryGetValue(mp.Sig, out h))
                    r.Strings[mp.Sig] = h = new StringHit { Sig = mp.Sig, First = addr, FirstProtect = curProt, FirstExec = Mem.IsExecutable(curProt) };
                if (mp.Encoding == "UTF-16") { if (h.Utf16 < 100000) h.Utf16++; }
                else { if (h.Ascii < 100000) h.Ascii++; }
            };

            foreach (var reg in work)
            {
                curProt = reg.Protect;
                ulong addr = reg.Base; ulong end = reg.End;
                while (addr < end)
                {
                    if (r.BytesRead >= budget) { r.LimitBytes = true; return; }
                    if (elapsed() > lim.MaxSeconds) { r.LimitTime = true; return; }
                    long want = Math.Min((long)(end - addr), (long)Math.Min((ulong)chunk.Length, (ulong)(budget - r.BytesRead)));
                    int n = p.Read(addr, chunk, (int)want);
                    if (n <= 0) break;
                    r.BytesRead += n;
                    matcher.Feed(addr, chunk, n, record);
                    addr += (ulong)n;
                    if (n < want) break;   // region shorter than asked: the next read would fail
                }
            }
        }

        /// <summary>Maps a native path (\Device\HarddiskVolumeN\...) to a drive path; unknown volumes are kept as-is.</summary>
        public static string DosPath(string devicePath, IDictionary<string, string> volumes)
        {
            if (string.IsNullOrEmpty(devicePath)) return "";
            const string prefix = "\\Device\\";
            if (!devicePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return devicePath;
            int slash = devicePath.IndexOf('\\', prefix.Length);
            if (slash < 0) return devicePath;
            string volume = devicePath.Substring(prefix.Length, slash - prefix.Length);
            string drive;
            if (volumes == null || !volumes.TryGetValue(volume, out drive)) return devicePath;
            return drive + devicePath.Substring(slash);
        }
    }
}
