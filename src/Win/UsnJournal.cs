using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using WarpSentinel.Core;

namespace WarpSentinel.Win {
  // Dziennik zmian USN jednego dysku: usunięcia i zmiany nazw plików .exe, .dll, .jar i .ahk.
  internal sealed class UsnJournal : IDisposable {
    /// <summary>
    /// Records counts the kept entries, not every record that was read.
    /// </summary>
    public sealed class ReadStats { public bool Opened, TimedOut; public int Records; }
    private const uint FSCTL_QUERY_USN_JOURNAL = 0x000900f4, FSCTL_READ_USN_JOURNAL = 0x000900bb;
    /// <summary>
    /// 1 MiB is used both as the output buffer and as its managed copy.
    /// </summary>
    private const int BufferSize = 1 << 20;
    private static readonly HashSet<string> Exts = new HashSet<string>(new[] { ".exe", ".dll", ".jar", ".ahk" });
    private readonly string drive;
    private SafeFileHandle volume;
    private long journalId, firstUsn, nextUsn;
    public UsnJournal(string drive) { this.drive = drive; }
    public bool Open() {
      // The drive must be in the "C:" form, which gives the volume path \\.\C:.
      volume = Native.CreateFile("\\\\.\\" + drive, Native.GENERIC_READ, Native.FILE_SHARE_ALL, IntPtr.Zero,
                                 Native.OPEN_EXISTING, 0, IntPtr.Zero);
      if (volume.IsInvalid) return false;
      // Only the first 24 bytes are read: the journal id, the first USN and the next USN.
      IntPtr data = Marshal.AllocHGlobal(64);
      try {
        int got;   // USN_JOURNAL_DATA: UsnJournalID, FirstUsn, NextUsn, ...
        if (!Native.DeviceIoControl(volume, FSCTL_QUERY_USN_JOURNAL, IntPtr.Zero, 0, data, 64, out got, IntPtr.Zero) || got < 24)
          return false;
        journalId = Marshal.ReadInt64(data, 0); firstUsn = Marshal.ReadInt64(data, 8); nextUsn = Marshal.ReadInt64(data, 16);
        return true;
      } finally { Marshal.FreeHGlobal(data); }
    }
    /// <summary>
    /// Reads from firstUsn up to the nextUsn captured by Open. The deadline is checked once per
    /// batch, and records older than cutoff are ignored.
    /// </summary>
    public void Read(DateTime cutoffUtc, DateTime deadlineUtc, Dictionary<string, UsnEntry> dedup, ReadStats stats) {
      stats.Opened = true;
      long cutoff = cutoffUtc.ToFileTimeUtc(), usn = firstUsn;
      IntPtr input = Marshal.AllocHGlobal(48), output = Marshal.AllocHGlobal(BufferSize);
      var bytes = new byte[BufferSize];
      var records = new List<UsnRecord>();
      try {
        while (usn < nextUsn) {
          if (DateTime.UtcNow > deadlineUtc) { stats.TimedOut = true; return; }
          // READ_USN_JOURNAL_DATA_V1: StartUsn, ReasonMask, ReturnOnlyOnClose, Timeout, BytesToWaitFor, UsnJournalID, versions 2-3
          Marshal.WriteInt64(input, 0, usn);
          // The kernel filters the journal so that only deletions and the old side of renames come
          // back.
          Marshal.WriteInt32(input, 8, unchecked((int)(UsnParser.ReasonFileDelete | UsnParser.ReasonRenameOldName)));
          Marshal.WriteInt32(input, 12, 0);
          Marshal.WriteInt64(input, 16, 0);
          Marshal.WriteInt64(input, 24, 0);
          Marshal.WriteInt64(input, 32, journalId);
          // Record versions 2 and 3 are accepted, so the parser must handle both layouts.
          Marshal.WriteInt16(input, 40, 2);
          Marshal.WriteInt16(input, 42, 3);
          int got;
          // 44 bytes is the size of the V1 input structure. The output begins with the next USN,
          // so 8 bytes or fewer means no records.
          if (!Native.DeviceIoControl(volume, FSCTL_READ_USN_JOURNAL, input, 44, output, BufferSize, out got, IntPtr.Zero) || got <= 8)
            return;
          Marshal.Copy(output, bytes, 0, got);
          records.Clear();
          UsnParser.Parse(bytes, 8, got, records);
          foreach (UsnRecord r in records) Keep(r, cutoff, dedup, stats);
          long next = BitConverter.ToInt64(bytes, 0);
          // The loop stops unless the next USN moves forward, which prevents an endless loop.
          if (next <= usn) return;
          usn = next;
        }
      } finally { Marshal.FreeHGlobal(input); Marshal.FreeHGlobal(output); }
    }
    private void Keep(UsnRecord r, long cutoff, Dictionary<string, UsnEntry> dedup, ReadStats stats) {
      string type = UsnParser.Classify(r.Reason), ext = PathText.Ext(r.Name);
      if (type.Length == 0 || !Exts.Contains(ext) || r.TimeStamp < cutoff) return;
      stats.Records++;
      long ms = TimeText.ToMs(DateTime.FromFileTimeUtc(r.TimeStamp));
      // Repeated events for the same file, folder and type collapse into one entry that keeps the
      // latest time.
      string key = drive + "|" + r.ParentFrn + "|" + r.Name.ToLowerInvariant() + "|" + type;
      UsnEntry e;
      if (dedup.TryGetValue(key, out e)) { e.Time = TimeText.Max(e.Time, ms); return; }
      dedup[key] = new UsnEntry { Drive = drive, Name = r.Name, Ext = ext, Type = type, Parent = r.ParentFrn, Time = ms };
    }
    /// <summary>
    /// Returns "" if the folder cannot be opened or its path needs 1024 characters or more.
    /// </summary>
    public string ResolveFolder(ulong frn) {
      var id = new Native.FILE_ID_DESCRIPTOR { dwSize = 24, Type = 0, FileId = unchecked((long)frn) };
      using (SafeFileHandle h = Native.OpenFileById(volume, ref id, Native.FILE_READ_ATTRIBUTES, Native.FILE_SHARE_ALL,
                                                    IntPtr.Zero, Native.FILE_FLAG_BACKUP_SEMANTICS)) {
        if (h.IsInvalid) return "";
        var path = new StringBuilder(1024);
        int n = Native.GetFinalPathNameByHandle(h, path, path.Capacity, 0);
        // A return value of 1024 or more is the required size, not a path.
        if (n <= 0 || n >= path.Capacity) return "";
        string p = path.ToString();
        return p.StartsWith("\\\\?\\", StringComparison.Ordinal) ? p.Substring(4) : p;
      }
    }
    public void Dispose() { if (volume != null) volume.Dispose(); }
  }
}
