using System;
using System.Collections.Generic;
using System.Text;

namespace WarpSentinel.Core
{
    /// <summary>A JVM option worth reporting: Flag is the option's name, Value what follows it.</summary>
    public sealed class JvmFlag
    {
        public string Flag = "", Value = "", Kind = "", Detail = "";
    }

    /// <summary>
    /// Java command lines: Windows splitting, the main class or -jar file, the game's own arguments and the JVM options worth reporting.
    /// </summary>
    public static class Jvm
    {
        /// <summary>Main class prefixes of the game, its loaders and clients (as Scanner.AllowedMainPrefixes).</summary>
        private static readonly string[] GamePrefixes = new[] { "net.minecraft.", "com.mojang.", "net.fabricmc.",
            "org.quiltmc.", "cpw.mods.", "net.minecraftforge.", "net.neoforged.", "net.labymod.", "optifine.",
            "com.moonsworth.", "net.digitalingot.", "net.badlion.", "org.prismlauncher.", "org.multimc.",
            "org.polymc.", "com.mumfrey.liteloader.", "org.spongepowered." };

        /// <summary>Arguments that only the game client itself takes.</summary>
        private static readonly string[] GameArgs = new[] { "--gameDir", "--assetsDir", "--assetIndex", "--accessToken" };

        /// <summary>Launcher options whose value is the next token.</summary>
        private static readonly string[] ValueOptions = new[] { "-cp", "-classpath", "--class-path", "-p", "--module-path",
            "--upgrade-module-path", "--add-opens", "--add-exports", "--add-modules", "--add-reads", "--patch-module",
            "--limit-modules", "--enable-native-access", "--source" };

        private const string Attach = "java_attach", Other = "jvm_flag";

