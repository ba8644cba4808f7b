/*
 * Loads one nested catalogue through SignatureSet.FromJson, checks which entries survive and how
 * they are normalised, and then looks up names and packages in it. The JSON is written with single
 * quotes, which are turned into double quotes before parsing.
 */
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class SignatureTests
    {
        static SignatureSet Load() => SignatureSet.FromJson(Json.Parse(("{'memoryScan':true,'signatures':{'version':'v2'," +
            "'packages':[{'value':'evil'},{'value':'com.evil.client','level':'cheat'}]," +
            "'fileNames':[{'value':'('},{'value':'rpc','level':'x'},{'value':'discord rpc','level':'cheat','label':'D'},{'value':'rpc.dll'}]," +
            "'processes':[{'value':'Clicker.EXE'}],'sha256':[{'value':'zz'},{'value':'" + new string('A', 64) + "'}]," +
            "'strings':[{'value':'short'},{'value':'longer'}]}}").Replace('\'', '"')));

        [Fact]
        public void LoadsNestedCatalogRefusingBadEntries()
        {
            var s = Load();
            Assert.True(s.MemoryScan);
            Assert.Equal("v2", s.Version);
            // Four entries are refused: "evil", "(", "zz" and "short". That leaves seven: one
            // package, three file names, one process, one hash and one string.
            Assert.Equal(4, s.Invalid);
            Assert.Equal(7, s.Total);
            // A package is stored with dots turned into slashes and a trailing slash added.
            Assert.Equal("com/evil/client/", Assert.Single(s.Packages).Value);
            Assert.Equal(3, s.FileNames.Count);
            // The "rpc" entry's unknown level "x" falls back to suspicious.
            Assert.Equal("suspicious", s.FileNames[0].Level);
            // Hashes are stored in lower case, so the upper-case entry is found under its
            // lower-case key.
            Assert.True(s.Sha256.ContainsKey(new string('a', 64)));
            Assert.Equal("longer", Assert.Single(s.Strings).Value);
        }

        [Fact]
        public void FindsNamesAndPackages()
        {
            var s = Load();
            // Of the three file-name entries that could match "discord_rpc.dll", the one labelled
            // D is returned.
            Assert.Equal("D", s.FindName("discord_rpc.dll").Label);
            // The process entry is found despite its different casing and is tagged with SigKind
            // "process".
            Assert.Equal("process", s.FindName("clicker.exe").SigKind);
            Assert.NotNull(s.FindPackage("com.evil.client.Main"));
            // The trailing slash on the stored package stops "com.evil.clientx" from matching as a
            // prefix.
            Assert.Null(s.FindPackage("com.evil.clientx.Main"));
        }
    }
}
