using System.Collections.Generic;

namespace WarpSentinel.Core
{
    /// <summary>The file system and signature checks the trace rules ask about.</summary>
    public interface IPlatform
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        IEnumerable<string> Directories(string path);
        FileSig Signature(string path);
    }
}
