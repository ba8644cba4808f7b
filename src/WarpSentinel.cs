/*
 * Holds one scan's outcome: a report object, its sections and a JSON string.
 */
using System.Collections.Generic;
using WarpSentinel.Core;

[assembly: System.Reflection.AssemblyVersion("1.2.0.0")]

namespace WarpSentinel.Scan
{
    internal sealed class ScanResult
    {
        public JsonObj Report;
        public List<Section> Sections = new List<Section>();
        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string Json = "";
    }
}
