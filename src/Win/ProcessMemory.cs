/*
 * Reads another process's memory for a scanner through IProcessMemory. Open gets a handle with
 * query and VM-read rights. Regions walks the user address range region by region with
 * VirtualQueryEx, Read copies bytes out, ModuleBases lists the base addresses of loaded modules,
 * and MappedFile names the file behind an address. Every call shares the one handle, and Dispose
 * releases it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using WarpSentinel.Core;

namespace WarpSentinel.Win {
  internal sealed class ProcessMemory : IProcessMemory, IDisposable {
    private readonly SafeProcessHandle h;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400, PROCESS_VM_READ = 0x0010, LIST_MODULES_ALL = 3;
    /// <summary>
    /// Top of the 64-bit user-mode address range; the region walk stops once it gets here.
    /// </summary>
    private const ulong MaxUserAddress = 0x00007FFFFFFEFFFFUL;
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualQueryEx(SafeProcessHandle process, IntPtr address, out MEMORY_BASIC_INFORMATION64 info, IntPtr length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(SafeProcessHandle process, IntPtr address, [Out] byte[] buffer, IntPtr size, out IntPtr read);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool K32EnumProcessModulesEx(SafeProcessHandle process, [Out] IntPtr[] modules,
        int size, out int needed, uint filter);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int K32GetMappedFileNameW(SafeProcessHandle process, IntPtr address,
                                                    StringBuilder name, int size);
    /// <summary>
    /// Mirrors the 64-bit native layout, including the two alignment fields, so VirtualQueryEx
    /// fills it at the right offsets.
    /// </summary>
    private struct MEMORY_BASIC_INFORMATION64 {
      public ulong BaseAddress, AllocationBase; public uint AllocationProtect, Alignment1;
      public ulong RegionSize; public uint State, Protect, Type, Alignment2;
    }
    private ProcessMemory(SafeProcessHandle h) { this.h = h; }
    public static ProcessMemory Open(int pid, out int error) {
      error = 0;
      // -1 marks a 32-bit host rather than a Win32 error, because the structures and address casts
      // here assume 8-byte pointers.
      if (IntPtr.Size != 8) { error = -1; return null; }
      var h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
      if (h == null || h.IsInvalid) { error = Marshal.GetLastWin32Error(); h?.Dispose(); return null; }
      return new ProcessMemory(h);
    }
    /// <summary>
    /// A lazy iterator, so the handle must stay open for as long as the enumeration runs; a failed
    /// query simply ends the sequence.
    /// </summary>
    public IEnumerable<MemRegion> Regions() {
      ulong addr = 0; var size = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION64));
      while (addr < MaxUserAddress) {
        MEMORY_BASIC_INFORMATION64 mbi;
        if (VirtualQueryEx(h, (IntPtr)(long)addr, out mbi, (IntPtr)size) == IntPtr.Zero) yield break;
        yield return new MemRegion { Base = mbi.BaseAddress, AllocBase = mbi.AllocationBase,
          Size = mbi.RegionSize, State = mbi.State, Protect = mbi.Protect, Type = mbi.Type };
        ulong next = mbi.BaseAddress + mbi.RegionSize;
        // A zero-sized region, or a next address that wraps around or fails to advance, would loop
        // forever.
        if (mbi.RegionSize == 0 || next <= addr) yield break;
        addr = next;
      }
    }
    public int Read(ulong address, byte[] buffer, int count) {
      if (count <= 0) return 0;
      IntPtr read;
      // The return value is ignored; the byte count reported in read decides the result, so a
      // partial read returns the bytes copied and a failed read usually returns 0.
      ReadProcessMemory(h, (IntPtr)(long)address, buffer, (IntPtr)count, out read);
      long n = read.ToInt64();
      return n < 0 ? 0 : (int)Math.Min(n, (long)count);
    }
    public HashSet<ulong> ModuleBases() {
      // Starts with 1024 slots and grows to the size reported plus 64 when the list does not fit.
      // For example, 9000 bytes needed on 64-bit gives 1189 slots. After three attempts that are
      // all too small it returns null.
      var modules = new IntPtr[1024];
      for (int attempt = 0; attempt < 3; attempt++) {
        int bytes = modules.Length * IntPtr.Size, needed;
        if (!K32EnumProcessModulesEx(h, modules, bytes, out needed, LIST_MODULES_ALL)) return null;
        if (needed > bytes) { modules = new IntPtr[needed / IntPtr.Size + 64]; continue; }
        var set = new HashSet<ulong>();
        for (int i = 0; i < needed / IntPtr.Size; i++) set.Add((ulong)modules[i].ToInt64());
        return set;
      }
      return null;
    }
    public string MappedFile(ulong address) {
      var name = new StringBuilder(1024);
      int n = K32GetMappedFileNameW(h, (IntPtr)(long)address, name, name.Capacity);
      // n is capped at the builder's length before slicing; 0 means no file is mapped at that
      // address, and the name comes back as a device path.
      return n > 0 ? name.ToString(0, Math.Min(n, name.Length)) : "";
    }
    public void Dispose() { h.Dispose(); }
  }
}
