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
        public object Signatures;       // the signatures value (Json model: JsonObj/List/string)
        public string Player = "";
    }
}
