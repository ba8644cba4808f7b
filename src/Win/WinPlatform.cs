using System.Collections.Generic;
using System.IO;
using WarpSentinel.Core;

namespace WarpSentinel.Win {
  /// <summary>
  /// Implements IPlatform on the real file system. Signatures go through the cached Authenticode
  /// check.
  /// </summary>
  internal sealed class WinPlatform : IPlatform {
    public bool FileExists(string path) { return File.Exists(path); }
    public bool DirectoryExists(string path) { return Directory.Exists(path); }
    public IEnumerable<string> Directories(string path) { return Directory.EnumerateDirectories(path); }
    public FileSig Signature(string path) { return Authenticode.Check(path); }
  }
}
