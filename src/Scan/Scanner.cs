/*
 * Runs a fixed series of Windows checks for traces of game cheats and macro tools, then turns the
 * results into one size-limited report. Run first calls Discover, which fills the shared
 * ScanContext with the process list, the detected game processes, the game folders and the user
 * folders that later steps read. Each step then fills one Section through RunSection, or extends
 * earlier sections through RunStep. Earlier steps also write TraceData td (Prefetch and BAM run
 * times, deletions, USN records), which later steps and the final Downgrade pass read, so the
 * order of the calls in Run matters. After the ratings pass, RunDeep adds three inventory
 * sections, and ReportBuilder serialises the sections in a fixed key order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using WarpSentinel.App;
using WarpSentinel.Core;
using WarpSentinel.Win;

namespace WarpSentinel.Scan
{
    /// <summary>
    /// One instance serves one scan: Run keeps adding to sections, deepMods and td and never clears
    /// them, and Get returns the first section with a key, so sections from a second Run on the
    /// same object would not be returned by Get.
    /// </summary>
    sealed class Scanner
    {
        /// <summary>
        /// Raised with the step index (0 to 11, the same positions as StepTitles) before each step
        /// starts; every raise checks for null, so leaving it unset is allowed.
        /// </summary>
        public Action<int> StepStarted;
        /// <summary>
        /// Sections report a state worked out by StepState; steps without their own section report
        /// the string their body returned, or "partial" if the body threw.
        /// </summary>
        public Action<int, string, int> StepFinished;   // stan: ok, partial, skipped, error; sekundy
        /// <summary>
        /// Receives only failures that have no section to record them in: Discover, the Downgrade
        /// pass and an exception escaping a RunStep body.
        /// </summary>
        public Action<string> Log;

        // Tytuły etapów i sekcji
        public static readonly string[] StepTitles = new[]
        {
            "Minecraft i launchery", "Uruchomione programy", "Prefetch", "BAM", "Dziennik dysku",
            "Kosz", "Ostatnie i pobrane", "Dzienniki Windows", "Makra myszki i klawiatury",
            "Ślady bez nazwy", "System", "Spisy dla sprawdzającego"
        };
        /// <summary>
        /// Keys match those given to RunSection and those created inside RunMemory and the AddDeep
        /// methods. "memory" and the three deep_ keys have no step of their own: they are produced
        /// inside steps 9 and 11.
        /// </summary>
        public static readonly Dictionary<string, string> SectionTitles = new Dictionary<string, string>
        {
            { "minecraft", "Minecraft i launchery" }, { "processes", "Uruchomione programy" },
            { "prefetch", "Prefetch" }, { "bam", "BAM - uruchamiane programy" },
            { "journal", "Dziennik dysku (48 h)" }, { "recycle", "Kosz" },
            { "recent", "Ostatnie i pobrane" }, { "eventlog", "Dzienniki Windows" },
            { "macros", "Makra myszki i klawiatury" }, { "system", "System" },
            { "memory", "Pamięć gry" }, { "deep_mods", "Spis modów" },
            { "deep_processes", "Spis uruchomionych programów" },
            { "deep_game_modules", "Spis bibliotek gry" }
        };

        readonly ScanContext ctx;
        readonly SignatureSet sig;
        readonly Privacy privacy;
        readonly FileHasher hasher;
        readonly string exeSha;
        /// <summary>
        /// Source of signature checks and file-existence tests for the unsigned-program, process,
        /// module and memory checks.
        /// </summary>
        readonly IPlatform pl = new WinPlatform();
        /// <summary>
        /// Shared scratch data: SectionPrefetch, SectionBam, SectionJournal and SectionRecycle
        /// write to it, and RunTraces, SectionMacros and Downgrade.Complete read it later, which is
        /// why Run keeps a fixed step order.
        /// </summary>
        readonly TraceData td = new TraceData();
        /// <summary>
        /// Kept in the order the sections finished. Get searches it by key, and Run later picks
        /// sections from it in a fixed key order for the report.
        /// </summary>
        readonly List<Section> sections = new List<Section>();
        /// <summary>
        /// Filled only by TestJar when it is called for a jar inside a mods folder (from
        /// SectionMinecraft), and read back by AddDeepMods in step 11.
        /// </summary>
        readonly List<Finding> deepMods = new List<Finding>();
        /// <summary>
        /// Stays "Windows" unless SectionSystem gets a caption from WMI. Run copies it into the
        /// report metadata after every step has finished.
        /// </summary>
        string osText = "Windows";

        public Scanner(ScanContext ctx, SignatureSet sig, Privacy privacy, FileHasher hasher, string exeSha)
        {
            // The constructor only stores its arguments; all system access starts in Run.
            this.ctx = ctx; this.sig = sig; this.privacy = privacy; this.hasher = hasher; this.exeSha = exeSha;
        }
        public ScanContext Context { get { return ctx; } }

        // ---------------------------------------------------------------- uruchamianie

        static long Now() { return TimeText.NowMs(); }
        /// <summary>
        /// Converts the megabyte limit to bytes with FileHasher.Mb, so Sha(path, 32) passes 32 *
        /// FileHasher.Mb. Callers treat an empty result as "no hash".
        /// </summary>
        string Sha(string path, long maxMb = 128) { return hasher.Sha256(path, maxMb * FileHasher.Mb); }

        /// <summary>
        /// Steps run strictly one after another on the calling thread. Discover must come first
        /// because almost every section reads ctx.AllProcs, GameInfos or GameRoots, and step 9 must
        /// follow steps 2 to 4 because it reads the Prefetch and BAM data and the journal section.
        /// </summary>
        public ScanResult Run(long startedAt)
        {
            // AddUnsignedPrograms measures its 24-hour window from this start time, not from the
            // time step 9 runs.
            td.ScanStartMs = startedAt;
            // A failure in Discover does not stop the scan; sections then work with whatever parts
            // of ctx were filled before the exception.
            try { Discover(); } catch (Exception e) { if (Log != null) Log("Nie wszystko udało się rozpoznać: " + e.Message); }

            // Step 0 also fills deepMods through TestJar, which AddDeepMods needs in step 11.
            RunSection(0, "minecraft", SectionMinecraft);
            RunSection(1, "processes", SectionProcesses);
            // Step 2 fills td.PrefetchRuns and td.PrefetchOff, which SectionMacros (step 8) and
            // AddUnsignedPrograms (step 9) read.
            RunSection(2, "prefetch", SectionPrefetch);
            // Step 3 fills td.BamRuns and td.BamPaths for the unsigned-program check in step 9.
            RunSection(3, "bam", SectionBam);
            // Step 4 fills td.Deleted48 and td.UsnRecords and creates the "journal" section that
            // RunTraces adds deleted programs to.
            RunSection(4, "journal", SectionJournal);
            RunSection(5, "recycle", SectionRecycle);
            RunSection(6, "recent", SectionRecent);
            RunSection(7, "eventlog", SectionEventLog);
            RunSection(8, "macros", SectionMacros);

            // Step 9 creates no section of its own: it adds findings to the existing journal and
            // processes sections and, when memory scanning is on, adds the "memory" section.
            RunStep(9, RunTraces);
            // The system step sets osText, which the report metadata uses below.
            RunSection(10, "system", SectionSystem);

            // obniżanie ocen dzieje się po całym skanowaniu, jednym miejscem
            try { Downgrade.Complete(sections, td, ctx.Where, Now()); }
            catch (Exception e) { if (Log != null) Log("Błąd przy porządkowaniu wyników: " + e.Message); }

            // The three inventory sections are added after the Downgrade pass, so they are not yet
            // in the list when Complete runs.
            RunStep(11, RunDeep);

            var community = new List<Section>();
            // The report order is this fixed key list, not the order in which the steps finished.
            // A key with no section, such as "memory" when memory scanning is off, is left out.
            foreach (string key in new[] { "minecraft", "processes", "prefetch", "bam", "journal", "recycle", "recent", "eventlog", "macros", "system", "memory", "deep_mods", "deep_processes", "deep_game_modules" })
            {
                Section s = Get(key);
                if (s != null) community.Add(s);
            }
            // Returns the report object paired with its JSON text. Now is passed as a delegate,
            // and MaxReportBytes is handed over as the size limit for the builder.
            KeyValuePair<JsonObj, string> r = ReportBuilder.BuildWithinLimit(new ReportMeta
            {
                Script = "exe-1.2.0",
                ScriptSha256 = exeSha, SignaturesVersion = sig.Version, Admin = ctx.IsAdmin,
                Os = osText, StartedAt = startedAt
            }, community, privacy, Now, ReportBuilder.MaxReportBytes);
            return new ScanResult { Report = r.Key, Json = r.Value, Sections = community };
        }

        /// <summary>
        /// Linear search that returns the first section with the key, or null if that step never
        /// added one.
        /// </summary>
        Section Get(string key)
        {
            foreach (Section s in sections) if (s.Key == key) return s;
            return null;
        }

        /// <summary>
        /// A section body that throws is still timed, noted, added and reported, so a failed step
        /// stays visible in the report. The rounded time is appended to the note: 2.4 s with no
        /// note gives "2 s", and 2.6 s with note "x" gives "x (3 s)".
        /// </summary>
        void RunSection(int step, string key, Action<Section> body)
        {
            if (StepStarted != null) StepStarted(step);
            Section s = new Section(key);
            Stopwatch sw = Stopwatch.StartNew();
            try { body(s); }
            catch (Exception e) { s.Status = "error"; s.Note = "błąd: " + e.Message; }
            sw.Stop();
            int secs = (int)Math.Round(sw.Elapsed.TotalSeconds);
            s.Note = string.IsNullOrEmpty(s.Note) ? secs + " s" : s.Note + " (" + secs + " s)";
            // Called only after the note is final, so the status update sees the complete note.
            s.UpdateStatus();
            sections.Add(s);
            if (StepFinished != null) StepFinished(step, StepState(s), secs);
        }

        /// <summary>
        /// Maps a section to a step state. A "skipped" section whose note contains the text "wyniki
        /// cz" counts as "partial", because the timeout notes written by the sections end with
        /// "wyniki częściowe". Other skips, such as those for missing admin rights, stay "skipped".
        /// </summary>
        static string StepState(Section s)
        {
            if (s.Status == "error") return "error";
            if (s.Status == "skipped") return s.Note != null && s.Note.IndexOf("wyniki cz", StringComparison.Ordinal) >= 0 ? "partial" : "skipped";
            return "ok";
        }

        // Etap, który nie tworzy własnej sekcji: sam zwraca swój stan
        void RunStep(int step, Func<string> body)
        {
            // Steps run here return their own state string; this wrapper only adds the start and
            // finish callbacks and the timing.
            if (StepStarted != null) StepStarted(step);
            Stopwatch sw = Stopwatch.StartNew();
            string state;
            // An exception turns the step into "partial" rather than "error", and it goes to Log
            // prefixed with the step title, because there is no section to carry the message.
            try { state = body(); }
            catch (Exception e) { if (Log != null) Log(StepTitles[step] + ": " + e.Message); state = "partial"; }
            sw.Stop();
            if (StepFinished != null) StepFinished(step, state, (int)Math.Round(sw.Elapsed.TotalSeconds));
        }

        public static ScanContext CreateContext(Options o)
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            bool admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            string profile = Environment.GetEnvironmentVariable("USERPROFILE") ?? "";
            if (!string.IsNullOrEmpty(o.UserProfile)) profile = o.UserProfile;
            if (string.IsNullOrEmpty(profile)) profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string appData = Environment.GetEnvironmentVariable("APPDATA") ?? "";
            if (!string.IsNullOrEmpty(o.UserAppData)) appData = o.UserAppData;
            else if (!string.IsNullOrEmpty(o.UserProfile) || string.IsNullOrEmpty(appData)) appData = PathText.Combine(profile, "AppData\\Roaming");
            string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            if (!string.IsNullOrEmpty(o.UserLocalAppData)) localAppData = o.UserLocalAppData;
            else if (!string.IsNullOrEmpty(o.UserProfile) || string.IsNullOrEmpty(localAppData)) localAppData = PathText.Combine(profile, "AppData\\Local");
            string sid = "";
            // Only NotImplementedException is caught here, so sid stays "" on that runtime. Any
            // other failure while reading the SID ends CreateContext.
            try { sid = id.User != null ? id.User.Value : ""; } catch (NotImplementedException) { }   // Mono
            if (!string.IsNullOrEmpty(o.UserSid)) sid = o.UserSid;
            string user = Environment.UserName ?? "";
            if (!string.IsNullOrEmpty(o.UserName)) user = o.UserName;
            return new ScanContext
            {
                IsAdmin = admin,
                Profile = profile.TrimEnd('\\'), AppData = appData.TrimEnd('\\'), LocalAppData = localAppData.TrimEnd('\\'),
                Sid = sid, UserName = user, MemoryScan = o.Memory, MemoryPids = new List<int>(o.MemoryPids)
            };
        }

        // ---------------------------------------------------------------- poznanie systemu i gry

        List<ProcInfo> ListProcesses()
        {
            // Lists processes through WMI first and falls back to the Process API when WMI throws
            // or returns nothing.
            var list = new List<ProcInfo>();
            try
            {
                // WMI provides the command line and session, which the game detection and the
                // session filter in AddDeepProcesses rely on.
                using (ManagementObjectSearcher srch = new ManagementObjectSearcher("SELECT ProcessId, Name, ExecutablePath, CommandLine, CreationDate, SessionId FROM Win32_Process"))
                using (ManagementObjectCollection col = srch.Get())
                {
                    foreach (ManagementObject mo in col)
                    {
                        // Each ManagementObject is disposed as soon as its fields are copied.
                        using (mo)
                        {
                            ProcInfo p = new ProcInfo
                            {
                                Pid = mo["ProcessId"] != null ? Convert.ToInt32(mo["ProcessId"]) : 0,
                                Name = mo["Name"] as string ?? "",
                                Exe = mo["ExecutablePath"] as string ?? "",
                                Session = mo["SessionId"] != null ? Convert.ToInt32(mo["SessionId"]) : -1
                            };
                            // A CreationDate that cannot be converted leaves Created unset; Ms
                            // later turns that into null.
                            string cd = mo["CreationDate"] as string;
                            if (!string.IsNullOrEmpty(cd)) { try { p.Created = ManagementDateTimeConverter.ToDateTime(cd); } catch (Exception) { } }
                            // linia poleceń bierze się tylko dla Javy i AutoHotkey
                            if (Jvm.IsJava(p.Name) || AhkName.IsMatch(p.Name)) p.Cmd = mo["CommandLine"] as string ?? "";
                            list.Add(p);
                        }
                    }
                }
                // An empty WMI result is treated like a failure and falls through to the Process
                // API.
                if (list.Count > 0) return list;
            }
            catch (Exception) { list.Clear(); }
            // The fallback never sets Cmd, so in this path Java and AhkName processes have no
            // command line to parse.
            foreach (Process proc in Process.GetProcesses())
            {
                using (proc)
                {
                    // ".exe" is appended below so that fallback names have the same form as WMI
                    // names, which name matching and AhkName expect.
                    ProcInfo p = new ProcInfo { Pid = proc.Id };
                    try { p.Name = proc.ProcessName + ".exe"; } catch (Exception) { continue; }   // the process has exited
                    // Reading MainModule can fail for processes of other users or other bitness;
                    // Exe then stays as ProcInfo initialises it.
                    try { p.Exe = proc.MainModule != null ? proc.MainModule.FileName : ""; } catch (Exception) { }
                    try { p.Created = proc.StartTime; } catch (Exception) { }
                    try { p.Session = proc.SessionId; } catch (Exception) { }
                    list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// Normalises a candidate game folder and adds it only if it exists. Quotes and spaces are
        /// trimmed and the result ends in exactly one backslash, so "C:\G\" and "\"C:\G\"" become
        /// one entry in the case-insensitive set. Paths that cannot be resolved are dropped
        /// silently.
        /// </summary>
        void AddRoot(HashSet<string> roots, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                string f = Path.GetFullPath(dir.Trim().Trim('"')).TrimEnd('\\');
                if (Directory.Exists(f)) roots.Add(f + "\\");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the per-user Shell Folders value under HKEY_USERS for ctx.Sid, so an overridden
        /// SID reads that account's folders. It returns fallback when the key or value is missing
        /// or empty, when the folder does not exist or when the registry read fails.
        /// </summary>
        string ShellFolder(string name, string fallback)
        {
            try
            {
                using (RegistryKey k = Microsoft.Win32.Registry.Users.OpenSubKey(ctx.Sid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders"))
                {
                    string v = k != null ? k.GetValue(name) as string : null;
                    if (!string.IsNullOrEmpty(v) && Directory.Exists(v)) return v;
                }
            }
            catch (Exception) { }
            return fallback;
        }

        /// <summary>
        /// Fills ctx in place: the process list, the detected games, the game folders, the Desktop,
        /// Downloads and Documents paths, and the Scope list. Each data source is wrapped on its
        /// own, so one unreadable file does not hide the others.
        /// </summary>
        void Discover()
        {
            ctx.AllProcs = ListProcesses();
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcInfo p in ctx.AllProcs)
            {
                // Running game processes add their game directory and become GameInfos that the
                // process, module, memory and attach checks use later.
                if (Jvm.IsGame(p.Name, p.Cmd))
                {
                    GameInfo gi = Jvm.ParseGame(p.Pid, p.Exe, p.Created, p.Cmd);
                    if (gi.GameDir.Length > 0) AddRoot(roots, gi.GameDir);
                    ctx.GameInfos.Add(gi);
                }
            }
            string ad = ctx.AppData;
            string pr = ctx.Profile;
            // A fixed list of launcher data folders under AppData and the profile; AddRoot keeps
            // only those that exist.
            foreach (string f in new[] {
                PathText.Combine(ad, ".minecraft"), PathText.Combine(ad, ".tlauncher"), PathText.Combine(ad, ".sklauncher"),
                PathText.Combine(ad, ".feather"), PathText.Combine(ad, "Badlion Client"), PathText.Combine(ad, "PrismLauncher"),
                PathText.Combine(ad, "PolyMC"), PathText.Combine(ad, "MultiMC"), PathText.Combine(ad, "ATLauncher"),
                PathText.Combine(ad, "gdlauncher_next"), PathText.Combine(ad, "gdlauncher_carbon"), PathText.Combine(ad, "com.modrinth.theseus"),
                PathText.Combine(ad, "ModrinthApp"), PathText.Combine(ad, ".technic"), PathText.Combine(pr, ".lunarclient"),
                PathText.Combine(pr, "curseforge\\minecraft"), PathText.Combine(pr, "MultiMC"), PathText.Combine(pr, "Desktop\\MultiMC"),
                PathText.Combine(pr, "Downloads\\MultiMC"), PathText.Combine(pr, "PrismLauncher")
            }) AddRoot(roots, f);
            try
            {
                // Each profile's gameDir in the launcher profile file becomes a root. A profile
                // without gameDir gives an empty value, which AddRoot ignores.
                string f = PathText.Combine(ad, ".minecraft\\launcher_profiles.json");
                if (File.Exists(f))
                {
                    var j = Json.Parse(File.ReadAllText(f, Encoding.UTF8));
                    JsonObj profiles = Json.Field(j, "profiles") as JsonObj;
                    if (profiles != null) foreach (var kv in profiles) AddRoot(roots, Json.Str(kv.Value, "gameDir"));
                }
            }
            catch (Exception) { }
            foreach (string cfg in new[] { PathText.Combine(ad, "PrismLauncher\\prismlauncher.cfg"), PathText.Combine(ad, "PolyMC\\polymc.cfg") })
            {
                try
                {
                    if (!File.Exists(cfg)) continue;
                    foreach (string line in File.ReadAllLines(cfg))
                    {
                        // A relative InstanceDir is resolved against the folder of the cfg file,
                        // so "InstanceDir=instances" in "X\app.cfg" becomes "X\instances".
                        Match m = Regex.Match(line, "^InstanceDir=(.+)$", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            string d = m.Groups[1].Value.Trim();
                            if (!Path.IsPathRooted(d)) d = PathText.Combine(Path.GetDirectoryName(cfg), d);
                            AddRoot(roots, d);
                        }
                    }
                }
                catch (Exception) { }
            }
            // Roots were collected in a case-insensitive set, so each folder appears once in
            // GameRoots.
            ctx.GameRoots.AddRange(roots);

            // Each shell folder falls back to the plain profile subfolder when the registry has no
            // usable value.
            ctx.Desktop = ShellFolder("Desktop", PathText.Combine(pr, "Desktop"));
            // The value read for this name is stored as ctx.Downloads, with the profile's
            // Downloads folder as the fallback.
            ctx.Downloads = ShellFolder("{374DE290-123F-4565-9164-39C4925E467B}", PathText.Combine(pr, "Downloads"));
            ctx.Documents = ShellFolder("Personal", PathText.Combine(pr, "Documents"));
            // Both the shell-folder location and the default profile location are added for
            // Downloads and Desktop, so files count whichever of the two folders the user has.
            foreach (string[] spec in new[] {
                new[] { ctx.Downloads, "downloads" }, new[] { PathText.Combine(pr, "Downloads"), "downloads" },
                new[] { ctx.Desktop, "desktop" }, new[] { PathText.Combine(pr, "Desktop"), "desktop" },
                new[] { PathText.Combine(pr, "OneDrive\\Desktop"), "desktop" }, new[] { PathText.Combine(ctx.LocalAppData, "Temp"), "temp" },
                new[] { ad, "appdata" }, new[] { ctx.LocalAppData, "appdata" }, new[] { PathText.Combine(pr, "AppData\\LocalLow"), "appdata" }
            })
            {
                if (!string.IsNullOrEmpty(spec[0]))
                {
                    // Each scope folder is stored as a full path ending in exactly one backslash;
                    // a path that cannot be resolved is skipped.
                    try { ctx.Scope.Add(new ScopeDir { Dir = Path.GetFullPath(spec[0]).TrimEnd('\\') + "\\", Kind = spec[1] }); }
                    catch (Exception) { }
                }
            }
        }

        // ---------------------------------------------------------------- wyszukiwanie plików

        static List<string> FilesLimited(string root, int depth, ICollection<string> extensions, int max, DateTime deadline)
        {
            // Breadth-first search that keeps files whose PathText.Ext value is in extensions.
            // Depth 0 lists only root; depth 2 also lists children and grandchildren. max counts
            // every file seen, matching or not, so with max 5000 the search stops at the 5001st
            // file. The deadline is checked once per directory, reparse points are not entered,
            // and an unreadable directory is skipped. A missing root gives an empty list.
            var res = new List<string>();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return res;
            var queue = new Queue<KeyValuePair<string, int>>();
            queue.Enqueue(new KeyValuePair<string, int>(root, 0));
            int seen = 0;
            while (queue.Count > 0)
            {
                if (DateTime.UtcNow > deadline) break;
                KeyValuePair<string, int> item = queue.Dequeue();
                try
                {
                    foreach (string f in Directory.EnumerateFiles(item.Key))
                    {
                        seen++;
                        if (seen > max) return res;
                        if (extensions.Contains(PathText.Ext(f))) res.Add(f);
                    }
                }
                catch (Exception) { }
                if (item.Value < depth)
                {
                    // Skipping reparse points keeps junctions and symlinks from leading the search
                    // into loops or into folders outside the root.
                    try { foreach (string d in Directory.EnumerateDirectories(item.Key)) if (!FileAttr.IsReparse(d)) queue.Enqueue(new KeyValuePair<string, int>(d, item.Value + 1)); }
                    catch (Exception) { }
                }
            }
            return res;
        }

        /// <summary>
        /// Null stays null, and a time that TimeText cannot convert also gives null instead of
        /// throwing.
        /// </summary>
        static long? Ms(DateTime? d) { if (!d.HasValue) return null; try { return TimeText.ToMs(d.Value); } catch (Exception) { return null; } }

        static string Env(string name) { return Environment.GetEnvironmentVariable(name) ?? ""; }

        /// <summary>
        /// Returns SystemRoot with one trailing backslash, or "" when the variable is unset.
        /// Callers check Length &gt; 0 before StartsWith, since every path starts with "".
        /// </summary>
        static string WinRoot()
        {
            string r = Env("SystemRoot");
            return r.Length > 0 ? r.TrimEnd('\\') + "\\" : "";
        }

        // ---------------------------------------------------------------- ślady bez nazwy

        string RunTraces()
        {
            // The step is "partial" if any of its three parts fails, but a failure in one part
            // does not stop the others.
            bool partial = false;
            // Both parts depend on sections that steps 4 and 1 created. If a section is missing,
            // its part is skipped without counting as a failure.
            Section journal = Get("journal");
            if (journal != null)
            {
                try { Traces.AddDeletedPrograms(journal, ctx, td, sig, pl, DateTime.Now); }
                catch (Exception e) { partial = true; journal.AddNote("usunięte programy: błąd: " + e.Message); }
                // UpdateStatus is called again because findings were added after RunSection had
                // already updated the status.
                journal.UpdateStatus();
            }
            Section procs = Get("processes");
            if (procs != null)
            {
                try { AddUnsignedPrograms(procs); }
                catch (Exception e) { partial = true; procs.AddNote("programy bez podpisu: błąd: " + e.Message); }
                procs.UpdateStatus();
            }
            // RunMemory returns true when memory scanning is off, so a disabled scan does not make
            // the step partial.
            if (!RunMemory()) partial = true;
            return partial ? "partial" : "ok";
        }

        /// <summary>
        /// Merges run evidence by lower-cased path. The first source creates the entry. A later
        /// source replaces Run and Src when the stored Run is unknown or older; Running, once set,
        /// stays set. A BAM run at 10:00 followed by a running process started at 11:00 gives Run
        /// 11:00, Src "" and Running true.
        /// </summary>
        static void AddRunCand(Dictionary<string, RunCand> map, string path, long? run, string src, bool running = false)
        {
            if (string.IsNullOrEmpty(path)) return;
            string key = path.ToLowerInvariant();
            RunCand c;
            if (!map.TryGetValue(key, out c))
            {
                map[key] = new RunCand { Path = path, Run = run, Src = src, Running = running };
                return;
            }
            if (running) c.Running = true;
            if (!c.Run.HasValue || (run.HasValue && run.Value > c.Run.Value)) { c.Run = run; c.Src = src; }
        }

        /// <summary>
        /// Returns "" when the module path cannot be read, and an empty SelfPath then matches no
        /// candidate.
        /// </summary>
        static string ReadSelfPath()
        {
            try { return Process.GetCurrentProcess().MainModule.FileName; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Finds programs run in the last day from the user's folders whose signature check reports
        /// them as unsigned, bad or untrusted. Candidates come from BAM, from running processes and
        /// from Prefetch names of .exe files on the Desktop and in Downloads. They are filtered,
        /// sorted newest first, checked within 45 seconds and 150 signature checks, and at most 40
        /// are reported, with hashes for at most the first 25.
        /// </summary>
        void AddUnsignedPrograms(Section s)
        {
            long started = td.ScanStartMs;
            // The window is 24 hours back from the scan start recorded in Run, not from the time
            // this step runs.
            long dayAgo = started - TimeText.DayMs;
            DateTime deadline = DateTime.UtcNow.AddSeconds(45);
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GameInfo g in ctx.GameInfos) if (g.Exe.Length > 0) ours.Add(g.Exe);

            var map = new Dictionary<string, RunCand>(StringComparer.Ordinal);
            foreach (var kv in td.BamRuns)
            {
                string bp;
                // td.BamRuns is keyed by the lower-cased path from SectionBam, and td.BamPaths
                // gives back the path in its original case for the finding.
                if (kv.Value < dayAgo || !td.BamPaths.TryGetValue(kv.Key, out bp)) continue;
                AddRunCand(map, bp, kv.Value, "BAM");
            }
            foreach (ProcInfo p in ctx.AllProcs)
            {
                if (p.Exe.Length == 0) continue;
                // A running process with an unknown start time gets the scan start, so it always
                // falls inside the last-day window.
                long start = Ms(p.Created) ?? started;
                AddRunCand(map, p.Exe, start, "", true);
            }
            if (td.PrefetchRuns.Count > 0)
            {
                var importantDirs = new List<string>();
                foreach (string d in new[] { ctx.Downloads, ctx.Desktop, PathText.Combine(ctx.Profile, "OneDrive\\Desktop") })
                    if (!string.IsNullOrEmpty(d) && !importantDirs.Contains(d)) importantDirs.Add(d);
                var exts = new HashSet<string>(new[] { ".exe" });
                foreach (string d in importantDirs)
                    foreach (string f in FilesLimited(d, 2, exts, 5000, deadline))
                    {
                        // The match is by file name only, so an .exe in Downloads counts if any
                        // Prefetch entry with the same name ran in the last day; the source label
                        // says the match was by name.
                        long? ran = td.PrefetchRun(PathText.Leaf(f));
                        if (ran.HasValue && ran.Value >= dayAgo) AddRunCand(map, f, ran.Value, "Prefetch, po nazwie");
                    }
            }

            var cands = new List<RunCand>();
            foreach (RunCand c in map.Values)
            {
                string p = c.Path;
                // Each filter drops one kind of known or unusable candidate: paths without a drive
                // letter, non-.exe files, paths outside the user folders, the detected game
                // executables, names already on the signature list, launcher files, Java or
                // uninstallers inside game folders, Java in the runtime folders matched by
                // MojangRuntime, files that no longer exist, and this program itself.
                if (!DrivePath.IsMatch(p) || PathText.Ext(p) != ".exe") continue;
                string scope = ctx.UserScope(p);
                if (scope.Length == 0) continue;
                // Old or unknown run times are dropped unless the program is running now from a
                // scope other than "appdata". A process started 30 hours ago from Downloads stays;
                // one from AppData is dropped.
                if ((!c.Run.HasValue || c.Run.Value < dayAgo) && !(c.Running && scope != "appdata")) continue;
                if (ours.Contains(p)) continue;
                string leaf = PathText.Leaf(p);
                if (sig.FindName(leaf) != null) continue;
                if (Traces.LauncherFile.IsMatch(leaf)) continue;
                if (ctx.Where(p) == "minecraft" && JavaOrUninstaller.IsMatch(leaf)) continue;
                if (JavaExe.IsMatch(leaf) && MojangRuntime.IsMatch(p)) continue;
                if (!File.Exists(p)) continue;
                if (string.Equals(p, SelfPath, StringComparison.OrdinalIgnoreCase)) continue;
                cands.Add(c);
            }
            long? gameStartLimit = ctx.GameStartMs();
            // Newest runs first, so the 150-check and 40-finding limits keep the latest programs.
            // Candidates with no run time sort as 0, which puts them last.
            Traces.StableSortDesc(cands, x => x.Run ?? 0);
            int checkedCount = 0, unsignedCount = 0, hashedCount = 0;
            bool timedOut = false;
            DateTime now = DateTime.Now;
            foreach (RunCand c in cands)
            {
                // checkedCount counts signature checks, including ones that turn out valid, so at
                // most 150 files are checked per scan.
                if (checkedCount >= 150) break;
                if (DateTime.UtcNow > deadline) { timedOut = true; break; }
                checkedCount++;
                // Samego siebie rozpoznaje się po skrócie pliku
                if (PathText.Leaf(c.Path).StartsWith("WarpSentinel", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Sha(c.Path, 32), exeSha, StringComparison.OrdinalIgnoreCase)) continue;
                FileSig sg = pl.Signature(c.Path);
                // Only these three statuses count as unsigned; any other status, such as a valid
                // signature, drops the file.
                if (sg.Status != "NotSigned" && sg.Status != "Bad" && sg.Status != "Untrusted") continue;
                unsignedCount++;
                // The count keeps rising past 40 so the note shows the true total, but no more
                // findings are added.
                if (unsignedCount > 40) continue;
                string detail = "uruchomiony " + TimeText.Short(c.Run, now);
                if (c.Src.Length > 0) detail += " (" + c.Src + ")";
                if (c.Running) detail += ", działa teraz";
                detail += "; " + sg.Text;
                string scopeName = ScanContext.ScopeName(ctx.UserScope(c.Path));
                if (scopeName.Length > 0) detail += "; " + scopeName;
                // The game start from ctx.GameStartMs marks programs first run at or after the
                // game started.
                if (gameStartLimit.HasValue && c.Run.HasValue && c.Run.Value >= gameStartLimit.Value) detail += "; UWAGA: uruchomiony po starcie gry (" + TimeText.Short(gameStartLimit, now) + ")";
                string sha = "";
                // Hashing is limited to the first 25 reported files because each hash reads up to
                // 32 MB.
                if (hashedCount < 25) { hashedCount++; sha = Sha(c.Path, 32); }
                s.Add(new Finding { Kind = "unsigned_recent", Name = PathText.Leaf(c.Path), Raw = c.Path, Detail = detail,
                    Level = "suspicious", Where = ctx.Where(c.Path), Time = FileAttr.ModifiedMs(c.Path), LastRun = c.Run, Sha256 = sha, Sig = "generic" });
            }
            // The note always shows both counts, including zeros, and then the cap and timeout
            // notices when they apply.
            string n = "niepodpisanych programów z ostatniej doby: " + unsignedCount + " (sprawdzonych podpisów: " + checkedCount + ")";
            if (unsignedCount > 40) n += " - pokazano 40 najnowszych";
            if (timedOut) n += " - przerwano po limicie czasu";
            s.AddNote(n);
        }

        /// <summary>
        /// Builds the inventory sections after the Downgrade pass. The step is "partial" if any of
        /// them ended in "error"; a timed-out inventory marked "skipped" still counts as "ok" here.
        /// </summary>
        string RunDeep()
        {
            AddDeepMods();
            AddDeepProcesses();
            AddDeepGameModules();
            foreach (string k in new[] { "deep_mods", "deep_processes", "deep_game_modules" })
                if (Get(k) != null && Get(k).Status == "error") return "partial";
            return "ok";
        }

        /// <summary>
        /// Copies the mod-jar list that TestJar gathered during SectionMinecraft. The inventory
        /// inherits that section's error or skipped state, because a failed or cut-short game scan
        /// means the list is incomplete.
        /// </summary>
        void AddDeepMods()
        {
            Section s = new Section("deep_mods");
            try
            {
                foreach (Finding f in deepMods) s.AddRaw(f);
                string n = "pozycji: " + s.Items.Count;
                Section main = Get("minecraft");
                if (main != null && main.Status == "error") { s.Status = "error"; n += ", sekcja Minecraft zakończyła się błędem - spis niepełny"; }
                else if (main != null && main.Status == "skipped") { s.Status = "skipped"; n += ", przerwano po limicie czasu - wyniki częściowe"; }
                s.Note = n;
            }
            catch (Exception e) { s.Status = "error"; s.Note = "błąd: " + e.Message; }
            sections.Add(s);
        }

        /// <summary>
        /// Lists the processes of this program's own session, one entry per executable path, with a
        /// signature check and a hash per entry within 45 seconds. If the session cannot be read,
        /// every process outside session 0 is kept instead.
        /// </summary>
        void AddDeepProcesses()
        {
            Section s = new Section("deep_processes");
            try
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                int session = -1;
                try { using (Process me = Process.GetCurrentProcess()) session = me.SessionId; } catch (Exception) { session = -1; }
                string winRoot = WinRoot();
                var groups = new Dictionary<string, ProcGroup>(StringComparer.Ordinal);
                var order = new List<ProcGroup>();
                int counted = 0;
                foreach (ProcInfo p in ctx.AllProcs)
                {
                    bool keep = session >= 0 ? p.Session == session : p.Session != 0;
                    if (!keep) continue;
                    counted++;
                    // Processes with a known path are grouped by lower-cased path and the rest by
                    // name under a "name:" key. Three javaw.exe processes from one folder become
                    // one group with Procs 3.
                    string key = p.Exe.Length > 0 ? p.Exe.ToLowerInvariant() : "name:" + p.Name.ToLowerInvariant();
                    ProcGroup g;
                    if (!groups.TryGetValue(key, out g))
                    {
                        g = new ProcGroup { Name = p.Exe.Length > 0 ? PathText.Leaf(p.Exe) : p.Name, Exe = p.Exe };
                        groups[key] = g; order.Add(g);
                    }
                    g.Procs++;
                    long? st = Ms(p.Created);
                    // The group keeps the earliest known start time among its processes.
                    if (st.HasValue && (!g.Start.HasValue || st.Value < g.Start.Value)) g.Start = st;
                    // Java flag tokens from all processes of the group are merged without repeats,
                    // keeping first-seen order.
                    if (Jvm.IsJava(p.Name) && p.Cmd.Length > 0)
                        foreach (string tok in Jvm.FlagTokens(p.Cmd)) if (!g.Flags.Contains(tok)) g.Flags.Add(tok);
                }
                Func<ProcGroup, bool> inWindows = g => winRoot.Length > 0 && g.Exe.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase);
                // Programs outside the Windows folder come first, then each half is sorted by name
                // ignoring case.
                List<ProcGroup> list = order.OrderBy(g => inWindows(g) ? 1 : 0).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
                bool timedOut = false;
                foreach (ProcGroup g in list)
                {
                    var bits = new List<string>();
                    string sha = "";
                    if (g.Exe.Length > 0)
                    {
                        // After the deadline the remaining groups are still listed, but their
                        // signature text is a placeholder and they get no hash.
                        if (DateTime.UtcNow > deadline)
                        {
                            timedOut = true;
                            bits.Add("podpisu nie sprawdzono (limit czasu)");
                        }
                        else
                        {
                            bits.Add(pl.Signature(g.Exe).Text);
                            // Executables inside the Windows folder get a signature check but no
                            // hash.
                            if (!inWindows(g)) sha = Sha(g.Exe, 32);
                        }
                    }
                    else bits.Add("ścieżki programu nie da się odczytać");
                    bits.Add("procesów: " + g.Procs);
                    if (g.Flags.Count > 0) bits.Add("flagi Javy: " + string.Join(" ", g.Flags));
                    s.AddRaw(new Finding
                    {
                        Kind = "process",
                        Name = g.Name,
                        Raw = g.Exe,
                        Detail = string.Join("; ", bits),
                        Where = g.Exe.Length > 0 ? ctx.Where(g.Exe) : "",
                        Time = g.Start,
                        Size = g.Exe.Length > 0 ? FileAttr.Size(g.Exe) : null,
                        Sha256 = sha
                    });
                }
                s.Note = "pozycji: " + s.Items.Count + ", procesów: " + counted;
                // A timeout marks the inventory "skipped" and says in the note that the results
                // are partial.
                if (timedOut) { s.Status = "skipped"; s.Note += ", limit czasu - część bez podpisu, wyniki częściowe"; }
            }
            catch (Exception e) { s.Status = "error"; s.Note = "błąd: " + e.Message; }
            sections.Add(s);
        }

        /// <summary>
        /// Lists every module loaded into the detected game processes, with each path counted once
        /// across all of them, ignoring case. Modules outside the Windows folder get a signature
        /// check and a hash until a 45-second deadline; modules inside it are listed without
        /// either.
        /// </summary>
        void AddDeepGameModules()
        {
            Section s = new Section("deep_game_modules");
            try
            {
                if (ctx.GameInfos.Count == 0) { s.Status = "skipped"; s.Note = "gra nie jest uruchomiona"; }
                else
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                    string winRoot = WinRoot();
                    var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var outside = new List<string>();
                    var winMods = new List<string>();
                    int missing = 0;
                    foreach (GameInfo gi in ctx.GameInfos)
                    {
                        // ModulesOf returns null when a process could not be read; such processes
                        // are counted in missing and skipped.
                        List<string> mods = ModulesOf(gi.Pid);
                        if (mods == null) { missing++; continue; }
                        foreach (string path in mods)
                        {
                            if (path.Length == 0 || !dedup.Add(path)) continue;
                            if (winRoot.Length > 0 && path.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase)) winMods.Add(path);
                            else outside.Add(path);
                        }
                    }
                    bool timedOut = false;
                    foreach (string path in outside)
                    {
                        bool exists = File.Exists(path);
                        string sigText = "podpisu nie sprawdzono (limit czasu)";
                        string sha = "";
                        // After the deadline the module is still listed, with the placeholder text
                        // and no hash.
                        if (DateTime.UtcNow > deadline) timedOut = true;
                        else
                        {
                            sigText = pl.Signature(path).Text;
                            // A module file that no longer exists is not hashed and is marked
                            // Deleted.
                            if (exists) sha = Sha(path, 64);
                        }
                        s.AddRaw(new Finding
                        {
                            Kind = "module",
                            Name = PathText.Leaf(path),
                            Raw = path,
                            Detail = sigText,
                            Where = ctx.Where(path),
                            Time = FileAttr.ModifiedMs(path),
                            Size = exists ? FileAttr.Size(path) : null,
                            Sha256 = sha,
                            Deleted = !exists
                        });
                    }
                    foreach (string path in winMods)
                    {
                        s.AddRaw(new Finding
                        {
                            Kind = "module",
                            Name = PathText.Leaf(path),
                            Raw = path,
                            Detail = "folder Windows",
                            Where = ctx.Where(path),
                            Time = FileAttr.ModifiedMs(path),
                            Deleted = !File.Exists(path)
                        });
                    }
                    s.Note = "pozycji: " + s.Items.Count + " (spoza folderu Windows: " + outside.Count + ")";
                    // If every game process failed and nothing was listed, the note is replaced
                    // with a clearer message; if only some failed, a warning is appended.
                    if (missing > 0 && s.Items.Count == 0) { s.Status = "skipped"; s.Note = "biblioteki procesu gry niedostępne"; }
                    else if (missing > 0) s.Note += ", części procesów gry nie dało się odczytać";
                    if (timedOut) { s.Status = "skipped"; s.Note += ", limit czasu - część bez podpisu i skrótu, wyniki częściowe"; }
                }
            }
            catch (Exception e) { s.Status = "error"; s.Note = "błąd: " + e.Message; }
            sections.Add(s);
        }

        /// <summary>
        /// Returns search roots for a named scope: "game" gives the game folders without a trailing
        /// backslash, "profile" gives the profile folder, and "drives" gives every fixed drive that
        /// is ready. Any other scope gives an empty list. FileSearch.Dedupe is applied to the
        /// result.
        /// </summary>
        public static List<string> SearchRoots(ScanContext ctx, string scope)
        {
            var list = new List<string>();
            switch (scope)
            {
                case "game": foreach (string r in ctx.GameRoots) list.Add(r.TrimEnd('\\')); break;
                case "profile": if (ctx.Profile.Length > 0) list.Add(ctx.Profile); break;
                case "drives":
                    try
                    {
                        foreach (DriveInfo d in DriveInfo.GetDrives())
                        {
                            try { if (d.DriveType == DriveType.Fixed && d.IsReady) list.Add(d.RootDirectory.FullName); }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                    break;
            }
            return FileSearch.Dedupe(list);
        }

        // ---------------------------------------------------------------- Prefetch

        static readonly Regex AhkName = new Regex("^AutoHotkey", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches java.exe, javaw.exe or "unins" plus digits and ".exe"; used to skip such files
        /// inside game folders in the unsigned-program check.
        /// </summary>
        static readonly Regex JavaOrUninstaller = new Regex("^(javaw?|unins\\d+)\\.exe$", RegexOptions.IgnoreCase);
        static readonly Regex JavaExe = new Regex("^javaw?\\.exe$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a path with a \runtime\ folder followed by one of the named runtime folder
        /// names; Java found there is not treated as an unknown program.
        /// </summary>
        static readonly Regex MojangRuntime = new Regex("\\\\runtime\\\\(java-runtime-[a-z]+|jre-legacy|jre-x64)\\\\", RegexOptions.IgnoreCase);
        /// <summary>
        /// Requires a path that starts with a drive letter, so device paths and relative paths are
        /// left out.
        /// </summary>
        static readonly Regex DrivePath = new Regex("^[A-Za-z]:\\\\");
        /// <summary>
        /// Read once when the class is first used; "" if the path cannot be read.
        /// </summary>
        static readonly string SelfPath = ReadSelfPath();
        /// <summary>
        /// Group 1 is the executable name before the dash and eight hex digits, so
        /// "TOOL.EXE-1A2B3C4D.pf" gives "TOOL.EXE".
        /// </summary>
        static readonly Regex PrefetchName = new Regex("^(.+)-[0-9A-Fa-f]{8}\\.pf$");
        /// <summary>
        /// Folders that launchers manage themselves (libraries, runtimes, assets, caches and
        /// similar); deleted files inside them are not reported as deletions from the game folder.
        /// </summary>
        static readonly Regex LauncherManaged = new Regex("\\\\(\\.lunarclient\\\\(offline|jre|licenses|logs|cache)|libraries|runtime|assets|webcache2?|meta\\\\java_versions)\\\\", RegexOptions.IgnoreCase);
        static readonly Regex DevicePath = new Regex("^\\\\Device\\\\(HarddiskVolume\\d+)\\\\(.+)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Keeps the first seven fractional-second digits and drops the rest, so ".123456789"
        /// becomes ".1234567", which DateTime.Parse accepts.
        /// </summary>
        static readonly Regex Fraction = new Regex("(\\.\\d{7})\\d+");
        /// <summary>
        /// Folder names that the game-folder walk in SectionMinecraft never enters, compared
        /// case-insensitively against the lower-cased name.
        /// </summary>
        static readonly HashSet<string> SkipDirNames = new HashSet<string>(new[] {
            "assets", "libraries", "versions", "runtime", "jre", "java", "natives", "logs", "crash-reports", "screenshots",
            "saves", "resourcepacks", "texturepacks", "shaderpacks", "cache", "caches", "webcache", "gpucache", "code cache",
            "blob_storage", "backups", ".git", "node_modules", "schematics", "replay_recordings", ".mixin.out", ".cache", "temp",
            "tmp", "journeymap", "xaero", "emotes", ".bobby", "dumps", "icons", "skins", "themes", "translations", "java-runtime",
            "meta", "local storage", "session storage", "indexeddb", "service worker", "dawncache", "grshadercache" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Needs admin rights to list the Prefetch folder. Every .pf file updates td.PrefetchRuns,
        /// even when the name is not on the signature list, because later steps look names up
        /// there. The file's last write time is used as the last run and its creation time as the
        /// first run.
        /// </summary>
        void SectionPrefetch(Section s)
        {
            if (!ctx.IsAdmin) { s.Status = "skipped"; s.Note = "brak uprawnień administratora"; return; }
            string dir = PathText.Combine(Env("SystemRoot"), "Prefetch");
            string[] files;
            try { files = Directory.GetFiles(dir, "*.pf"); }
            catch (Exception) { s.Status = "skipped"; s.Note = "folder Prefetch niedostępny"; return; }
            foreach (string f in files)
            {
                Match m = PrefetchName.Match(PathText.Leaf(f));
                if (!m.Success) continue;
                string exe = m.Groups[1].Value;
                long? lastRun = null, created = null;
                // If either time read fails, the values read up to that point stay and the rest
                // stay null.
                try { lastRun = TimeText.ToMs(File.GetLastWriteTimeUtc(f)); created = TimeText.ToMs(File.GetCreationTimeUtc(f)); }
                catch (Exception) { }
                // Keys are upper-cased; the prefix test in SectionMacros uses an ordinal
                // comparison and depends on this.
                td.SetMax(td.PrefetchRuns, exe.ToUpperInvariant(), lastRun);
                NameHit nh = sig.FindName(exe);
                if (nh != null)
                    s.Add(new Finding { Kind = "prefetch", Name = exe, Detail = "pierwsze uruchomienie: " + TimeText.Full(created),
                        Label = nh.Label, Level = nh.Level, Where = "elsewhere", Time = created, LastRun = lastRun, Sig = nh.SigKind });
            }
            try
            {
                using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\\PrefetchParameters"))
                {
                    object v = k != null ? k.GetValue("EnablePrefetcher") : null;
                    // A registry value of 0 means the prefetcher is off, which is reported as
                    // suspicious.
                    if (v != null && Convert.ToInt32(v) == 0)
                        s.Add(new Finding { Kind = "prefetch_off", Name = "Prefetch wyłączony", Detail = "EnablePrefetcher = 0 w rejestrze",
                            Label = "Prefetch nie zapisuje śladów", Level = "suspicious" });
                }
            }
            catch (Exception) { }
            try
            {
                using (ManagementObjectSearcher srch = new ManagementObjectSearcher("SELECT State, StartMode FROM Win32_Service WHERE Name='SysMain'"))
                using (ManagementObjectCollection col = srch.Get())
                    foreach (ManagementObject mo in col)
                    using (mo)
                    {
                        string state = mo["State"] as string ?? "", startMode = mo["StartMode"] as string ?? "";
                        // The service is reported when it is disabled or in any state other than
                        // "Running", and td.PrefetchOff records that new runs may be missing.
                        if (startMode == "Disabled" || state != "Running")
                        {
                            string what = startMode == "Disabled" ? "wyłączona" : "zatrzymana";
                            s.Add(new Finding { Kind = "prefetch_off", Name = "Usługa SysMain " + what,
                                Label = "Prefetch nie zapisuje śladów", Level = "suspicious",
                                Detail = "bez tej usługi Prefetch nie zapisuje nowych uruchomień (stan: " + state + ", uruchamianie: " + startMode + ") – częsta „optymalizacja”, ale też sposób na ukrycie śladów" });
                            td.PrefetchOff = true;
                        }
                    }
            }
            catch (Exception) { }
            s.Note = "plików Prefetch: " + files.Length;
            if (td.PrefetchOff) s.Note += " – nowe uruchomienia się nie zapisują (SysMain)";
        }

        // ---------------------------------------------------------------- BAM

        static Dictionary<string, string> DeviceVolumes(IEnumerable<string> devicePaths)
        {
            // Maps NT volume names like HarddiskVolume3 to drive letters. First each drive
            // letter's device target is read with QueryDosDevice, and the first letter found for a
            // volume wins. For volumes still unknown, up to 40 relative paths from devicePaths are
            // tried on each ready fixed or removable drive, and the drive where most of them exist
            // is chosen. With 12 hits on D: and 30 on E:, the volume maps to E:. With zero hits it
            // stays unmapped, and a tie keeps the earlier drive.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // d.Name is like "C:\", so the first two characters give the "C:" form that
                    // QueryDosDevice expects.
                    string dos = d.Name.Substring(0, 2);
                    var target = new StringBuilder(1024);
                    if (Native.QueryDosDevice(dos, target, target.Capacity) > 0)
                    {
                        Match m = Regex.Match(target.ToString(), "^\\\\Device\\\\(HarddiskVolume\\d+)$", RegexOptions.IgnoreCase);
                        if (m.Success && !map.ContainsKey(m.Groups[1].Value)) map[m.Groups[1].Value] = dos;
                    }
                }
                catch (Exception) { }
            }
            var unknown = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string dp in devicePaths)
            {
                Match m = Regex.Match(dp, "^\\\\Device\\\\(HarddiskVolume\\d+)\\\\(.+)$", RegexOptions.IgnoreCase);
                if (!m.Success || map.ContainsKey(m.Groups[1].Value)) continue;
                List<string> rel;
                if (!unknown.TryGetValue(m.Groups[1].Value, out rel)) unknown[m.Groups[1].Value] = rel = new List<string>();
                if (rel.Count < 40) rel.Add(m.Groups[2].Value);
            }
            if (unknown.Count > 0)
            {
                var drives = new List<string>();
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try { if (d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)) drives.Add(d.Name.Substring(0, 2)); }
                    catch (Exception) { }
                }
                foreach (var kv in unknown)
                {
                    string best = null;
                    int bestn = 0;
                    foreach (string drive in drives)
                    {
                        int hits = 0;
                        foreach (string rel in kv.Value) if (File.Exists(drive + "\\" + rel)) hits++;
                        if (hits > bestn) { best = drive; bestn = hits; }
                    }
                    if (best != null) map[kv.Key] = best;
                }
            }
            return map;
        }

        /// <summary>
        /// Reads per-user BAM entries, which need admin rights. Each value under the user's key
        /// whose name starts with "\Device\" holds binary data whose first 8 bytes are read as a
        /// FILETIME. Entries older than 7 days are dropped, device paths are turned into drive
        /// paths where possible, and every entry updates td.BamRuns and td.BamPaths for the
        /// unsigned-program check.
        /// </summary>
        void SectionBam(Section s)
        {
            if (!ctx.IsAdmin) { s.Status = "skipped"; s.Note = "brak uprawnień administratora"; return; }
            long cutoff = Now() - 7 * TimeText.DayMs;
            var raw = new List<KeyValuePair<string, long>>();
            bool any = false;
            // Both registry layouts are tried, and any key that opens counts as a source; the
            // section is skipped only when neither exists.
            foreach (string basePath in new[] { "SYSTEM\\CurrentControlSet\\Services\\bam\\State\\UserSettings\\" + ctx.Sid, "SYSTEM\\CurrentControlSet\\Services\\bam\\UserSettings\\" + ctx.Sid })
            {
                RegistryKey k;
                try { k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(basePath); }
                catch (Exception) { continue; }
                if (k == null) continue;
                any = true;
                using (k)
                {
                    foreach (string name in k.GetValueNames())
                        if (name.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[] bin = k.GetValue(name) as byte[];
                            if (bin != null && bin.Length >= 8)
                            {
                                long t;
                                // A FILETIME out of range makes the conversion throw, and that
                                // value is skipped.
                                try { t = TimeText.ToMs(DateTime.FromFileTimeUtc(BitConverter.ToInt64(bin, 0))); }
                                catch (Exception) { continue; }
                                if (t >= cutoff) raw.Add(new KeyValuePair<string, long>(name, t));
                            }
                        }
                }
            }
            if (!any) { s.Status = "skipped"; s.Note = "rejestr BAM niedostępny (starszy Windows albo brak dostępu)"; return; }

            Dictionary<string, string> vols = DeviceVolumes(raw.Select(kv => kv.Key));
            int outsideAppData = 0, temp = 0;
            foreach (var kv in raw)
            {
                string path = kv.Key;
                Match dm = DevicePath.Match(path);
                string disk;
                // A path whose volume could not be mapped stays in \Device\ form; since the
                // existence test below only runs on drive paths, such an entry is treated as still
                // existing.
                if (dm.Success && vols.TryGetValue(dm.Groups[1].Value, out disk)) path = disk + "\\" + dm.Groups[2].Value;
                string norm = path.ToLowerInvariant();
                td.SetMax(td.BamRuns, norm, kv.Value);
                td.BamPaths[norm] = path;
                string leaf = PathText.Leaf(path);
                bool exists = true;
                if (Regex.IsMatch(path, "^[A-Za-z]:\\\\")) exists = File.Exists(path);
                string where = ctx.Where(path);
                NameHit nh = sig.FindName(leaf);
                if (nh != null)
                {
                    string d = "uruchomiony w ostatnich 7 dniach";
                    if (!exists) d += ", pliku już nie ma";
                    s.Add(new Finding { Kind = "bam", Name = leaf, Raw = path, Detail = d, Label = nh.Label, Level = nh.Level,
                        Where = where, LastRun = kv.Value, Deleted = !exists, Sig = nh.SigKind });
                }
                else if (!exists && PathText.Ext(leaf) == ".exe" && path.StartsWith(ctx.Profile + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Only deleted .exe files under the profile reach this branch. From a game
                    // folder they become findings; runs from archive extraction folders under Temp
                    // (the Rar$EX, 7z plus one letter or digit, and Temp plus digit plus
                    // underscore patterns) are only counted; others outside AppData\Local\Temp are
                    // counted as deleted user programs; the rest under Temp are ignored.
                    if (where == "minecraft")
                        s.Add(new Finding { Kind = "bam_deleted", Name = leaf, Raw = path, Detail = "program z folderu gry uruchomiony w 7 dniach, pliku już nie ma",
                            Level = "suspicious", Where = where, LastRun = kv.Value, Deleted = true, Sig = "generic" });
                    else if (Regex.IsMatch(path, "\\\\Temp\\\\(Rar\\$EX|7z[A-Z0-9]|Temp\\d_)", RegexOptions.IgnoreCase)) temp++;
                    else if (path.IndexOf("\\AppData\\Local\\Temp\\", StringComparison.OrdinalIgnoreCase) < 0) outsideAppData++;
                }
            }
            string n = "wpisów z 7 dni: " + raw.Count;
            if (outsideAppData > 0) n += ", usuniętych programów z folderów użytkownika: " + outsideAppData + " (nazwy tylko z ostatniej doby)";
            if (temp > 0) n += ", uruchomionych prosto z archiwum: " + temp + " (bez nazw)";
            s.Note = n;
        }

        // ---------------------------------------------------------------- usunięte ślady

        void SectionJournal(Section s)
        {
            // Reads the NTFS USN journal of up to three volumes for deletions and renames in the
            // last 48 hours, within a 100-second read deadline. Candidate volumes come from the
            // system drive, the profile drive and the game folders, in that order. Journals stay
            // open after reading so parent folders can be resolved, and the finally block disposes
            // them on every exit.
            if (!ctx.IsAdmin) { s.Status = "skipped"; s.Note = "brak uprawnień administratora"; return; }
            DateTime deadline = DateTime.UtcNow.AddSeconds(100), cutoff = DateTime.UtcNow.AddHours(-48);
            var vols = new List<string>();
            var candidates = new List<string> { Env("SystemDrive"), ctx.Profile };
            candidates.AddRange(ctx.GameRoots);
            foreach (string p in candidates)
            {
                Match m = Regex.Match(p ?? "", "^([A-Za-z]:)");
                if (!m.Success) continue;
                string drive = m.Groups[1].Value.ToUpperInvariant();
                // A drive already listed, or any drive once three are listed, is skipped; non-NTFS
                // drives are left out because they have no USN journal.
                if (vols.Contains(drive) || vols.Count >= 3) continue;
                try { if (new DriveInfo(drive).DriveFormat == "NTFS") vols.Add(drive); }
                catch (Exception) { }
            }
            var dedup = new Dictionary<string, UsnEntry>(StringComparer.Ordinal);
            var st = new UsnJournal.ReadStats();
            var journals = new Dictionary<string, UsnJournal>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string vol in vols)
                {
                    if (DateTime.UtcNow > deadline) { st.TimedOut = true; break; }
                    var j = new UsnJournal(vol);
                    // A journal that will not open is disposed at once and not kept for folder
                    // lookups.
                    if (!j.Open()) { j.Dispose(); continue; }
                    journals[vol] = j;
                    j.Read(cutoff, deadline, dedup, st);
                    if (st.TimedOut) break;
                }
                // This return happens inside the try, so the finally block still closes any open
                // journals.
                if (!st.Opened) { s.Status = "skipped"; s.Note = "dziennik USN niedostępny"; return; }

                var byExt = new Dictionary<string, int> { { "exe", 0 }, { "dll", 0 }, { "jar", 0 }, { "ahk", 0 } };
                long recent = Now() - TimeText.DayMs;
                foreach (UsnEntry r in dedup.Values)
                {
                    // Only deletions with a known time feed td.Deleted48, keyed by lower-cased
                    // name and keeping the latest time.
                    if (r.Type == "deleted" && r.Time.HasValue)
                        td.SetMax(td.Deleted48, r.Name.ToLowerInvariant(), r.Time);
                    r.Sig = sig.FindName(r.Name);
                    r.NeedPath = r.Sig != null || r.Ext == ".ahk" || r.Ext == ".jar";
                    // Priority decides which records get their folder resolved: 0 for signature
                    // name hits, .ahk and .jar files; 1 for .exe files removed in the last day; 2
                    // for everything else. Only priorities 0 and 1 are resolved.
                    r.Prio = r.NeedPath ? 0 : (r.Ext == ".exe" && r.Time.HasValue && r.Time.Value >= recent ? 1 : 2);
                }
                // Records with parent reference 0 have no folder to look up and are left out.
                List<UsnEntry> paths = dedup.Values.Where(r => r.Prio < 2 && r.Parent != 0).OrderBy(r => r.Prio).ThenByDescending(r => r.Time ?? 0L).ToList();
                var folder = new Dictionary<string, string>(StringComparer.Ordinal);
                int lookups = 0;
                // Folder lookups get their own limit of 30 seconds past the read deadline and at
                // most 5000 lookups, with the most important and newest records first.
                DateTime lookupDeadline = deadline.AddSeconds(30);
                foreach (UsnEntry r in paths)
                {
                    if (lookups >= 5000) break;
                    if (DateTime.UtcNow > lookupDeadline) break;
                    // The cache key joins drive and parent reference, so two files deleted from
                    // the same folder cost one lookup.
                    string key = r.Drive + "|" + r.Parent;
                    if (folder.ContainsKey(key)) continue;
                    // A drive without an open journal, or a failed lookup, caches "" so the folder
                    // is not asked for again.
                    folder[key] = journals.TryGetValue(r.Drive, out UsnJournal j) ? SafeResolve(j, r.Parent) : "";
                    lookups++;
                }
                // Every record is classified here, including those whose folder was never
                // resolved; such records get an empty Full path and a note that the folder is
                // unknown.
                foreach (UsnEntry r in dedup.Values)
                {
                    string parent = "";
                    if (r.Parent != 0) folder.TryGetValue(r.Drive + "|" + r.Parent, out parent);
                    parent = parent ?? "";
                    r.Full = parent.Length > 0 ? parent.TrimEnd('\\') + "\\" + r.Name : "";
                    string where = ctx.Where(r.Full);
                    string kind = "usn_deleted";
                    string detail = "usunięty w ostatnich 48 h";
                    if (r.Type == "renamed") { kind = "usn_renamed"; detail = "zmieniona nazwa w ostatnich 48 h (to stara nazwa)"; }
                    if (parent.Length == 0) detail += " – folder nieznany albo też usunięty";
                    if (r.Sig != null)
                        s.Add(new Finding { Kind = kind, Name = r.Name, Raw = r.Full, Detail = detail, Label = r.Sig.Label,
                            Level = r.Sig.Level, Where = where, Time = r.Time, Deleted = true, Sig = r.Sig.SigKind });
                    else if (r.Ext == ".ahk")
                        s.Add(new Finding { Kind = kind, Name = r.Name, Raw = r.Full, Detail = detail + "; skrypt AutoHotkey",
                            Label = "Skrypt AutoHotkey", Level = "suspicious", Where = where, Time = r.Time, Deleted = true, Sig = "generic" });
                    else if (where == "minecraft" && r.NeedPath && !LauncherManaged.IsMatch(r.Full))
                        s.Add(new Finding { Kind = kind, Name = r.Name, Raw = r.Full, Detail = detail + "; w folderze gry", Level = "suspicious",
                            Where = where, Time = r.Time, Deleted = true, Sig = "generic" });
                    else byExt[r.Ext.Substring(1)]++;
                }
                // All records are kept in td.UsnRecords for later steps, not only those that
                // became findings.
                td.UsnRecords.AddRange(dedup.Values);
                string n = "dysków: " + string.Join(" ", vols) + ", wpisów usunięć i zmian nazw: " + st.Records;
                if (byExt["exe"] + byExt["dll"] + byExt["jar"] > 0)
                    n += ", spoza folderów gry: " + byExt["exe"] + " .exe, " + byExt["dll"] + " .dll, " + byExt["jar"] + " .jar (bez nazw poza programami z ostatniej doby)";
                // On timeout the section becomes "skipped" and the note starts with the timeout
                // notice.
                if (st.TimedOut) { s.Status = "skipped"; n = "przerwano po " + 100 + " s (limit czasu), wyniki częściowe; " + n; }
                s.Note = n;
            }
            finally
            {
                foreach (UsnJournal j in journals.Values) j.Dispose();
            }
        }

        // Nieudany odczyt jednej nazwy folderu nie psuje całego dziennika
        static string SafeResolve(UsnJournal j, ulong frn)
        {
            try { return j.ResolveFolder(frn); } catch (Exception) { return ""; }
        }

        /// <summary>
        /// Reads the metadata files ("$I" entries) of the current user's Recycle Bin on every
        /// fixed, ready drive. Program types (.exe, .jar, .dll, .ahk) and archives (.zip, .rar,
        /// .7z) are considered. Program deletions from the last 2 days also feed td.Deleted48 and,
        /// for .exe files, td.RecycledExe; the 2-day limit applies only to these records, not to
        /// the findings.
        /// </summary>
        void SectionRecycle(Section s)
        {
            long cutoff = Now() - 2 * TimeText.DayMs;
            int count = 0, other = 0;
            bool noDrive = false;
            var daysExts = new HashSet<string>(new[] { ".exe", ".jar", ".dll", ".ahk" });
            var fileExts = new HashSet<string>(new[] { ".zip", ".rar", ".7z" });
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try { if (!d.IsReady || d.DriveType != DriveType.Fixed) continue; } catch (Exception) { continue; }
                string dir = PathText.Combine(d.Name, "$Recycle.Bin\\" + ctx.Sid);
                // The per-user folder is named by ctx.Sid, so each account's bin is separate and a
                // missing folder is skipped.
                if (!Directory.Exists(dir)) continue;
                string[] files;
                try { files = Directory.GetFiles(dir, "$I*"); }
                catch (Exception) { noDrive = true; continue; }
                foreach (string f in files)
                {
                    count++;
                    try
                    {
                        long deleted;
                        string origin;
                        // count includes metadata files that cannot be parsed; those are then
                        // skipped.
                        if (!RecycleInfo.TryParse(File.ReadAllBytes(f), out deleted, out origin)) continue;
                        string leaf = PathText.Leaf(origin);
                        string ext = PathText.Ext(leaf);
                        bool days = daysExts.Contains(ext), file = fileExts.Contains(ext);
                        if (!days && !file) continue;
                        if (days && deleted >= cutoff)
                        {
                            td.SetMax(td.Deleted48, leaf.ToLowerInvariant(), deleted);
                            if (ext == ".exe") td.RecycledExe[origin.ToLowerInvariant()] = new RecycledFile { Path = origin, Time = deleted };
                        }
                        NameHit nh = sig.FindName(leaf);
                        string where = ctx.Where(origin);
                        // Signature name hits are reported for archives and programs; unmatched
                        // programs are reported when they are .ahk scripts or come from a game
                        // folder; other unmatched programs are only counted.
                        if (nh != null)
                            s.Add(new Finding { Kind = "recycle", Name = leaf, Raw = origin, Detail = "w koszu", Label = nh.Label, Level = nh.Level,
                                Where = where, Time = deleted, Deleted = true, Sig = nh.SigKind });
                        else if (days && ext == ".ahk")
                            s.Add(new Finding { Kind = "recycle", Name = leaf, Raw = origin, Detail = "w koszu; skrypt AutoHotkey",
                                Label = "Skrypt AutoHotkey", Level = "suspicious", Where = where, Time = deleted, Deleted = true, Sig = "generic" });
                        else if (days && where == "minecraft")
                            s.Add(new Finding { Kind = "recycle", Name = leaf, Raw = origin, Detail = "w koszu; usunięty z folderu gry", Level = "suspicious",
                                Where = where, Time = deleted, Deleted = true, Sig = "generic" });
                        else if (days) other++;
                    }
                    catch (Exception) { }
                }
            }
            string n = "plików w koszu: " + count;
            if (other > 0) n += ", programów spoza folderów gry: " + other + " (bez nazw)";
            if (noDrive) n += ", część kosza niedostępna";
            s.Note = n;
        }

        /// <summary>
        /// Checks Downloads, Desktop and the OneDrive Desktop path for known files within one
        /// 45-second budget. Jars go through TestJar (up to 300); other files are matched by name,
        /// and by hash for up to 300 .exe, .dll and .jar files when the signature set has hashes.
        /// It then checks the names of the Windows Recent shortcuts.
        /// </summary>
        void SectionRecent(Section s)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(45);
            var exts = new HashSet<string>(new[] { ".exe", ".jar", ".dll", ".ahk", ".zip", ".rar", ".7z", ".msi", ".bat", ".cmd", ".lnk" });
            var jarStats = new JarStats();
            int checkedFiles = 0, shaCount = 0;
            var roots = new List<string>();
            // Only distinct existing folders are searched, so a Desktop path given twice is
            // searched once.
            foreach (string d in new[] { ctx.Downloads, ctx.Desktop, PathText.Combine(ctx.Profile, "OneDrive\\Desktop") })
                if (!string.IsNullOrEmpty(d) && Directory.Exists(d) && !roots.Contains(d)) roots.Add(d);
            foreach (string root in roots)
            {
                foreach (string path in FilesLimited(root, 2, exts, 20000, deadline))
                {
                    if (DateTime.UtcNow > deadline) break;
                    checkedFiles++;
                    string leaf = PathText.Leaf(path), ext = PathText.Ext(leaf);
                    // Shortcuts are matched by their target-like name, so "tool.exe.lnk" is looked
                    // up as "tool.exe".
                    string nameNoShortcut = ext == ".lnk" ? leaf.Substring(0, leaf.Length - 4) : leaf;
                    string where = ctx.Where(path);
                    // When TestJar has already added a finding for the jar, the name and hash
                    // checks are skipped so the file is not reported twice.
                    if (ext == ".jar" && jarStats.Jars < 300 && TestJar(s, path, jarStats, false)) continue;
                    NameHit nh = sig.FindName(nameNoShortcut);
                    string sha = "";
                    // Hashes are computed only when a hash could give a match: no name hit, a
                    // non-empty hash list, a binary type, and fewer than 300 hashes so far.
                    if (nh == null && sig.Sha256.Count > 0 && (ext == ".exe" || ext == ".dll" || ext == ".jar") && shaCount < 300)
                    {
                        shaCount++;
                        sha = Sha(path, 64);
                        SigEntry e;
                        if (sha.Length > 0 && sig.Sha256.TryGetValue(sha, out e))
                            nh = new NameHit { SigKind = "sha256", Label = e.Label, Level = e.Level };
                    }
                    if (nh != null)
                    {
                        // Name hits also get a hash for the report, except shortcuts.
                        if (sha.Length == 0 && ext != ".lnk") sha = Sha(path, 64);
                        s.Add(new Finding { Kind = "file", Name = leaf, Raw = path, Label = nh.Label, Level = nh.Level,
                            Where = where, Time = FileAttr.ModifiedMs(path), Sha256 = sha, Sig = nh.SigKind });
                    }
                }
            }
            string recent = PathText.Combine(ctx.AppData, "Microsoft\\Windows\\Recent");
            int mru = 0;
            try
            {
                foreach (string f in Directory.EnumerateFiles(recent, "*.lnk"))
                {
                    mru++;
                    // At most 5000 Recent shortcuts are read; the counter shown in the note stops
                    // at 5001.
                    if (mru > 5000) break;
                    string lnk = PathText.Leaf(f);
                    string name = lnk.Substring(0, lnk.Length - 4);
                    NameHit nh = sig.FindName(name);
                    if (nh != null)
                        s.Add(new Finding { Kind = "recent", Name = name, Detail = "ostatnio otwierany plik (lista „Ostatnie” Windows)",
                            Label = nh.Label, Level = nh.Level, Where = "elsewhere", Time = FileAttr.ModifiedMs(f), Sig = nh.SigKind });
                }
            }
            catch (Exception) { }
            s.Note = "sprawdzonych plików: " + checkedFiles + ", wpisów 'Ostatnie': " + mru;
            // The deadline is checked once more at the end, so running past it in either loop
            // marks the section partial.
            if (DateTime.UtcNow > deadline) { s.Status = "skipped"; s.Note += " – przerwano po limicie czasu, wyniki częściowe"; }
        }

        /// <summary>
        /// Reads up to max events with the given ID whose age is at most 604800000 ms (seven days),
        /// newest first. The records are returned undisposed, and callers dispose each one in a
        /// using block.
        /// </summary>
        static List<EventRecord> Events(string log, int id, int max)
        {
            var list = new List<EventRecord>();
            var q = new EventLogQuery(log, PathType.LogName, "*[System[(EventID=" + id + ") and TimeCreated[timediff(@SystemTime) <= 604800000]]]");
            q.ReverseDirection = true;
            using (var reader = new EventLogReader(q))
            {
                EventRecord rec;
                while (list.Count < max && (rec = reader.ReadEvent()) != null) list.Add(rec);
            }
            return list;
        }

        /// <summary>
        /// Matches by local name only, because event XML puts its elements in a namespace.
        /// </summary>
        static IEnumerable<XElement> ByName(XContainer x, string local)
        {
            return x.Descendants().Where(e => e.Name.LocalName == local);
        }

        /// <summary>
        /// Returns the value of the first Data element whose Name attribute equals name, or "" when
        /// there is none.
        /// </summary>
        static string EventData(XDocument x, string name)
        {
            foreach (XElement d in ByName(x, "Data"))
                if ((string)d.Attribute("Name") == name) return d.Value;
            return "";
        }

        /// <summary>
        /// Reports cleared event logs and system clock changes from the last seven days. The System
        /// log is read for every user, while the Security log needs admin rights. The section is
        /// "skipped" only when neither log could be read; the notes list what was unavailable after
        /// a leading "last 7 days" note.
        /// </summary>
        void SectionEventLog(Section s)
        {
            var notes = new List<string>();
            bool any = false;
            try
            {
                foreach (EventRecord rec in Events("System", 104, 50))
                using (rec)
                {
                    string log = "";
                    try
                    {
                        // The cleared log's name is the Channel element under LogFileCleared; when
                        // it is missing or the XML cannot be parsed, the finding says the log is
                        // unknown.
                        XElement xml = ByName(XDocument.Parse(rec.ToXml()), "Channel").LastOrDefault(el => el.Parent != null && el.Parent.Name.LocalName == "LogFileCleared");
                        log = xml != null ? xml.Value : "";
                    }
                    catch (Exception) { }
                    if (log.Length == 0) log = "nieznany";
                    s.Add(new Finding { Kind = "log_cleared", Name = "Wyczyszczono dziennik: " + log, Detail = "dziennik Windows wyczyszczony w ostatnich 7 dniach",
                        Level = "suspicious", Time = Ms(rec.TimeCreated), Sig = "generic" });
                }
                // any is set only after the whole loop completes, so a reading error partway
                // leaves it false and adds a note, even if some findings were already added.
                any = true;
            }
            catch (Exception) { notes.Add("dziennik System niedostępny"); }
            if (ctx.IsAdmin)
            {
                try
                {
                    // Security events are also read only if the System log read did not throw
                    // first, since each log has its own try.
                    foreach (EventRecord rec in Events("Security", 1102, 50))
                    using (rec)
                        s.Add(new Finding { Kind = "log_cleared", Name = "Wyczyszczono dziennik: Security", Detail = "dziennik zabezpieczeń wyczyszczony w ostatnich 7 dniach",
                            Level = "suspicious", Time = Ms(rec.TimeCreated), Sig = "generic" });
                    // 4616: zmiana czasu systemu; pomija się usługę czasu Windows i narzędzia maszyn wirtualnych
                    foreach (EventRecord rec in Events("Security", 4616, 500))
                    using (rec)
                    {
                        // Time-change events are read up to 500; those made by svchost.exe or by
                        // the listed virtual machine tools are skipped as routine clock syncs.
                        XDocument xml;
                        try { xml = XDocument.Parse(rec.ToXml()); }
                        catch (Exception) { continue; }
                        string process = EventData(xml, "ProcessName");
                        if (Regex.IsMatch(process, "\\\\svchost\\.exe$", RegexOptions.IgnoreCase) || Regex.IsMatch(process, "(vmtoolsd|VBoxService)\\.exe$", RegexOptions.IgnoreCase)) continue;
                        double? delta = null;
                        try
                        {
                            DateTime newTime = DateTime.Parse(Fraction.Replace(EventData(xml, "NewTime"), "$1"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                            DateTime oldTime = DateTime.Parse(Fraction.Replace(EventData(xml, "PreviousTime"), "$1"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                            // The change in minutes, rounded to one decimal: new 12:05:30 and old
                            // 12:00:00 give 5.5.
                            delta = Math.Round((newTime - oldTime).TotalMinutes, 1);
                        }
                        catch (Exception) { delta = null; }
                        // Changes smaller than 2 minutes either way are ignored; a change whose
                        // times could not be parsed is still reported.
                        if (delta.HasValue && Math.Abs(delta.Value) < 2) continue;
                        string detail = "zmiana o " + (delta.HasValue ? delta.Value.ToString(CultureInfo.InvariantCulture) : null) + " min";
                        if (process.Length > 0) detail += ", program: " + PathText.Leaf(process);
                        s.Add(new Finding { Kind = "time_change", Name = "Zmiana czasu systemu", Detail = detail,
                            Level = "suspicious", Time = Ms(rec.TimeCreated), Sig = "generic" });
                    }
                    any = true;
                }
                catch (Exception) { notes.Add("dziennik Security niedostępny"); }
            }
            else notes.Add("dziennik Security wymaga administratora");
            if (!any) s.Status = "skipped";
            notes.Insert(0, "ostatnie 7 dni");
            s.Note = string.Join(", ", notes);
        }

        /// <summary>
        /// Looks for macro tools: running AhkName processes, otherwise recent Prefetch runs or an
        /// installation, then recently changed .ahk and .ah2 scripts in the user folders, then a
        /// fixed list of mouse vendor programs found by process name or install folder.
        /// </summary>
        void SectionMacros(Section s)
        {
            long cutoff = Now() - 7 * TimeText.DayMs;
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);

            bool ahkRunning = false;
            foreach (ProcInfo p in ctx.AllProcs)
            {
                if (!AhkName.IsMatch(p.Name)) continue;
                ahkRunning = true;
                string script = "";
                // Takes the first quoted or unquoted run of characters ending in ".ahk" from the
                // command line, so "\"C:\a\tool.exe\" \"C:\s\m.ahk\"" gives "C:\s\m.ahk". Without
                // a command line no script is named.
                Match m = Regex.Match(p.Cmd ?? "", "\"?([^\"]+\\.ahk)\"?", RegexOptions.IgnoreCase);
                if (m.Success) script = m.Groups[1].Value.Trim();
                string d = "AutoHotkey uruchomiony teraz";
                if (script.Length > 0) d += ", skrypt: " + script;
                s.Add(new Finding { Kind = "macro", Name = p.Name, Raw = p.Exe, Detail = d, Label = "AutoHotkey", Level = "suspicious",
                    Where = ctx.Where(p.Exe), LastRun = Ms(p.Created) ?? Now(), Sig = "generic" });
            }
            if (!ahkRunning)
            {
                long? lastAhk = null;
                // Prefetch keys were upper-cased in SectionPrefetch, so this ordinal prefix test
                // matches them; the latest matching run is kept.
                foreach (var kv in td.PrefetchRuns) if (kv.Key.StartsWith("AUTOHOTKEY", StringComparison.Ordinal)) lastAhk = TimeText.Max(lastAhk, kv.Value);
                bool installed = false;
                foreach (string basePath in new[] { PathText.Combine(Env("ProgramFiles"), "AutoHotkey"), PathText.Combine(ctx.LocalAppData, "Programs\\AutoHotkey") })
                    if (basePath.Length > 0 && Directory.Exists(basePath)) installed = true;
                try { using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\AutoHotkey")) if (k != null) installed = true; }
                catch (Exception) { }
                // An installation is reported only when no Prefetch run from the last 7 days was
                // found; otherwise the run finding covers it.
                if (lastAhk.HasValue && lastAhk.Value >= cutoff)
                    s.Add(new Finding { Kind = "macro", Name = "AutoHotkey", Detail = "AutoHotkey uruchamiany w ostatnich 7 dniach (Prefetch)",
                        Label = "AutoHotkey", Level = "suspicious", LastRun = lastAhk, Sig = "generic" });
                else if (installed)
                    s.Add(new Finding { Kind = "macro", Name = "AutoHotkey", Detail = "AutoHotkey zainstalowany",
                        Label = "AutoHotkey", Level = "suspicious", LastRun = lastAhk, Sig = "generic" });
            }

            int ahkScripts = 0;
            var ahkExts = new HashSet<string>(new[] { ".ahk", ".ah2" });
            foreach (string root in new[] { ctx.Desktop, ctx.Downloads, ctx.Documents })
            {
                if (string.IsNullOrEmpty(root)) continue;
                // Scripts are searched two levels deep with a 20000-file limit per folder, all
                // under the same 30-second deadline.
                foreach (string f in FilesLimited(root, 2, ahkExts, 20000, deadline))
                {
                    long? m = FileAttr.ModifiedMs(f);
                    if (m.HasValue && m.Value >= cutoff)
                    {
                        ahkScripts++;
                        // At most 30 script findings are added in total.
                        if (ahkScripts > 30) break;
                        s.Add(new Finding { Kind = "ahk", Name = PathText.Leaf(f), Raw = f, Detail = "skrypt AutoHotkey zmieniony w ostatnich 7 dniach",
                            Label = "Skrypt AutoHotkey", Level = "suspicious", Where = ctx.Where(f), Time = m, Sig = "generic" });
                    }
                }
            }

            string pf = Env("ProgramFiles"), pf86 = Env("ProgramFiles(x86)");
            // Each entry names a program, its process names without ".exe" and the folders it
            // installs to. A program is reported when any of its processes is running or any of
            // its folders exists.
            var mouseApps = new[] {
                new { Name = "Logitech G HUB", Procs = new[] { "lghub", "lghub_agent" }, Dirs = new[] { PathText.Combine(pf, "LGHUB") } },
                new { Name = "Logitech Gaming Software", Procs = new[] { "LCore" }, Dirs = new[] { PathText.Combine(pf, "Logitech Gaming Software") } },
                new { Name = "Razer Synapse", Procs = new[] { "Razer Synapse 3", "Razer Synapse", "RazerAppEngine" }, Dirs = new[] { PathText.Combine(pf86, "Razer\\Synapse3"), PathText.Combine(pf, "Razer\\RazerAppEngine") } },
                new { Name = "A4Tech Bloody", Procs = new[] { "Bloody7", "Bloody8", "BloodyX" }, Dirs = new[] { PathText.Combine(pf86, "Bloody7"), PathText.Combine(pf86, "Bloody8") } }
            };
            var running = new HashSet<string>(StringComparer.Ordinal);
            // Process names lose ".exe" and are lower-cased before comparison, so "Foo.EXE" is
            // stored as "foo".
            foreach (ProcInfo p in ctx.AllProcs) if (p.Name.Length > 0) running.Add(Regex.Replace(p.Name, "\\.exe$", "", RegexOptions.IgnoreCase).ToLowerInvariant());
            foreach (var app in mouseApps)
            {
                bool procRun = app.Procs.Any(pn => running.Contains(pn.ToLowerInvariant()));
                bool dir = app.Dirs.Any(d => d.Length > 0 && Directory.Exists(d));
                if (procRun || dir)
                    s.Add(new Finding { Kind = "mouse_software", Name = app.Name, Detail = "program myszki z makrami – poproś o pokazanie ustawionych makr" + (procRun ? " (uruchomiony)" : " (zainstalowany)"),
                        Label = app.Name, Level = "suspicious", Sig = "generic" });
            }
        }

        /// <summary>
        /// Reads the OS caption, version, build and boot time from WMI. Missing data throws, so
        /// RunSection marks the section as an error and osText stays at its default.
        /// </summary>
        void SectionSystem(Section s)
        {
            string caption = "", version = "", build = "";
            DateTime? boot = null;
            using (ManagementObjectSearcher srch = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, LastBootUpTime FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection col = srch.Get())
                foreach (ManagementObject mo in col)
                using (mo)
                {
                    caption = (mo["Caption"] as string ?? "").Trim();
                    version = mo["Version"] as string ?? "";
                    build = mo["BuildNumber"] as string ?? "";
                    string bt = mo["LastBootUpTime"] as string;
                    if (!string.IsNullOrEmpty(bt)) boot = ManagementDateTimeConverter.ToDateTime(bt);
                }
            if (caption.Length == 0) throw new InvalidOperationException("brak danych systemu (WMI)");
            osText = (caption + " " + version).Trim();
            s.Add(new Finding { Kind = "os", Name = osText, Detail = "kompilacja " + build });
            // When WMI gives no boot time, uptime comes from the tick count and the boot time is
            // worked back from it; 1,200,000 ms gives 20 minutes.
            TimeSpan up = boot.HasValue ? DateTime.Now - boot.Value : TimeSpan.FromMilliseconds(Native.GetTickCount64());
            if (!boot.HasValue) boot = DateTime.Now - up;
            string upText = "czas od uruchomienia komputera: " + TimeText.Uptime(up);
            string upLevel = "";
            // An uptime under 30 minutes is marked suspicious because memory traces from before
            // the restart are gone.
            if (up.TotalMinutes < 30)
            {
                upLevel = "suspicious";
                upText += " – uruchomiony niedawno, ślady w pamięci mogły zniknąć";
            }
            s.Add(new Finding { Kind = "uptime", Name = "Czas od uruchomienia komputera", Detail = upText, Level = upLevel, Time = TimeText.ToMs(boot.Value) });
        }

        // ---------------------------------------------------------------- pamięć gry

        bool MemoryEnabled { get { return ctx.MemoryScan || sig.MemoryScan; } }

        /// <summary>
        /// Runs the memory section like RunSection does, but without step callbacks, since it runs
        /// inside step 9. It returns true when memory scanning is off and false only when the
        /// section ended in an error.
        /// </summary>
        bool RunMemory()
        {
            if (!MemoryEnabled) return true;
            Section s = new Section("memory");
            Stopwatch sw = Stopwatch.StartNew();
            try { SectionMemory(s, sw); }
            catch (Exception e) { s.Status = "error"; s.Note = "błąd: " + e.Message; }
            sw.Stop();
            int secs = (int)Math.Round(sw.Elapsed.TotalSeconds);
            s.Note = string.IsNullOrEmpty(s.Note) ? secs + " s" : s.Note + " (" + secs + " s)";
            s.UpdateStatus();
            sections.Add(s);
            return s.Status != "error";
        }

        // Cele: rozpoznane gry najpierw, potem jawny spis PID-ów
        List<MemTarget> MemoryTargets()
        {
            // Detected game processes come first and then the extra PIDs from the options, marked
            // as Test. The shared set keeps a PID from being listed twice.
            var list = new List<MemTarget>();
            var pids = new HashSet<int>();
            foreach (GameInfo g in ctx.GameInfos)
                if (pids.Add(g.Pid)) list.Add(new MemTarget { Pid = g.Pid, Name = PathText.Leaf(g.Exe) });
            foreach (int mp in ctx.MemoryPids)
                if (pids.Add(mp))
                {
                    string nm = "";
                    foreach (ProcInfo p in ctx.AllProcs) if (p.Pid == mp) { nm = p.Name; break; }
                    list.Add(new MemTarget { Pid = mp, Name = nm, Test = true });
                }
            foreach (MemTarget t in list)
                if (t.Name.Length == 0)
                {
                    // Names not found in the process list are looked up live; a process that has
                    // exited keeps an empty name.
                    try { using (Process proc = Process.GetProcessById(t.Pid)) t.Name = proc.ProcessName + ".exe"; }
                    catch (Exception) { }
                }
            return list;
        }

        /// <summary>
        /// Scans each target's memory within shared limits: time is measured by the stopwatch
        /// RunMemory started, and the byte budget remaining is reduced by what each target read,
        /// never below zero (100 left and 120 read gives 0). A target reached after the time limit
        /// is listed as skipped. If no target could be opened the section is skipped; a cut-short
        /// walk or skipped target marks it as partial.
        /// </summary>
        void SectionMemory(Section s, Stopwatch sw)
        {
            List<MemTarget> targets = MemoryTargets();
            if (targets.Count == 0) { s.Status = "skipped"; s.Note = "gra nie jest uruchomiona"; return; }
            MemoryLimits lim = new MemoryLimits();
            PatternSet pat = PatternSet.From(sig.Strings);
            string winRoot = WinRoot();
            Dictionary<string, string> volumes = null;
            Func<string, string> dosPath = dev =>
            {
                if (string.IsNullOrEmpty(dev)) return "";
                // The volume map is built once, on first use, from the first device path asked
                // for, and then reused for all later paths.
                if (volumes == null) volumes = DeviceVolumes(new[] { dev });
                return MemoryScan.DosPath(dev, volumes);
            };
            Func<string, string> describe = path => pl.FileExists(path) ? pl.Signature(path).Text : "pliku już nie ma na dysku";
            Func<string, string> hashOf = path => pl.FileExists(path) ? Sha(path, 64) : "";
            var lines = new List<string>();
            int opened = 0;
            bool cut = false;
            long remaining = lim.MaxBytes;
            foreach (MemTarget t in targets)
            {
                if (sw.Elapsed.TotalSeconds > lim.MaxSeconds) { lines.Add(t.Text + ": pominięto (limit czasu)"); cut = true; continue; }
                int err;
                ProcessMemory m = ProcessMemory.Open(t.Pid, out err);
                // Error 5 is shown as no access and -1 as needing a 64-bit program; other codes
                // are shown as numbers.
                if (m == null) { lines.Add(t.Text + ": " + (err == 5 ? "brak dostępu do procesu" : err == -1 ? "wymaga programu 64-bitowego" : "procesu nie da się otworzyć (" + err + ")")); continue; }
                opened++;
                MemoryResult r;
                using (m) r = MemoryScan.Run(m, pat, lim, () => sw.Elapsed.TotalSeconds, remaining);
                remaining = Math.Max(0, remaining - r.BytesRead);
                MemoryFindings.Add(s, t, r, pat, winRoot, dosPath, describe, hashOf);
                lines.Add(MemoryFindings.Note(t, r, pat.Count, lim.MaxBytes));
                if (r.WalkCut) cut = true;
            }
            string pre = pat.Count > 0 ? "sygnatur tekstu: " + pat.Count : "sygnatur tekstu: 0 - bez przeszukiwania tekstów";
            s.Note = pre + "; " + string.Join("; ", lines);
            if (opened == 0) { s.Status = "skipped"; s.Note = "pamięci gry nie dało się odczytać; " + s.Note; return; }
            if (cut) { s.Status = "skipped"; s.Note += "; wyniki częściowe"; }
        }

        // ---------------------------------------------------------------- JAR i wersje

        static bool AllowedClass(string cls)
        {
            // Case-insensitive prefix match against AllowedMainPrefixes. Each prefix ends in ".",
            // so "net.minecraft.client.Main" matches but "net.minecraftx.Main" does not.
            foreach (string pre in AllowedMainPrefixes)
                if (cls.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Package prefixes of known loaders and launchers; CheckVersion treats main or tweak
        /// classes outside them as nonstandard.
        /// </summary>
        static readonly string[] AllowedMainPrefixes = new[] { "net.minecraft.", "com.mojang.", "net.fabricmc.",
            "org.quiltmc.", "cpw.mods.", "net.minecraftforge.", "net.neoforged.", "net.labymod.", "optifine.",
            "com.moonsworth.", "net.digitalingot.", "net.badlion.", "org.prismlauncher.", "org.multimc.",
            "org.polymc.", "com.mumfrey.liteloader.", "org.spongepowered." };

        /// <summary>
        /// Inspects one jar and returns true when it added a finding to s. Every call increments
        /// stats.Jars. A jar from a mods folder is also always added to the deep mod list, whatever
        /// the outcome. Unreadable jars can only match by file name. Readable ones are checked
        /// against the signatures, and, in game folders, reported when a mods-folder jar has no mod
        /// metadata or when the jar is a Java agent.
        /// </summary>
        bool TestJar(Section s, string path, JarStats stats, bool inModsDir, string forceWhere = "", string prefix = "")
        {
            stats.Jars++;
            JarInfo info = JarInspector.ReadFile(path, FileAttr.IsCloudOnly, JarInspector.MaxBytes);
            string leaf = PathText.Leaf(path);
            string sha = "";
            // The hash is taken up front when it is needed anyway: for the mod list, or when the
            // signature set can match hashes.
            if (inModsDir || sig.Sha256.Count > 0) sha = Sha(path, 128);
            if (inModsDir)
            {
                try
                {
                    deepMods.Add(new Finding
                    {
                        Kind = "mod_file",
                        Name = leaf,
                        Raw = path,
                        Detail = JarInspector.DeepModDetail(info),
                        Where = "minecraft",
                        Sha256 = sha,
                        Time = FileAttr.ModifiedMs(path),
                        Size = FileAttr.Size(path)
                    });
                }
                catch (Exception) { }
            }
            if (info.Error != null)
            {
                // "too_big" and "cloud" errors count as skipped jars; any other read error counts
                // as unreadable.
                if (info.Error == "too_big" || info.Error == "cloud") stats.Big++; else stats.Bad++;
                NameHit nh = sig.FindName(leaf);
                if (nh == null) return false;
                // forceWhere overrides the folder classification; classpath jars of the running
                // game are passed "minecraft" even when they live elsewhere.
                string where = forceWhere.Length > 0 ? forceWhere : ctx.Where(path);
                s.Add(new Finding { Kind = "file", Name = leaf, Raw = path, Detail = "nazwa pliku; pliku nie da się odczytać jako .jar", Label = nh.Label,
                    Level = nh.Level, Where = where, Sig = nh.SigKind, Sha256 = Sha(path, 128), Time = FileAttr.ModifiedMs(path) });
                return true;
            }
            string w = forceWhere.Length > 0 ? forceWhere : ctx.Where(path);
            List<JarHit> hits = JarInspector.Hits(sig, info, leaf, sha);
            if (hits.Count > 0)
            {
                if (sha.Length == 0) sha = Sha(path, 128);
                // All signature hits for one jar are merged into one finding, with the optional
                // prefix text in front.
                s.Add(JarInspector.Merge(hits, leaf, path, w, sha, prefix, FileAttr.ModifiedMs(path)));
                return true;
            }
            if (w == "minecraft")
            {
                if (inModsDir && !info.HasMeta && info.ModIds.Count == 0)
                {
                    s.Add(new Finding { Kind = "jar_unknown", Name = leaf, Raw = path, Level = "suspicious", Where = w,
                        Detail = "plik .jar w folderze modów bez opisu moda (fabric.mod.json, mods.toml) – zobacz, co to jest", Sha256 = Sha(path, 128), Time = FileAttr.ModifiedMs(path) });
                    return true;
                }
                if (info.Agent)
                {
                    s.Add(new Finding { Kind = "jar_agent", Name = leaf, Raw = path, Level = "suspicious", Where = w,
                        Detail = "plik .jar jest agentem Javy (może wstrzykiwać kod do gry)", Sha256 = Sha(path, 128), Time = FileAttr.ModifiedMs(path) });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans every game folder within one 150-second deadline. A breadth-first walk looks for
        /// known client folder names and collects folders whose name ends in "mods". The jars in
        /// those folders are then inspected, the version definitions are checked, and finally the
        /// jars on the running game's classpath are inspected. A timeout stops all later phases and
        /// marks the section as partial.
        /// </summary>
        void SectionMinecraft(Section s)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(150);
            var stats = new JarStats();
            // Shared across all roots and the classpath phase, so a jar reachable in more than one
            // way is inspected once.
            var jarSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var jarExts = new HashSet<string>(new[] { ".jar" });

            foreach (string gameDir in ctx.GameRoots)
            {
                var modsDirs = new List<string>();
                var modsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var queue = new Queue<KeyValuePair<string, int>>();
                queue.Enqueue(new KeyValuePair<string, int>(gameDir.TrimEnd('\\'), 0));
                int nodes = 0;
                // The walk stops after 20000 folders per root; a folder that cannot be listed
                // still uses up one of them.
                while (queue.Count > 0 && nodes < 20000)
                {
                    if (DateTime.UtcNow > deadline) { stats.TimedOut = true; break; }
                    KeyValuePair<string, int> item = queue.Dequeue();
                    nodes++;
                    string[] subs;
                    try { subs = Directory.GetDirectories(item.Key); }
                    catch (Exception) { continue; }
                    foreach (string sub in subs)
                    {
                        string name = PathText.Leaf(sub);
                        string low = name.ToLowerInvariant();
                        if (SkipDirNames.Contains(low) || FileAttr.IsReparse(sub)) continue;
                        // Matches any folder name ending in "mods", such as "mods" or "coremods";
                        // the set keeps each folder once.
                        if (low.EndsWith("mods", StringComparison.Ordinal) && modsSeen.Add(sub)) modsDirs.Add(sub);
                        // Only folders at depth 1 to 4 below the root are checked against mod IDs
                        // and names, and only "cheat" matches are reported.
                        if (item.Value < 4)
                        {
                            string label = null, level = null;
                            SigEntry e;
                            if (sig.ModIds.TryGetValue(low, out e)) { label = e.Label; level = e.Level; }
                            else
                            {
                                NameHit nh = sig.FindName(name);
                                if (nh != null) { label = nh.Label; level = nh.Level; }
                            }
                            if (level == "cheat")
                            {
                                long? when = FileAttr.ModifiedMs(sub);
                                string lvl = "cheat", detail = "folder klienta w folderze gry";
                                // A matching folder unchanged for more than 30 days, or with no
                                // readable time, is reported as suspicious instead of cheat: one
                                // changed 40 days ago is suspicious, one changed yesterday is
                                // cheat.
                                if (!when.HasValue || when.Value < Now() - 30 * TimeText.DayMs)
                                {
                                    lvl = "suspicious";
                                    detail = "folder klienta w folderze gry, bez zmian od ponad 30 dni";
                                }
                                s.Add(new Finding { Kind = "folder", Name = name, Raw = sub, Detail = detail, Label = label, Level = lvl,
                                    Where = "minecraft", Time = when, Sig = "mod_id" });
                            }
                        }
                        // Children are queued only while their depth stays below 6, so the walk
                        // never goes deeper than 5 levels.
                        if (item.Value + 1 < 6) queue.Enqueue(new KeyValuePair<string, int>(sub, item.Value + 1));
                    }
                }
                foreach (string md in modsDirs)
                {
                    // Jars are searched up to 3 levels below each mods folder, with a 3000-file
                    // limit per folder.
                    foreach (string f in FilesLimited(md, 3, jarExts, 3000, deadline))
                    {
                        if (DateTime.UtcNow > deadline) { stats.TimedOut = true; break; }
                        if (!jarSeen.Add(f)) continue;
                        TestJar(s, f, stats, true);
                    }
                    if (stats.TimedOut) break;
                }
                if (stats.TimedOut) break;
            }

            foreach (string gameDir in ctx.GameRoots)
            {
                if (stats.TimedOut) break;
                // Each version folder is checked only when it contains a JSON file named after the
                // folder; unreadable JSON is skipped after being counted.
                string versions = PathText.Combine(gameDir, "versions");
                if (!Directory.Exists(versions)) continue;
                string[] dirs;
                try { dirs = Directory.GetDirectories(versions); }
                catch (Exception) { continue; }
                foreach (string vd in dirs)
                {
                    if (DateTime.UtcNow > deadline) { stats.TimedOut = true; break; }
                    string id = PathText.Leaf(vd);
                    string jsonPath = PathText.Combine(vd, id + ".json");
                    if (!File.Exists(jsonPath)) continue;
                    stats.Versions++;
                    object j;
                    try { j = Json.Parse(File.ReadAllText(jsonPath, Encoding.UTF8)); }
                    catch (Exception) { continue; }
                    CheckVersion(s, vd, id, jsonPath, j);
                }
            }

            // Pliki .jar z classpath uruchomionej gry, spoza folderu bibliotek
            foreach (GameInfo g in ctx.GameInfos)
            {
                // Only .jar entries outside any \libraries\ folder that exist and were not already
                // inspected are checked, with their findings attributed to the game.
                foreach (string cp in g.ClassPath)
                {
                    if (DateTime.UtcNow > deadline) { stats.TimedOut = true; break; }
                    if (!cp.ToLowerInvariant().EndsWith(".jar", StringComparison.Ordinal)) continue;
                    if (cp.IndexOf("\\libraries\\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!File.Exists(cp) || !jarSeen.Add(cp)) continue;
                    TestJar(s, cp, stats, false, "minecraft", "wczytany przez uruchomioną grę");
                }
            }

            // The note always shows the folder, jar and version counts, and adds the other parts
            // only when they are non-zero or apply.
            string n = "folderów gry: " + ctx.GameRoots.Count + ", plików .jar: " + stats.Jars + ", wersji: " + stats.Versions;
            if (ctx.GameInfos.Count > 0) n += ", uruchomiona gra: tak";
            if (stats.Bad > 0) n += ", nieczytelnych .jar: " + stats.Bad;
            if (stats.Big > 0) n += ", pominiętych .jar (duże albo tylko w chmurze): " + stats.Big;
            if (stats.TimedOut) { n += " – przerwano po limicie czasu, wyniki częściowe"; s.Status = "skipped"; }
            s.Note = n;
        }

        /// <summary>
        /// Rates one version definition and adds a finding only if some check set a level. Checks
        /// run in order: main class, launch arguments and tweak class, libraries, version name,
        /// then the client jar. A "cheat" level is never overwritten; signature hits override
        /// "suspicious"; nonstandard values only fill an empty level.
        /// </summary>
        void CheckVersion(Section s, string vd, string id, string jsonPath, object j)
        {
            var parts = new List<string>();
            string level = "";
            string label = "";
            string sigKind = "";
            // A main class on the package list sets level and label; any other class outside
            // AllowedMainPrefixes marks the version suspicious.
            string mainClass = Json.Str(j, "mainClass") ?? "";
            if (mainClass.Length > 0)
            {
                SigEntry e = sig.FindPackage(mainClass);
                if (e != null)
                {
                    parts.Add("klasa startowa: " + mainClass);
                    level = e.Level;
                    label = e.Label;
                    sigKind = "package";
                }
                else if (!AllowedClass(mainClass))
                {
                    parts.Add("niestandardowa klasa startowa: " + mainClass);
                    if (level.Length == 0) level = "suspicious";
                }
            }
            var argv = new List<string>();
            string minecraftArguments = Json.Str(j, "minecraftArguments");
            // The older single-string argument form is split on spaces, with empty pieces dropped.
            if (!string.IsNullOrEmpty(minecraftArguments)) foreach (string a in minecraftArguments.Split(' ')) if (a.Length > 0) argv.Add(a);
            JsonObj arguments = Json.Field(j, "arguments") as JsonObj;
            if (arguments != null)
            {
                foreach (string section in new[] { "jvm", "game" })
                {
                    List<object> arr = arguments.Get(section) as List<object>;
                    if (arr == null) continue;
                    // In the newer form, each item is either a plain string or an object whose
                    // "value" is a string or a list; all of them are collected into argv.
                    foreach (object it in arr)
                    {
                        if (it == null) continue;
                        string str = it as string;
                        if (str != null) { argv.Add(str); continue; }
                        object val = Json.Field(it, "value");
                        string vs = val as string;
                        if (vs != null) argv.Add(vs);
                        else if (val is List<object>) foreach (object o in (List<object>)val) if (o != null) argv.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
                    }
                }
            }
            for (int i = 0; i < argv.Count; i++)
            {
                JvmFlag fl = Jvm.Test(argv[i]);
                if (fl != null)
                {
                    parts.Add((fl.Flag + " " + fl.Value).Trim());
                    if (level.Length == 0) level = "suspicious";
                }
                // The token after "--tweakClass" is the class name; a signature hit overrides the
                // level unless it is already "cheat".
                if (string.Equals(argv[i], "--tweakClass", StringComparison.OrdinalIgnoreCase) && i + 1 < argv.Count)
                {
                    string tw = argv[i + 1];
                    SigEntry te = sig.FindPackage(tw);
                    if (te != null)
                    {
                        parts.Add("tweakClass: " + tw);
                        if (level != "cheat") { level = te.Level; label = te.Label; sigKind = "package"; }
                    }
                    else if (!AllowedClass(tw))
                    {
                        parts.Add("niestandardowy tweakClass: " + tw);
                        if (level.Length == 0) level = "suspicious";
                    }
                }
            }
            foreach (object lib in Json.Arr(j, "libraries"))
            {
                string name = Json.Str(lib, "name");
                if (string.IsNullOrEmpty(name)) continue;
                string[] coords = name.Split(':');
                if (coords.Length < 2) continue;
                // Library coordinates "group:artifact:version" become a path prefix, so
                // "com.example:foo:1.0" gives "com/example/foo/", which is matched as a prefix
                // against the package signatures. When no package matches, the artifact name is
                // looked up as a mod ID.
                string prefix = coords[0].Replace('.', '/') + "/" + coords[1] + "/";
                SigEntry e = null;
                foreach (SigEntry pk in sig.Packages)
                    if (prefix.StartsWith(pk.Value, StringComparison.OrdinalIgnoreCase)) { e = pk; break; }
                if (e == null) sig.ModIds.TryGetValue(coords[1].ToLowerInvariant(), out e);
                if (e != null)
                {
                    parts.Add("biblioteka: " + coords[0] + ":" + coords[1]);
                    if (level != "cheat") { level = e.Level; label = e.Label; sigKind = "package"; }
                }
            }
            NameHit nh = sig.FindName(id);
            if (nh != null)
            {
                parts.Add("nazwa wersji");
                // A version-name hit replaces the level only when it is "cheat" or no level was
                // set yet.
                if (level != "cheat") { if (nh.Level == "cheat" || level.Length == 0) { level = nh.Level; label = nh.Label; if (sigKind.Length == 0) sigKind = "file_name"; } }
            }
            string jar = PathText.Combine(vd, id + ".jar");
            string sha = "";
            if (File.Exists(jar))
            {
                bool unmodified = false;
                string expected = "";
                JsonObj downloads = Json.Field(Json.Field(j, "downloads"), "client") as JsonObj;
                if (downloads != null) expected = (Json.Str(downloads, "sha1") ?? "").ToLowerInvariant();
                // Only versions that inherit from no other version and list a client SHA-1 are
                // compared; a match marks the jar as unmodified and skips the jar inspection.
                if (string.IsNullOrEmpty(Json.Str(j, "inheritsFrom")) && expected.Length > 0)
                {
                    if (FileHasher.Sha1(jar) == expected) unmodified = true;
                    else
                    {
                        parts.Add("plik .jar wersji różni się od oryginału Mojanga");
                        if (level.Length == 0) level = "suspicious";
                    }
                }
                if (!unmodified)
                {
                    JarInfo info = JarInspector.ReadFile(jar, FileAttr.IsCloudOnly, JarInspector.MaxBytes);
                    if (info.Error == null)
                    {
                        foreach (JarHit h in JarInspector.Hits(sig, info, "", ""))
                        {
                            parts.Add(h.Detail);
                            if (level != "cheat") { level = h.Level; label = h.Label; sigKind = h.SigKind; }
                        }
                    }
                }
                // The version jar is hashed only when the version is being reported.
                if (level.Length > 0) sha = Sha(jar, 128);
            }
            if (level.Length > 0)
            {
                if (sigKind.Length == 0) sigKind = "generic";
                s.Add(new Finding { Kind = "version", Name = id, Raw = jsonPath, Detail = string.Join("; ", parts), Label = label, Level = level,
                    Where = "minecraft", Sha256 = sha, Sig = sigKind, Time = FileAttr.ModifiedMs(jsonPath) });
            }
        }

        // ---------------------------------------------------------------- procesy gry

        static readonly Regex LauncherDirName = new Regex("^(lunar ?client|badlion|prism ?launcher|polymc|multimc|feather|gdlauncher|curseforge|modrinth|atlauncher|technic|minecraft ?launcher)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches -D properties that name native library folders; group 2 is the value, which the
        /// process check splits on ';' into allowed folders.
        /// </summary>
        static readonly Regex LibPathArg = new Regex("^-D(java\\.library\\.path|org\\.lwjgl\\.librarypath|jna\\.boot\\.library\\.path|org\\.lwjgl\\.system\\.SharedLibraryExtractPath|jna\\.tmpdir)=(.+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Builds folder prefixes, each ending in one backslash, for known overlay, capture and
        /// graphics programs in Program Files, ProgramData and the user's AppData. User marks those
        /// under the profile. Folders are listed whether or not they exist, and empty base
        /// variables are skipped. The list is passed to Traces.GameDllProblem.
        /// </summary>
        List<Traces.OverlayDir> OverlayDirs()
        {
            var list = new List<Traces.OverlayDir>();
            string[] subs = { "NVIDIA Corporation", "NVIDIA", "AMD", "ATI Technologies", "Steam",
                "obs-studio", "Overwolf", "Medal", "RivaTuner Statistics Server", "MSI Afterburner", "Discord", "WindowsApps" };
            foreach (var top in new[] {
                new { Bases = new[] { Env("ProgramFiles"), Env("ProgramFiles(x86)"), Env("ProgramW6432") }, Subs = subs, User = false },
                new { Bases = new[] { Env("ProgramData") }, Subs = new[] { "obs-studio-hook", "NVIDIA Corporation", "NVIDIA" }, User = false },
                new { Bases = new[] { ctx.LocalAppData }, Subs = new[] { "Discord", "DiscordPTB", "DiscordCanary", "Medal", "Overwolf", "Programs\\Medal" }, User = true },
                new { Bases = new[] { ctx.AppData }, Subs = new[] { "discord", "discordptb", "discordcanary" }, User = true } })
                foreach (string b in top.Bases)
                    if (!string.IsNullOrEmpty(b))
                        foreach (string sub in top.Subs)
                            list.Add(new Traces.OverlayDir { Dir = PathText.Combine(b, sub).TrimEnd('\\') + "\\", User = top.User });
            return list;
        }

        /// <summary>
        /// Collects launcher folders under LocalAppData\Programs and LocalAppData whose name
        /// matches LauncherDirName, plus fixed launcher paths under the Program Files folders and
        /// C:\XboxGames. The fixed paths are added without checking that they exist.
        /// </summary>
        List<string> LauncherDirs()
        {
            var list = new List<string>();
            foreach (string root in new[] { PathText.Combine(ctx.LocalAppData, "Programs"), ctx.LocalAppData })
            {
                if (string.IsNullOrEmpty(root)) continue;
                try
                {
                    foreach (string d in Directory.EnumerateDirectories(root))
                        if (LauncherDirName.IsMatch(PathText.Leaf(d))) list.Add(d.TrimEnd('\\') + "\\");
                }
                catch (Exception) { }
            }
            foreach (string pf in new[] { Env("ProgramFiles"), Env("ProgramFiles(x86)"), "C:\\XboxGames" })
                if (pf.Length > 0) list.Add(PathText.Combine(pf, "Minecraft Launcher").TrimEnd('\\') + "\\");
            return list;
        }

        /// <summary>
        /// Reads three Java option variables from the user's and the machine's environment in the
        /// registry, unexpanded. Only tokens that Jvm.Test classes as "java_attach" are kept,
        /// tagged with the variable name and with "konto" or "system" for the scope. Unreadable
        /// keys or values are skipped.
        /// </summary>
        List<EnvAgent> JavaEnvAgents()
        {
            var list = new List<EnvAgent>();
            foreach (var hive in new[] { new { Hive = Microsoft.Win32.Registry.Users, Key = ctx.Sid + "\\Environment", Scope = "konto" },
                                         new { Hive = Microsoft.Win32.Registry.LocalMachine, Key = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", Scope = "system" } })
            {
                RegistryKey k = null;
                try { k = hive.Hive.OpenSubKey(hive.Key); } catch (Exception) { continue; }
                if (k == null) continue;
                using (k)
                {
                    foreach (string var in new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS" })
                    {
                        string val;
                        try { val = k.GetValue(var, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string; }
                        catch (Exception) { continue; }
                        if (string.IsNullOrEmpty(val)) continue;
                        foreach (string tok in Jvm.Split(val))
                        {
                            JvmFlag fl = Jvm.Test(tok);
                            if (fl != null && fl.Kind == "java_attach")
                                list.Add(new EnvAgent { Var = var, Scope = hive.Scope, Flag = fl });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the file names of a process's loaded modules, or null when the process could not
        /// be read in two tries 100 ms apart. Null means unreadable, while an empty list means the
        /// read worked; callers handle the two cases differently.
        /// </summary>
        static List<string> ModulesOf(int pid)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using (Process proc = Process.GetProcessById(pid))
                    {
                        var list = new List<string>();
                        foreach (ProcessModule m in proc.Modules)
                        {
                            using (m)
                                try { if (!string.IsNullOrEmpty(m.FileName)) list.Add(m.FileName); }
                                catch (Exception) { }
                        }
                        return list;
                    }
                }
                catch (Exception) { Thread.Sleep(100); }
            }
            return null;
        }

        /// <summary>
        /// Checks the running game and all other processes. It reports Java agent variables; for
        /// each game process, flags on the JVM command line, a known main class and the loaded
        /// modules; then attach traces; then every process whose name, path or hash is on the
        /// signature list. A budget of 300 hashes is shared between the module and process checks.
        /// </summary>
        void SectionProcesses(Section s)
        {
            var notes = new List<string>();
            string winRoot = WinRoot();
            List<Traces.OverlayDir> overlayDirs = OverlayDirs();
            List<string> launcherDirs = LauncherDirs();
            string temp = PathText.Combine(ctx.LocalAppData, "Temp");
            int checkedMods = 0, dlls = 0, shaBudget = 300;

            List<EnvAgent> envAgents = new List<EnvAgent>();
            try { envAgents = JavaEnvAgents(); }
            catch (Exception) { notes.Add("zmienne środowiskowe Javy niedostępne"); }
            foreach (EnvAgent ea in envAgents)
            {
                string detail = "zmienna środowiskowa " + ea.Var + " (" + ea.Scope + ") dołącza do każdej uruchamianej Javy, także do gry: " + ea.Flag.Detail;
                s.Add(new Finding { Kind = "java_attach", Name = ea.Var + " " + ea.Flag.Flag, Raw = ea.Flag.Value, Detail = detail,
                    Level = "suspicious", Where = "elsewhere", Sig = "generic" });
            }

            foreach (GameInfo gi in ctx.GameInfos)
            {
                long? start = Ms(gi.Created);
                List<string> jvm = Jvm.JvmArgs(gi);
                foreach (string arg in jvm)
                {
                    JvmFlag fl = Jvm.Test(arg);
                    if (fl == null) continue;
                    // -XX:+DisableAttachMechanism is not reported for main classes under the one
                    // package prefix the code exempts.
                    if (fl.Flag == "-XX:+DisableAttachMechanism" && gi.Main.StartsWith("com.moonsworth.", StringComparison.OrdinalIgnoreCase)) continue;
                    string raw = fl.Value, flagLevel = "suspicious", flagLabel = "", flagDetail = fl.Detail, agentSha = "";
                    if (fl.Flag == "-javaagent")
                    {
                        // The agent jar path is the part before the first '=', so
                        // "C:\a\agent.jar=opts" gives "C:\a\agent.jar", and the finding shows that
                        // path.
                        string agentPath = raw.Split('=')[0];
                        if (File.Exists(agentPath))
                        {
                            agentSha = Sha(agentPath, 128);
                            JarInfo info = JarInspector.ReadFile(agentPath, FileAttr.IsCloudOnly, JarInspector.MaxBytes);
                            if (info.Error == null)
                                foreach (JarHit h in JarInspector.Hits(sig, info, PathText.Leaf(agentPath), agentSha))
                                {
                                    // The flag becomes "cheat" if any hit in the agent jar is; the
                                    // label is the first hit's, and every hit's detail is
                                    // appended.
                                    if (h.Level == "cheat") flagLevel = "cheat";
                                    if (flagLabel.Length == 0) flagLabel = h.Label;
                                    flagDetail += "; " + h.Detail;
                                }
                        }
                        else flagDetail += "; pliku agenta nie znaleziono";
                        raw = agentPath;
                    }
                    s.Add(new Finding { Kind = fl.Kind, Name = fl.Flag, Raw = raw, Detail = flagDetail, Label = flagLabel, Level = flagLevel,
                        Where = "minecraft", Sha256 = agentSha, LastRun = start, Sig = "generic" });
                }
                if (gi.Main.Length > 0)
                {
                    SigEntry pe = sig.FindPackage(gi.Main);
                    if (pe != null)
                        s.Add(new Finding { Kind = "main_class", Name = gi.Main, Detail = "klasa startowa uruchomionej gry", Label = pe.Label, Level = pe.Level,
                            Where = "minecraft", LastRun = start, Sig = "package" });
                }
                // These flags explain loaded modules below: an instrument.dll or jdwp.dll without
                // the matching command-line flag points to attaching after start.
                bool argAgent = jvm.Exists(a => Regex.IsMatch(a, "^-(javaagent|agentpath):", RegexOptions.IgnoreCase));
                bool argJdwp = jvm.Exists(a => Regex.IsMatch(a, "^-(agentlib:jdwp|Xrunjdwp)", RegexOptions.IgnoreCase));
                bool argFile = jvm.Exists(a => a.StartsWith("@", StringComparison.Ordinal));
                var dirs = new List<string>();
                foreach (string a in jvm)
                {
                    Match m = LibPathArg.Match(a);
                    if (!m.Success) continue;
                    foreach (string p in m.Groups[2].Value.Split(';'))
                        try { if (p.Length > 0 && Path.IsPathRooted(p)) dirs.Add(Path.GetFullPath(p).TrimEnd('\\') + "\\"); }
                        catch (Exception) { }
                }
                string libBase = "";
                if (gi.Exe.Length > 0)
                {
                    string dir = Path.GetDirectoryName(gi.Exe) ?? "";
                    // Java's own library folder is the executable's folder, or its parent when
                    // that folder is "bin": "C:\jdk\bin\javaw.exe" gives "C:\jdk\".
                    libBase = (string.Equals(PathText.Leaf(dir), "bin", StringComparison.OrdinalIgnoreCase) ? (Path.GetDirectoryName(dir) ?? "").TrimEnd('\\') : dir.TrimEnd('\\')) + "\\";
                }
                List<string> mods = ModulesOf(gi.Pid);
                // A game whose modules cannot be read adds one note; the notes are deduplicated at
                // the end.
                if (mods == null) { notes.Add("moduły procesu gry niedostępne"); continue; }
                foreach (string modulePath in mods)
                {
                    checkedMods++;
                    string leaf = PathText.Leaf(modulePath), low = leaf.ToLowerInvariant();
                    bool isWin = winRoot.Length > 0 && modulePath.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase);
                    // The length check keeps a bare "\" base from matching every module.
                    bool isLib = libBase.Length > 1 && modulePath.StartsWith(libBase, StringComparison.OrdinalIgnoreCase);
                    if (!isWin)
                    {
                        string agentNote = "";
                        // instrument.dll counts as an attach trace only when neither the command
                        // line nor an environment variable explains the agent; an "@" argument
                        // file is mentioned as another explanation.
                        if (low == "instrument.dll" && !argAgent && envAgents.Count == 0) agentNote = "agent Javy działa w grze, a w linii poleceń gry nie ma -javaagent - dołączony w trakcie gry" + (argFile ? " albo dodany w pliku argumentów (@...)" : "");
                        else if (low == "jdwp.dll" && !argJdwp) agentNote = "debuger Javy wczytany do gry bez flagi -agentlib:jdwp - dołączony w trakcie gry";
                        else if (low == "attach.dll") agentNote = "gra używa mechanizmu dołączania Javy (Attach API) - tak wczytują agentów programy wstrzykujące kod";
                        if (agentNote.Length > 0)
                        {
                            s.Add(new Finding { Kind = "java_attach", Name = leaf, Raw = modulePath, Detail = agentNote, Level = "suspicious",
                                Where = "minecraft", LastRun = start, Sig = "generic" });
                            // An attach trace is the only finding for that module; the name and
                            // hash checks are skipped.
                            continue;
                        }
                    }
                    NameHit nh = sig.FindName(leaf);
                    if (nh != null)
                    {
                        s.Add(new Finding { Kind = "game_dll", Name = leaf, Raw = modulePath, Detail = "biblioteka wczytana do procesu gry; nazwa z listy zespołu",
                            Label = nh.Label, Level = nh.Level, Where = "minecraft", LastRun = start, Sha256 = Sha(modulePath, 64), Sig = "generic" });
                        continue;
                    }
                    // Modules inside the Windows folder are not hashed.
                    if (!isWin && sig.Sha256.Count > 0 && shaBudget > 0)
                    {
                        shaBudget--;
                        string sha = Sha(modulePath, 64);
                        SigEntry e;
                        if (sha.Length > 0 && sig.Sha256.TryGetValue(sha, out e))
                        {
                            s.Add(new Finding { Kind = "game_dll", Name = leaf, Raw = modulePath, Detail = "biblioteka wczytana do procesu gry; skrót pliku z listy zespołu",
                                Label = e.Label, Level = e.Level, Where = "minecraft", LastRun = start, Sha256 = sha, Sig = "sha256" });
                            continue;
                        }
                    }
                    // Windows and Java modules with no name or hash hit stop here; only others go
                    // to Traces.GameDllProblem, and a null result means nothing to report.
                    if (isWin || isLib) continue;
                    string prob = Traces.GameDllProblem(modulePath, leaf, ctx, pl, dirs, overlayDirs, launcherDirs);
                    if (prob == null) continue;
                    dlls++;
                    bool exists = File.Exists(modulePath);
                    s.Add(new Finding { Kind = "game_dll", Name = leaf, Raw = modulePath, Detail = "biblioteka w procesie gry spoza Windows, Javy, launchera i znanych nakładek; " + prob,
                        Level = "suspicious", Where = "minecraft", Time = FileAttr.ModifiedMs(modulePath), LastRun = start,
                        Deleted = !exists, Sha256 = exists ? Sha(modulePath, 64) : "", Sig = "generic" });
                }
            }

            try { JavaAttachTraces(s, temp); }
            catch (Exception) { notes.Add("ślady dołączania do Javy: błąd"); }

            if (checkedMods > 0) notes.Add("bibliotek w grze: " + checkedMods + ", obcych: " + dlls);

            foreach (ProcInfo p in ctx.AllProcs)
            {
                if (string.IsNullOrEmpty(p.Name)) continue;
                // The process name is tried first, then the executable's file name, then a hash of
                // executables outside the Windows folder while the shared budget lasts.
                NameHit nh = sig.FindName(p.Name);
                if (nh == null && p.Exe.Length > 0) nh = sig.FindName(PathText.Leaf(p.Exe));
                if (nh == null && p.Exe.Length > 0 && sig.Sha256.Count > 0 && shaBudget > 0)
                {
                    if (winRoot.Length <= 0 || !p.Exe.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        shaBudget--;
                        string sha = Sha(p.Exe, 64);
                        SigEntry e;
                        if (sha.Length > 0 && sig.Sha256.TryGetValue(sha, out e))
                            nh = new NameHit { SigKind = "sha256", Label = e.Label, Level = e.Level, Value = sha };
                    }
                }
                if (nh != null)
                {
                    long t = Ms(p.Created) ?? Now();
                    s.Add(new Finding { Kind = "process", Name = p.Name, Raw = p.Exe, Detail = nh.SigKind == "sha256" ? "program uruchomiony teraz; skrót pliku z listy zespołu" : "program uruchomiony teraz",
                        Label = nh.Label, Level = nh.Level, Where = ctx.Where(p.Exe), LastRun = t,
                        Sha256 = p.Exe.Length > 0 ? Sha(p.Exe, 64) : "", Sig = nh.SigKind });
                }
            }

            string n = "procesów: " + ctx.AllProcs.Count + ", gra uruchomiona: " + (ctx.GameInfos.Count > 0 ? "tak" : "nie");
            var warn = new List<string>();
            // Repeated notes, such as the same warning from two game processes, are shown once, in
            // first-seen order.
            foreach (string w in notes) if (!warn.Contains(w)) warn.Add(w);
            if (warn.Count > 0) n += ", " + string.Join(", ", warn);
            s.Note = n;
        }

        /// <summary>
        /// Reports two kinds of attach traces. First, .attach_pid files changed in the last 7 days
        /// in Temp, the game's own folders and the game roots, marking those named after a game
        /// PID. Second, Java hosts running next to the game: numeric files under Temp\hsperfdata_*
        /// that name a running process, plus every Java process, with game PIDs skipped.
        /// </summary>
        void JavaAttachTraces(Section s, string temp)
        {
            long now = Now();
            var gamePids = new HashSet<string>();
            foreach (GameInfo gi in ctx.GameInfos) gamePids.Add(gi.Pid.ToString());

            var bufferDirs = new List<string>();
            if (temp.Length > 0) bufferDirs.Add(temp);
            foreach (GameInfo gi in ctx.GameInfos) if (gi.GameDir.Length > 0) bufferDirs.Add(gi.GameDir);
            foreach (string r in ctx.GameRoots) bufferDirs.Add(r.TrimEnd('\\'));
            var scanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string d in bufferDirs)
            {
                // A folder reached through more than one source is scanned once.
                if (!scanned.Add(d)) continue;
                string[] files;
                try { files = Directory.GetFiles(d, ".attach_pid*"); }
                catch (Exception) { continue; }
                foreach (string f in files)
                {
                    long? m = FileAttr.ModifiedMs(f);
                    if (!m.HasValue || m.Value < now - 7 * TimeText.DayMs) continue;
                    string leaf = PathText.Leaf(f);
                    if (!leaf.StartsWith(".attach_pid", StringComparison.OrdinalIgnoreCase)) continue;
                    // ".attach_pid" is 11 characters long, so ".attach_pid1234" gives the PID text
                    // "1234".
                    string pid = leaf.Substring(11);
                    string detail = "ślad dołączania do działającej Javy (PID " + pid + ")";
                    if (gamePids.Contains(pid)) detail += " - to PID uruchomionej gry";
                    s.Add(new Finding { Kind = "java_attach", Name = leaf, Raw = f, Detail = detail, Level = "suspicious", Where = ctx.Where(f), Time = m, Sig = "generic" });
                }
            }

            var procByPid = new Dictionary<string, ProcInfo>();
            foreach (ProcInfo p in ctx.AllProcs) procByPid[p.Pid.ToString()] = p;
            var hostPids = new List<string>();
            var seenPids = new HashSet<string>();
            if (temp.Length > 0)
            {
                string[] hostDirs;
                try { hostDirs = Directory.GetDirectories(temp, "hsperfdata_*"); }
                catch (Exception) { hostDirs = new string[0]; }
                foreach (string d in hostDirs)
                {
                    string[] files;
                    try { files = Directory.GetFiles(d); }
                    catch (Exception) { continue; }
                    foreach (string f in files)
                    {
                        string pid = PathText.Leaf(f);
                        // Only numeric names of processes in the current list count, and seenPids
                        // keeps each PID once across both sources.
                        if (Regex.IsMatch(pid, "^\\d+$") && procByPid.ContainsKey(pid) && seenPids.Add(pid)) hostPids.Add(pid);
                    }
                }
            }
            foreach (ProcInfo p in ctx.AllProcs)
                if (Jvm.IsJava(p.Name) && seenPids.Add(p.Pid.ToString())) hostPids.Add(p.Pid.ToString());

            foreach (string pid in hostPids)
            {
                if (gamePids.Contains(pid)) continue;
                ProcInfo p;
                if (!procByPid.TryGetValue(pid, out p)) continue;
                // For Java the subject is what the command line launches (via Jvm.LaunchTarget);
                // for other processes it is the executable.
                string subject = Jvm.IsJava(p.Name) ? Jvm.LaunchTarget(p.Cmd) : p.Exe;
                if (string.IsNullOrEmpty(subject)) continue;
                if (Traces.LauncherFile.IsMatch(PathText.Leaf(subject))) continue;
                bool rooted;
                try { rooted = Path.IsPathRooted(subject); }
                catch (Exception) { rooted = false; }
                string pscope = "";
                // A rooted subject must lie in the user's folders outside the game folders, and a
                // non-Java executable with a valid signature is dropped; a relative subject is
                // reported without these checks.
                if (rooted)
                {
                    if (ctx.Where(subject) == "minecraft") continue;
                    pscope = ctx.UserScope(subject);
                    if (pscope.Length == 0) continue;
                    if (!Jvm.IsJava(p.Name) && pl.Signature(subject).Status == "Valid") continue;
                }
                long? start = Ms(p.Created);
                string detail = "inna Java działa teraz obok gry";
                detail += pscope.Length > 0 ? " (" + ScanContext.ScopeName(pscope) + ")" : " (ścieżka względna)";
                detail += " - tak dołączają się do gry programy wstrzykujące kod";
                s.Add(new Finding { Kind = "java_attach", Name = PathText.Leaf(subject), Raw = rooted ? subject : "", Detail = detail, Level = "suspicious", Where = "elsewhere", LastRun = start, Sig = "generic" });
            }
        }

        /// <summary>
        /// One program candidate per lower-cased path in AddUnsignedPrograms: Run is the latest
        /// known run in ms, Src labels where that time came from ("" for a running process), and
        /// Running records whether any source saw it running.
        /// </summary>
        sealed class RunCand
        {
            public long? Run;
            public bool Running;
            public string Path = "";
            public string Src = "";
        }

        /// <summary>
        /// One entry per executable in AddDeepProcesses: the process count, the earliest start and
        /// the merged Java flag tokens.
        /// </summary>
        sealed class ProcGroup
        {
            public int Procs;
            public long? Start;
            public string Name = "";
            public string Exe = "";
            public readonly List<string> Flags = new List<string>();
        }

        /// <summary>
        /// Counters shared by all TestJar calls in one section. Jars counts every call, Bad and Big
        /// the unreadable and skipped jars, and TimedOut stops the later phases of
        /// SectionMinecraft.
        /// </summary>
        sealed class JarStats
        {
            public int Jars;
            public int Bad;
            public int Big;
            public int Versions;
            public bool TimedOut;
        }

        /// <summary>
        /// One Java option variable token that Jvm.Test flagged as an attach, with the variable
        /// name and "konto" or "system" for where it was set.
        /// </summary>
        sealed class EnvAgent { public JvmFlag Flag; public string Var = "", Scope = ""; }
    }
}
