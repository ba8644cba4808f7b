using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Microsoft.Win32;
using WarpSentinel.Core;
using IOPath = System.IO.Path;

namespace WarpSentinel.App
{
    /// <summary>State of one launcher run: the start code, scan id, fetched signatures and the player name.</summary>
    internal sealed class ScanSession
    {
        public string Code = "";
        public string ScanId = "";
        /// <summary>
        /// Null when the start answer had no signatures field.
        /// </summary>
        public object Signatures;       // the signatures value (Json model: JsonObj/List/string)
        public string Player = "";
    }

    /// <summary>The program's own file and its SHA-256 (lowercase hex), shown to the player and sent in the report.</summary>
    internal static class SelfFile
    {
        /// <summary>
        /// Computed once, on the first use of SelfFile.
        /// </summary>
        public static readonly string Path = IOPath.GetFullPath(typeof(SelfFile).Assembly.Location);
        /// <summary>
        /// This hash is of the running program's own file. The scanner compares it with files it
        /// finds so it does not report itself.
        /// </summary>
        public static readonly string Sha256 = new FileHasher().Sha256(Path);
    }
}
