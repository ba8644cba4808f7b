using System.IO;
using System.IO.Compression;
using System.Text;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class JarTests
    {
        /// <summary>
        /// Arguments alternate entry name and content. String content is written as UTF-8, byte[]
        /// content as is.
        /// </summary>
        static byte[] Jar(params object[] e)   // name, text or bytes, ...
        {
            var ms = new MemoryStream();
            // The archive must be disposed before ToArray, because ZipArchive writes the central
            // directory on dispose.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
                for (int i = 0; i < e.Length; i += 2)
                    using (var s = z.CreateEntry((string)e[i]).Open())
                    { var b = e[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)e[i + 1]); s.Write(b, 0, b.Length); }
            return ms.ToArray();
        }

        /// <summary>
        /// Decoys: quilt takes the id only from quilt_loader, and mods.toml only from [[mods]], not
        /// from the top line or the dependency table. The nested jar under META-INF/jars is read
        /// too.
        /// </summary>
        static JarInfo Read() => JarInspector.ReadStream(new MemoryStream(Jar(
            "fabric.mod.json", "{\"id\":\"Fab\"}", "quilt.mod.json", "{\"x\":{\"id\":\"no\"},\"quilt_loader\":{\"id\":\"quil\"}}",
            "META-INF/mods.toml", "modId=\"no\"\n[[mods]]\nmodId=\"forge\"\n[[dependencies.forge]]\nmodId=\"minecraft\"",
            "mcmod.info", "[{\"modid\":\"a\"},{\"modid\":\"b\"}]", "META-INF/MANIFEST.MF", "Premain-Class: x.A\n",
            "META-INF/jars/in.jar", Jar("fabric.mod.json", "{\"id\":\"inner\"}"), "dev/cheat/x/A.class", "")));

        [Fact]
        public void ReadsEveryModDescriptorAndTheAgent()
        {
            JarInfo i = Read();
            Assert.Null(i.Error);
            // Ids are lower-cased ("Fab" becomes "fab") and keep descriptor order, with the nested
            // jar last.
            Assert.Equal(new[] { "fab", "quil", "forge", "a", "b", "inner" }, i.ModIds);
            Assert.True(i.Agent);
            Assert.Equal("id: fab, quil, forge, a, b, inner; agent Javy (Premain-Class)", JarInspector.DeepModDetail(i));
        }

        [Fact]
        public void DeeplyNestedDescriptorStillGivesTheId()
        {
            // 60000 nested brackets after the id must neither fail the read nor lose the id that
            // comes before them.
            string json = "{\"id\":\"deep\",\"x\":" + new string('[', 60000) + new string(']', 60000) + "}";
            JarInfo i = JarInspector.ReadStream(new MemoryStream(Jar("fabric.mod.json", json)));
            Assert.Null(i.Error);
            Assert.Equal(new[] { "deep" }, i.ModIds);
        }

        [Fact]
        public void FileThatIsNoZipIsAnError()
        {
            string p = Path.GetTempFileName();
            try
            {
                File.WriteAllText(p, "not a zip");
                JarInfo i = JarInspector.ReadFile(p, null);
                Assert.NotNull(i.Error);
                Assert.Equal("pliku nie da się odczytać jako .jar", JarInspector.DeepModDetail(i));
            }
            finally { File.Delete(p); }
        }

        [Fact]
        public void HitsMergeToTheHighestLevel()
        {
            // The catalog's "Fab" matches the lower-cased "fab", and the dotted package becomes
            // the path prefix dev/cheat/.
            var sig = SignatureSet.FromJson(Json.Parse("{\"modIds\":[{\"value\":\"Fab\",\"label\":\"F\"}]," +
                "\"packages\":[{\"value\":\"dev.cheat\",\"label\":\"C\",\"level\":\"cheat\"}],\"fileNames\":[{\"value\":\"^x\\\\.jar$\"}]}"));
            var hits = JarInspector.Hits(sig, Read(), "x.jar", "");
            // Merge takes the level, label and sig of the strongest hit (the package, "cheat") but
            // keeps kind "mod". The detail is the prefix followed by each hit in order.
            Finding f = JarInspector.Merge(hits, "x.jar", "r", "minecraft", null, "pre", 5);
            Assert.Equal(new[] { "mod_id", "package", "file_name" }, hits.ConvertAll(h => h.SigKind));
            Assert.Equal("cheat|C|mod|package", f.Level + "|" + f.Label + "|" + f.Kind + "|" + f.Sig);
            Assert.Equal("pre; id moda: fab; pakiet: dev/cheat/; nazwa pliku", f.Detail);
        }
    }
}
