/*
 * Checks how Jvm reads the command line of a Java process. A full game launch line is split,
 * recognised as a game, and broken into its main class, that class's token index, the game folder,
 * the class path and the JVM arguments. Single tokens are then classified as reportable flags.
 * Further cases pin down the Windows quoting rules of Split. They also show that a launcher
 * started with -jar, an installer and ordinary tuning flags are neither games nor reported.
 */
using System.Collections.Generic;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class JvmTests
    {
        const string Mc = @"C:\Users\x\AppData\Roaming\.minecraft";

        [Fact]
        public void FabricCommandLineIsParsedAndTheAgentReported()
        {
            // The doubled semicolon inside -cp leaves an empty class-path entry. The expected
            // ClassPath has only two paths, so ParseGame must drop empty entries.
            string cmd = "\"C:\\Program Files\\Java\\jdk-21\\bin\\javaw.exe\" -Xmx4G -XX:+UseG1GC"
                + " -javaagent:\"" + Mc + "\\agent.jar=opt\" -Djava.library.path=" + Mc + "\\natives"
                + " -cp \"" + Mc + "\\libraries\\a.jar;;" + Mc + "\\versions\\b.jar\""
                + " net.fabricmc.loader.impl.launch.knot.KnotClient --username Steve --version fabric-1.21"
                + " --gameDir \"" + Mc + "\" --assetsDir \"" + Mc + "\\assets\"";

            Assert.True(Jvm.IsGame("javaw.exe", cmd));
            GameInfo gi = Jvm.ParseGame(7, "javaw.exe", null, cmd);
            Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", gi.Main);
            // Tokens count from zero: exe, -Xmx4G, -XX:+UseG1GC, -javaagent, -Djava.library.path,
            // -cp and the class path take 0 to 6, so the main class sits at 7.
            Assert.Equal(7, gi.MainIndex);
            Assert.Equal(Mc, gi.GameDir);
            Assert.Equal(new[] { Mc + "\\libraries\\a.jar", Mc + "\\versions\\b.jar" }, gi.ClassPath);
            List<string> jvm = Jvm.JvmArgs(gi);
            // JvmArgs returns the six tokens between the executable and the main class, so index 2
            // is the -javaagent token.
            Assert.Equal(6, jvm.Count);
            Assert.Equal("-Xmx4G", jvm[0]);

            JvmFlag fl = Jvm.Test(jvm[2]);
            Assert.Equal("-javaagent", fl.Flag);
            // Split has already removed the quotes, and the agent's "=opt" argument stays part of
            // the value.
            Assert.Equal(Mc + "\\agent.jar=opt", fl.Value);
            Assert.Equal("java_attach", fl.Kind);
            // FlagTokens works on the raw line and reports only the agent token; -D and -XX tokens
            // are not reported.
            Assert.Equal(new[] { jvm[2] }, Jvm.FlagTokens(cmd));
            Assert.Equal(gi.Main, Jvm.LaunchTarget(cmd));
        }

        [Fact]
        public void SplitFollowsWindowsQuotingRules()
        {
            string cmd = "\"C:\\Program Files\\j.exe\" a\\\\\\\"b c\\\\\"d e\" f\\g \"x\"\"y z\" \"C:\\dir\\\\\" \"\" -cp";
            // Backslashes are literal unless a quote follows. Three backslashes and a quote give
            // one backslash and a literal quote (a\"b). Two give one backslash and open a quote
            // (c\d e). Inside quotes a doubled quote is literal (x"y z). An empty quoted pair
            // survives as an empty argument.
            Assert.Equal(new[] { "C:\\Program Files\\j.exe", "a\\\"b", "c\\d e", "f\\g", "x\"y z", "C:\\dir\\", "", "-cp" }, Jvm.Split(cmd));
        }

        [Fact]
        public void LauncherIsNotAGameAndOrdinaryFlagsAreNotReported()
        {
            string cmd = "java.exe -Xmx1G -jar \"C:\\Games\\SKlauncher 3.2.jar\" --workDir C:\\mc";
            Assert.False(Jvm.IsGame("java.exe", cmd));
            // For a -jar launch, LaunchTarget returns the jar path with its quotes removed.
            Assert.Equal("C:\\Games\\SKlauncher 3.2.jar", Jvm.LaunchTarget(cmd));
            Assert.False(Jvm.IsGame("javaw.exe", "javaw.exe -cp fabric-installer.jar net.fabricmc.installer.Main"));
            foreach (string t in new[] { "-Xmx4G", "-Dfml.ignorePatchDiscrepancies=true", "-XX:+UseG1GC", "-cp", "-jar" })
                Assert.Null(Jvm.Test(t));
        }
    }
}
