using System;
using System.IO;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class FileSearchTests
    {
        [Fact]
        public void FindsByNameAndShaMaskedAndTruncated()
        {
            // A fresh directory per run keeps parallel or repeated runs apart; the finally block
            // removes it even when an assertion fails.
            string root = Path.Combine(Path.GetTempPath(), "ws-find-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(root + "/a/b");
                File.WriteAllText(root + "/a/Cheat.exe", "1");
                File.WriteAllText(root + "/a/b/cheat.jar", "2");
                File.WriteAllText(root + "/cheat.txt", "3");
                // Only the profile is set, to root, so every path found under root comes back
                // masked as %USERPROFILE%.
                var p = new Privacy(null, null, root, null);
                var h = new FileHasher();
                string sha = h.Sha256(root + "/a/b/cheat.jar");
                // root/a sits inside root and is dropped, but root+"x" only shares a string prefix
                // with root and is kept as a separate root.
                var roots = FileSearch.Dedupe(new[] { root + "/a", root, root + "x" });
                Assert.Equal(new[] { root, root + "x" }, roots);

                // The cap of 1 leaves Total at 2, sets Truncated and returns one row. Matching
                // ignores case, and cheat.txt is not counted.
                SearchOutcome r = FileSearch.Find("name", "cheat", "profile", roots, p, h, 1);
                Assert.Equal(new object[] { "done", 2, true, "pokazano 1 z 2", 1 }, new object[] { r.Status, r.Total, r.Truncated, r.Note, r.Results.Count });
                Assert.Equal("%USERPROFILE%/a/Cheat.exe", Json.Str(r.Results[0], "path"));
                Assert.Equal(64, Json.Str(r.Results[0], "sha256").Length);

                // An upper-case hash query still matches, and the stored hash is the hasher's own
                // form.
                r = FileSearch.Find("sha256", sha.ToUpperInvariant(), "game", roots, p, h);
                Assert.Equal(new object[] { 1, false, sha, "%USERPROFILE%/a/b/cheat.jar" },
                    new object[] { r.Total, r.Truncated, Json.Str(r.Results[0], "sha256"), Json.Str(r.Results[0], "path") });

                // After the rewrite, the same hasher h must find the file under its new hash, even
                // though it hashed the old contents before.
                File.WriteAllText(root + "/a/b/cheat.jar", "22");
                r = FileSearch.Find("sha256", new FileHasher().Sha256(root + "/a/b/cheat.jar"), "game", roots, p, h);
                Assert.Equal(1, r.Total);

                // No match is still "done", with an empty note, not an error.
                r = FileSearch.Find("name", "nothing", "drives", roots, p, h);
                Assert.Equal(new object[] { "done", 0, false, "" }, new object[] { r.Status, r.Total, r.Truncated, r.Note });
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void KindOfAndUnknownQueries()
        {
            // A 64-character hex string of mixed case.
            string hex = new string('a', 63) + "F";
            // Surrounding spaces are trimmed. 63 or 65 characters, or a non-hex character, make it
            // a name query.
            Assert.Equal(new[] { "sha256", "sha256", "name", "name", "name" },
                new[] { FileSearch.KindOf(hex), FileSearch.KindOf(" " + hex + " "), FileSearch.KindOf(hex.Substring(1)), FileSearch.KindOf(hex + "a"), FileSearch.KindOf(hex.Replace('F', 'g')) });
            var p = new Privacy(null, null, null, null);
            // An unknown kind, an unknown scope and a blank query each give status "error" instead
            // of throwing.
            foreach (var q in new[] { new[] { "md5", "x", "game" }, new[] { "name", "x", "disk" }, new[] { "name", " ", "game" } })
                Assert.Equal("error", FileSearch.Find(q[0], q[1], q[2], new string[0], p, new FileHasher()).Status);
        }
    }
}
