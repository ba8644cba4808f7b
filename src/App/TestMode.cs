using System;
using System.Globalization;
using System.IO;
using System.Text;
using WarpSentinel.Core;
using WarpSentinel.Scan;

namespace WarpSentinel.App
{
    /// <summary>Test mode (--test): a local catalog, no connection to SelviTia, the report written to a file.</summary>
    internal static class TestMode
    {
        /// <summary>The catalog file; no path gives an empty catalog, a bad file throws.</summary>
        public static SignatureSet LoadSignatures(string path)
        {
            // Without a path, the catalog is built from an empty JSON object.
            if (string.IsNullOrEmpty(path)) return SignatureSet.FromJson(new JsonObj());
            // A missing file throws, and so does text that is not valid JSON.
            return SignatureSet.FromJson(Json.Parse(File.ReadAllText(path, Encoding.UTF8)));
        }

        /// <summary>--report, else a dated name in the working folder.</summary>
        public static string ReportPath(Options opt)
        {
            // Uses local time to the second, so two runs within the same second write to the same
            // file.
            string name = opt.Report.Length > 0 ? opt.Report
                : "warp-sentinel-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + ".json";
            // Relative names resolve against the working folder.
            return Path.GetFullPath(name);
        }

        /// <summary>
        /// Written without a byte order mark.
        /// </summary>
        public static void Write(string path, string json) { File.WriteAllText(path, json, new UTF8Encoding(false)); }

        /// <summary>One search in the user profile for --search, written beside the report as …-szukaj.json.</summary>
        public static void Search(Options opt, ScanContext ctx, Privacy privacy, FileHasher hasher, string reportPath, out SearchOutcome outcome)
        {
            string kind = FileSearch.KindOf(opt.Search);
            outcome = FileSearch.Find(kind, opt.Search, "profile", Scanner.SearchRoots(ctx, "profile"), privacy, hasher);
            // Only a ".json" ending is replaced: "out.json" gives "out-szukaj.json", while
            // "out.txt" gives "out.txt-szukaj.json".
            string stem = reportPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? reportPath.Substring(0, reportPath.Length - 5) : reportPath;
            Write(stem + "-szukaj.json", Json.Serialize(FileSearch.TestBody(kind, opt.Search, "profile", outcome)));
        }
    }
}
