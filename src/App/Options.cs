/*
 * Holds the parsed command line in public fields whose empty defaults mean "not given", which is
 * how Elevation.Add decides what to pass on. Parse walks the tokens once: --test and --memory
 * stand alone, and every other option takes the next token. A repeated option overwrites the
 * earlier value, except --memory-pid, which collects every value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WarpSentinel.App
{
    /// <summary>The command line: the check code, test mode and its files, the memory scan and the user whose data is scanned.</summary>
    internal sealed class Options
    {
        public const string DefaultApi = "https://selvitia.example";

        /// <summary>
        /// Api starts at DefaultApi, and Elevation passes --api only when it differs.
        /// </summary>
        public string Code = "", Signatures = "", Report = "", Search = "", Api = DefaultApi;
        public bool Offline, Memory;
        public readonly List<int> MemoryPids = new List<int>();
        public string UserProfile = "", UserAppData = "", UserLocalAppData = "", UserSid = "", UserName = "";

        /// <summary>An unknown option or one without its value throws ArgumentException.</summary>
        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                switch (a)
                {
                    // These flags take no value, so they continue before the value check below.
                    case "--test": o.Offline = true; continue;
                    case "--memory": o.Memory = true; continue;
                }
                // An unknown last token also lands here; an unknown option followed by a value
                // reaches the default case instead.
                if (i + 1 >= args.Length) throw new ArgumentException("Nieznana opcja albo brak jej wartości: " + a);
                string v = args[++i];
                switch (a)
                {
                    case "--code": o.Code = v; break;
                    case "--signatures": o.Signatures = v; break;
                    case "--report": o.Report = v; break;
                    case "--search": o.Search = v; break;
                    case "--api": o.Api = v; break;
                    case "--user-profile": o.UserProfile = v; break;
                    case "--user-appdata": o.UserAppData = v; break;
                    case "--user-localappdata": o.UserLocalAppData = v; break;
                    case "--user-sid": o.UserSid = v; break;
                    case "--user-name": o.UserName = v; break;
                    case "--memory-pid":
                        int pid;
                        // NumberStyles.None accepts digits only, so -5, +5 or " 12" throw rather
                        // than parse.
                        if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out pid))
                            throw new ArgumentException("--memory-pid: to nie jest numer procesu: " + v);
                        o.MemoryPids.Add(pid);
                        break;
                    default: throw new ArgumentException("Nieznana opcja: " + a);
                }
            }
            return o;
        }
    }
}
