/*
 * Turns the current options and the scanned user's folders, SID and name back into a command line,
 * then starts the program's own file again through the shell with the runas verb. Values pass
 * through Add, which drops empty ones, and then Quote, so Options.Parse in the elevated copy reads
 * the same tokens back.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using WarpSentinel.Core;

namespace WarpSentinel.App
{
    /// <summary>Starts the program again as administrator, still scanning the user who started it.</summary>
    internal static class Elevation
    {
        /// <summary>True when the elevated program started, false when it was refused (UAC cancelled).</summary>
        public static bool Relaunch(Options opt, ScanContext ctx)
        {
            var args = new List<string>();
            if (opt.Offline) args.Add("--test");
            if (opt.Memory) args.Add("--memory");
            foreach (int pid in opt.MemoryPids) Add(args, "--memory-pid", pid.ToString());
            Add(args, "--code", opt.Code);
            Add(args, "--signatures", opt.Signatures);
            Add(args, "--report", opt.Report);
            Add(args, "--search", opt.Search);
            if (opt.Api != Options.DefaultApi) Add(args, "--api", opt.Api);
            // Passing the user's paths keeps the elevated copy scanning the starting user's data
            // instead of the administrator's.
            Add(args, "--user-profile", ctx.Profile);
            Add(args, "--user-appdata", ctx.AppData);
            Add(args, "--user-localappdata", ctx.LocalAppData);
            Add(args, "--user-sid", ctx.Sid);
            Add(args, "--user-name", ctx.UserName);
            var psi = new ProcessStartInfo(SelfFile.Path, string.Join(" ", args.ConvertAll(Quote)))
            {
                UseShellExecute = true, Verb = "runas", WorkingDirectory = System.Environment.CurrentDirectory
            };
            // The started process is disposed at once and not waited for; a refused prompt
            // surfaces as Win32Exception.
            try { using (Process.Start(psi)) { } return true; }
            catch (Win32Exception) { return false; }
        }

        private static void Add(List<string> args, string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            args.Add(name);
            args.Add(value);
        }

        // Windows rules: backslashes are doubled only before a quote and at the end of a quoted argument.
        private static string Quote(string a)
        {
            // Example: C:\a b\ contains a space, so it becomes "C:\a b\\", because the final
            // backslash comes right before the closing quote; an empty string becomes two quotes.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
