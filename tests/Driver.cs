using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PrilaRen.Drivers.Tests
{
    /// <summary>
    /// Runs the built program under Mono with no display, so an error's message box fails at once,
    /// and with its local application data in a temporary folder.
    /// </summary>
    internal static class Driver
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string Data = Path.Combine(Root, "tests", "data");
        public static readonly string AppData = NewFolder();
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("PrilaRen.Drivers.Tests", "PrilaRen.Drivers"), "PrilaRen.Drivers.exe");

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "prilaren-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables.Remove("DISPLAY");
            start.EnvironmentVariables["XDG_DATA_HOME"] = AppData;

            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Runs a method as a subject of the stand-in: "alfa" or "beta" (stubs/subjects.json).
        /// </summary>
        public static string RunAs(string user, string outputDir, params string[] args)
        {
            var oib = user == "alfa" ? "12345678901" : "98765432109";
            return Run(new[] { "-id", user, "-pass", user + "-pass", "-oib", oib, "-outputdir", outputDir, "-hidemessagebox" }.Concat(args).ToArray());
        }
    }
}
