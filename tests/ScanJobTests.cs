/*
 * Runs a whole test-mode scan on a throwaway user profile in the temp folder. It plants a
 * downloaded executable, a desktop script and a mod jar, and writes a small signature catalogue.
 * It then parses options as the command line would, builds the context, privacy mask and Scanner,
 * runs the scan and writes the report. Reading the report back checks that the temp path never
 * appears, and that each planted file appears once in its section with its masked path and its
 * level or kind.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using WarpSentinel.App;
using WarpSentinel.Core;
using WarpSentinel.Scan;
using Xunit;

namespace WarpSentinel.Tests
{
    public class ScanJobTests
    {
        [Fact]
        public void TestModeScanWritesMaskedReportWithFindings()
        {
            // Forward slashes and backslashes are mixed on purpose; the expected masked paths keep
            // the forward slashes exactly as written.
            string dir = Path.Combine(Path.GetTempPath(), "ws-scan-" + Guid.NewGuid().ToString("N")), p = dir + "/Jan";
            try
            {
                Directory.CreateDirectory(p + "\\Downloads");
                File.WriteAllText(p + "\\Downloads/autoclicker.exe", "x");
                Directory.CreateDirectory(p + "\\Desktop");
                File.WriteAllText(p + "\\Desktop/a.ahk", "F1::Click");
                string mods = p + "\\AppData\\Roaming\\.minecraft/mods";
                Directory.CreateDirectory(mods);
                // The jar holds only a fabric.mod.json whose id matches the catalogue's modIds
                // entry.
                using (var z = ZipFile.Open(mods + "/m.jar", ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("fabric.mod.json").Open()))
                    w.Write("{\"id\":\"meteor-client\"}");
                string cat = dir + "/sig.json", rep = dir + "/r.json";
                // One mod-id rule and one file-name rule, both at level cheat; the desktop script
                // matches no rule.
                File.WriteAllText(cat, "{\"version\":\"t\",\"modIds\":[{\"value\":\"meteor-client\",\"label\":\"M\",\"level\":\"cheat\"}]," +
                    "\"fileNames\":[{\"value\":\"autoclicker\",\"label\":\"A\",\"level\":\"cheat\"}]}");
                // --user-profile and --user-name point the scanner at the planted profile rather
                // than the account running the tests.
                Options opt = Options.Parse(new[] { "--test", "--signatures", cat, "--report", rep, "--user-profile", p, "--user-name", "Jan" });
                ScanContext ctx = Scanner.CreateContext(opt);
                SignatureSet sig = TestMode.LoadSignatures(opt.Signatures);
                var privacy = new Privacy(ctx.LocalAppData, ctx.AppData, ctx.Profile, ctx.UserName);
                // The empty last argument and the start time taken now are passed straight into
                // Run.
                ScanResult r = new Scanner(ctx, sig, privacy, new FileHasher(), "").Run(TimeText.NowMs());
                TestMode.Write(TestMode.ReportPath(opt), r.Json);

                string text = File.ReadAllText(rep, Encoding.UTF8);
                Assert.DoesNotContain(dir, text);
                // Picks the section with the given key and, through Single, requires it to hold
                // exactly one item.
                object items(string key) => Json.Arr(Json.Arr(Json.Parse(text), "sections").First(s => Json.Str(s, "key") == key), "items").Single();
                object mod = items("minecraft"), dl = items("recent"), ahk = items("macros");
                Assert.Equal(new[] { "cheat", "%APPDATA%\\.minecraft/mods/m.jar" }, new[] { Json.Str(mod, "level"), Json.Str(mod, "path") });
                // The download matched a cheat-level file-name rule, yet it is expected at
                // suspicious level in the recent section.
                Assert.Equal(new[] { "suspicious", "%USERPROFILE%\\Downloads/autoclicker.exe" }, new[] { Json.Str(dl, "level"), Json.Str(dl, "path") });
                // The script is reported by kind alone, in the macros section.
                Assert.Equal(new[] { "ahk", "%USERPROFILE%\\Desktop/a.ahk" }, new[] { Json.Str(ahk, "kind"), Json.Str(ahk, "path") });
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
