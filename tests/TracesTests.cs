/*
 * Tests two trace checks against a fake platform and a hand-built context whose profile, game root
 * and scope folders are fixed. GameDllProblem returns null for a DLL in the game that needs no
 * reason, and otherwise returns the reason text. AddDeletedPrograms combines recorded run times
 * with journal deletions and recycle-bin entries to list programs that ran recently and are now
 * gone.
 */
using System.Collections.Generic;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class TracesTests
    {
        class Pl : IPlatform
        {
            public FileSig Sig = new FileSig();
            /// <summary>
            /// "\\t" is a backslash followed by t, so every file whose name starts with t counts as
            /// missing. The match is case-sensitive, so \Temp does not count.
            /// </summary>
            public bool FileExists(string p) => !p.Contains("gone") && !p.Contains("\\t");
            public bool DirectoryExists(string p) => false;
            public IEnumerable<string> Directories(string p) => new string[0];
            /// <summary>
            /// Every path gets the same signature, as set in the test.
            /// </summary>
            public FileSig Signature(string p) => Sig;
        }

        const string U = "C:\\Users\\Gracz\\", Mc = U + "AppData\\Roaming\\.minecraft\\";

        static ScanContext Ctx() => new ScanContext { Profile = "C:\\Users\\Gracz", GameRoots = { Mc }, Scope = {
            new ScopeDir { Dir = U + "Downloads\\", Kind = "downloads" }, new ScopeDir { Dir = U + "AppData\\Local\\Temp\\", Kind = "temp" },
            new ScopeDir { Dir = U + "AppData\\Roaming\\", Kind = "appdata" } } };

        /// <summary>
        /// GameDllProblem receives three folder arrays along with the platform: a plain list,
        /// overlay folders (one of them marked as a user folder), and a second plain list.
        /// </summary>
        static string Problem(string path, string status, string signer) => Traces.GameDllProblem(path, PathText.Leaf(path), Ctx(),
            new Pl { Sig = { Status = status, Signer = signer, Text = "T" } }, new[] { "C:\\Lib\\" },
            new[] { new Traces.OverlayDir { Dir = "C:\\Obs\\" }, new Traces.OverlayDir { Dir = U + "Ov\\", User = true } }, new[] { "C:\\La\\" });

        [Theory]
        [InlineData("C:\\Lib\\x.dll", "None", "")]
        [InlineData("C:\\La\\x.dll", "None", "")]
        [InlineData(Mc + "lwjgl.dll", "None", "")]
        [InlineData(Mc + "natives\\x.dll", "None", "")]
        [InlineData(U + "AppData\\Local\\Temp\\lwjgl.dll", "None", "")]
        [InlineData(U + ".lwjgl\\3\\lwjgl.dll", "None", "")]
        [InlineData("C:\\Obs\\x.dll", "None", "")]
        [InlineData("C:\\G\\graphics-hook64.dll", "None", "")]
        [InlineData("C:\\G\\x.dll", "Valid", "")]
        [InlineData("C:\\G\\x.dll", "Unknown", "")]
        [InlineData(U + "Ov\\x.dll", "Valid", "Acme")]
        [InlineData(U + "x.dll", "Valid", "Microsoft Corporation")]
        public void TrustedGameDllsAreNotReported(string path, string status, string signer)
        {
            Assert.Null(Problem(path, status, signer));
        }

        [Theory]
        [InlineData("C:\\Lib\\gone.dll", "Valid", "pliku już nie ma - biblioteka przeniesiona albo przemianowana po wczytaniu do gry")]
        [InlineData(U + "x.dll", "Valid", "z folderu użytkownika; T")]
        [InlineData(U + "Ov\\x.dll", "None", "T; z folderu użytkownika")]
        [InlineData("C:\\G\\x.dll", "None", "T")]
        public void GameDllReasons(string path, string status, string expected)
        {
            Assert.Equal(expected, Problem(path, status, "Acme"));
        }

        [Fact]
        public void ListsGoneProgramsThatRan()
        {
            var d = new TraceData();
            long now = d.ScanStartMs, h = TimeText.DayMs / 24;
            foreach (var p in new[] { "Downloads\\tool.exe", "Downloads\\tool2.exe", "Downloads\\here.exe", "Downloads\\tvape.exe", "AppData\\Roaming\\.minecraft\\tx.exe", "AppData\\Local\\Temp\\WinGet\\tx.exe" })
            {
                // Run times are keyed by lower-case path, while BamPaths keeps the original
                // spelling for display.
                d.BamRuns[(U + p).ToLowerInvariant()] = now - 3 * h;
                d.BamPaths[(U + p).ToLowerInvariant()] = U + p;
            }
            // Deleted 90 minutes ago, after its run three hours ago.
            d.UsnRecords.Add(new UsnEntry { Ext = ".exe", Full = U + "Downloads\\tool.exe", Time = now - 90 * 60000, Type = "deleted" });
            // gone.exe has no recorded run, so its deletion alone does not list it.
            d.UsnRecords.Add(new UsnEntry { Ext = ".exe", Full = U + "AppData\\Roaming\\gone.exe", Time = now - h, Type = "deleted" });
            d.RecycledExe["x"] = new RecycledFile { Path = U + "Downloads\\tool2.exe", Time = now - 2 * h };
            var s = new Section("journal");
            // here.exe still exists, and tvape.exe and both tx.exe files are missing, yet none of
            // them is listed.
            Traces.AddDeletedPrograms(s, Ctx(), d, SignatureSet.FromJson(Json.Parse("{\"fileNames\":[{\"value\":\"vape\"}]}")), new Pl(), System.DateTime.Now);
            Assert.Equal("usuniętych programów z ostatniej doby: 2", s.Note);
            Assert.Equal(new[] { "tool.exe", "tool2.exe" }, s.Items.ConvertAll(f => f.Name));
            Assert.Equal("exe_deleted_recent", s.Items[0].Kind);
            Assert.Contains("uruchomiony", s.Items[0].Detail);
            Assert.Contains("usunięty", s.Items[0].Detail);
            // The recycle-bin entry, not a journal deletion, explains why tool2.exe is gone.
            Assert.Contains("przeniesiony do kosza", s.Items[1].Detail);
        }
    }
}