        public static bool IsJava(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return string.Equals(name, "java.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "javaw.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A Java process of the game: its command line carries the game's own arguments (--gameDir, --assetsDir, --assetIndex, --accessToken)
        /// after the main class, or its main class belongs to the game, a loader or a client and is not an installer, an old launcher or a server.
        /// A -jar launcher or installer (its file name says so) never counts.
        /// </summary>
        public static bool IsGame(string name, string cmd)
        {
            if (!IsJava(name) || string.IsNullOrEmpty(cmd)) return false;
            List<string> t = Split(cmd);
            string main;
            bool jar;
            int at = MainAt(t, out main, out jar);
            if (at < 0 || main.Length == 0) return false;
            if (jar)
            {
                string leaf = main.Substring(Math.Max(main.LastIndexOf('\\'), main.LastIndexOf('/')) + 1);
                if (leaf.IndexOf("launcher", StringComparison.OrdinalIgnoreCase) >= 0 || leaf.IndexOf("installer", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            else if (main.IndexOf("installer", StringComparison.OrdinalIgnoreCase) >= 0
                || main.StartsWith("net.minecraft.launcher.", StringComparison.OrdinalIgnoreCase)
                || main.StartsWith("net.minecraft.bootstrap.", StringComparison.OrdinalIgnoreCase)) return false;
            for (int i = at + 1; i < t.Count; i++)
                if (GameArgAt(t, i) != null) return true;
            if (jar || main.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            for (int i = at + 1; i < t.Count; i++)
            {
                if (string.Equals(t[i], "nogui", StringComparison.OrdinalIgnoreCase) || string.Equals(t[i], "--nogui", StringComparison.OrdinalIgnoreCase)) return false;
                if (string.Equals(t[i], "--launchTarget", StringComparison.OrdinalIgnoreCase) && i + 1 < t.Count
                    && t[i + 1].IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            foreach (string pre in GamePrefixes)
                if (main.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static GameInfo ParseGame(int pid, string exe, DateTime? created, string cmd)
        {
            var gi = new GameInfo { Pid = pid, Exe = exe ?? "", Created = created, Tokens = Split(cmd) };
            string main;
            bool jar;
            gi.MainIndex = MainAt(gi.Tokens, out main, out jar);
            gi.Main = main;
            int end = gi.MainIndex >= 0 ? gi.MainIndex : gi.Tokens.Count;
            for (int i = 1; i < end; i++)
            {
                string a = gi.Tokens[i];
                string cp = null;
                if (a == "-cp" || a == "-classpath" || a == "--class-path")
                {
                    if (i + 1 < end) cp = gi.Tokens[++i];
                }
                else if (a.StartsWith("--class-path=", StringComparison.Ordinal)) cp = a.Substring(13);
                else if (IsValueOption(a)) i++;
                if (cp == null) continue;
                gi.ClassPath = new List<string>();
                foreach (string e in cp.Split(';')) if (e.Length > 0) gi.ClassPath.Add(e);
            }
            if (gi.MainIndex >= 0)
                for (int i = gi.MainIndex + 1; i < gi.Tokens.Count; i++)
                {
                    string v = GameArgAt(gi.Tokens, i);
                    if (v != null && gi.Tokens[i].StartsWith("--gameDir", StringComparison.OrdinalIgnoreCase)) { gi.GameDir = v; break; }
                }
            return gi;
        }

        /// <summary>
        /// Splits a command line like CommandLineToArgvW / the MSVC runtime: spaces and tabs separate, quotes group,
        /// 2n backslashes before a quote give n backslashes and the quote toggles, 2n+1 give n backslashes and a literal quote,
        /// other backslashes are literal, "" inside a quoted part is a literal quote. The program path follows the same rules.
        /// </summary>
        public static List<string> Split(string cmdline)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(cmdline)) return list;
            var sb = new StringBuilder();
            bool quoted = false, has = false;
            int i = 0, n = cmdline.Length;
            while (i < n)
            {
                char c = cmdline[i];
                if (c == '\\')
                {
                    int j = i;
                    while (j < n && cmdline[j] == '\\') j++;
                    int k = j - i;
                    if (j < n && cmdline[j] == '"')
                    {
                        sb.Append('\\', k / 2);
                        if (k % 2 == 1) { sb.Append('"'); j++; }
                    }
                    else sb.Append('\\', k);
                    has = true;
                    i = j;
                    continue;
                }
                if (c == '"')
                {
                    has = true;
                    if (quoted && i + 1 < n && cmdline[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                    quoted = !quoted;
                    i++;
                    continue;
                }
                if (!quoted && (c == ' ' || c == '\t' || c == '\r' || c == '\n'))
                {
                    if (has) { list.Add(sb.ToString()); sb.Length = 0; has = false; }
                    i++;
                    continue;
                }
                sb.Append(c);
                has = true;
                i++;
            }
            if (has) list.Add(sb.ToString());
            return list;
        }

        /// <summary>The JVM options: tokens 1 .. MainIndex-1 (all tokens after the program when there is no main class).</summary>
        public static List<string> JvmArgs(GameInfo gi)
        {
            var list = new List<string>();
            int end = gi.MainIndex >= 0 ? Math.Min(gi.MainIndex, gi.Tokens.Count) : gi.Tokens.Count;
            for (int i = 1; i < end; i++) list.Add(gi.Tokens[i]);
            return list;
        }

        /// <summary>
        /// A JVM option worth reporting, or null. Kind "java_attach": agents and debuggers (-javaagent, -agentpath, -agentlib, -Xrun…);
        /// Kind "jvm_flag": options that block inspection or ease changing the game's code.
        /// </summary>
        public static JvmFlag Test(string token)
        {
            if (string.IsNullOrEmpty(token) || token[0] != '-') return null;
            if (token.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase))
                return new JvmFlag { Flag = "-javaagent", Value = token.Substring(11), Kind = Attach, Detail = "agent Javy wczytany przy starcie gry – może zmieniać kod gry" };
            if (token.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase))
                return new JvmFlag { Flag = "-agentpath", Value = token.Substring(11), Kind = Attach, Detail = "natywny agent Javy (biblioteka DLL) wczytany przy starcie gry" };
            if (token.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase))
            {
                string v = token.Substring(10);
                return new JvmFlag { Flag = "-agentlib", Value = v, Kind = Attach, Detail = Jdwp(v) ? Debugger : "natywny agent Javy wczytany przy starcie gry" };
            }
            if (token.StartsWith("-Xrun", StringComparison.OrdinalIgnoreCase) && token.Length > 5)
            {
                int colon = token.IndexOf(':');
                string lib = colon > 0 ? token.Substring(5, colon - 5) : token.Substring(5);
                return new JvmFlag { Flag = "-Xrun" + lib, Value = colon > 0 ? token.Substring(colon + 1) : "", Kind = Attach,
                    Detail = Jdwp(lib) ? Debugger : "natywny agent Javy wczytany przy starcie gry" };
            }
            if (string.Equals(token, "-XX:+DisableAttachMechanism", StringComparison.OrdinalIgnoreCase))
                return new JvmFlag { Flag = "-XX:+DisableAttachMechanism", Kind = Other, Detail = "wyłączone dołączanie do Javy – utrudnia sprawdzenie pamięci gry" };
            if (token.StartsWith("-Xbootclasspath", StringComparison.OrdinalIgnoreCase))
            {
                int colon = token.IndexOf(':');
                if (colon < 0) return null;
                return new JvmFlag { Flag = token.Substring(0, colon), Value = token.Substring(colon + 1), Kind = Other,
                    Detail = "dodatkowe klasy wczytane przed klasami Javy i gry (bootclasspath)" };
            }
            if (string.Equals(token, "-noverify", StringComparison.OrdinalIgnoreCase) || string.Equals(token, "-Xverify:none", StringComparison.OrdinalIgnoreCase))
                return new JvmFlag { Flag = token, Kind = Other, Detail = "wyłączone sprawdzanie kodu klas – ułatwia podmianę kodu gry" };
            return null;
        }

        /// <summary>The JVM options of cmd (before the main class or -jar) that Test reports.</summary>
        public static List<string> FlagTokens(string cmd)
        {
            var list = new List<string>();
            List<string> t = Split(cmd);
            string main;
            bool jar;
            int end = MainAt(t, out main, out jar);
            if (end < 0) end = t.Count;
            for (int i = 1; i < end; i++)
                if (Test(t[i]) != null) list.Add(t[i]);
            return list;
        }

        /// <summary>The -jar file if any, else the main class; "" if none.</summary>
        public static string LaunchTarget(string cmd)
        {
            string main;
            bool jar;
            MainAt(Split(cmd), out main, out jar);
            return main;
        }

        private const string Debugger = "debuger Javy – pozwala z zewnątrz podglądać i zmieniać działającą grę";

        private static bool Jdwp(string v)
        {
            return v.StartsWith("jdwp", StringComparison.OrdinalIgnoreCase) && (v.Length == 4 || v[4] == '=' || v[4] == ':');
        }

        private static bool IsValueOption(string a)
        {
            foreach (string o in ValueOptions) if (a == o) return true;
            return false;
        }

        /// <summary>
        /// Index of the main class (or of the -jar file, or of the -m module/class) after the program path, skipping options,
        /// the values of options that take the next token and @argument files; -1 if none. For -m module/class, main is the class.
        /// </summary>
        private static int MainAt(List<string> t, out string main, out bool jar)
        {
            main = "";
            jar = false;
            for (int i = 1; i < t.Count; i++)
            {
                string a = t[i];
                if (a.Length == 0 || a[0] == '@') continue;
                if (a == "-jar" || a == "-m" || a == "--module")
                {
                    if (i + 1 >= t.Count) return -1;
                    jar = a == "-jar";
                    main = t[i + 1];
                    if (!jar && main.IndexOf('/') >= 0) main = main.Substring(main.IndexOf('/') + 1);
                    return i + 1;
                }
                if (a.StartsWith("--module=", StringComparison.Ordinal))
                {
                    main = a.Substring(9);
                    if (main.IndexOf('/') >= 0) main = main.Substring(main.IndexOf('/') + 1);
                    return i;
                }
                if (a[0] == '-')
                {
                    if (IsValueOption(a)) i++;
                    continue;
                }
                main = a;
                return i;
            }
            return -1;
        }

        /// <summary>If t[i] is a game argument (--gameDir value or --gameDir=value, …), its value ("" if missing); else null.</summary>
        private static string GameArgAt(List<string> t, int i)
        {
            string a = t[i];
            foreach (string g in GameArgs)
            {
                if (string.Equals(a, g, StringComparison.OrdinalIgnoreCase)) return i + 1 < t.Count ? t[i + 1] : "";
                if (a.Length > g.Length && a[g.Length] == '=' && a.StartsWith(g, StringComparison.OrdinalIgnoreCase)) return a.Substring(g.Length + 1);
            }
            return null;
        }
    }
}
