using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Sytedex.Tests
{
    // Starts the built player on a scene, in a fresh data folder, as a person or a QA run starts it.
    static class PlayerProcess
    {
        public static int Run(string scene, string input, out string output, out string dataDir, params string[] flags)
        {
            dataDir = Path.Combine(Path.GetTempPath(), "sytedex-test-" + Guid.NewGuid().ToString("N"));
            return Run(scene, input, dataDir, out output, flags);
        }

        // A run in a given data folder, e.g. one that reads what an earlier run left there.
        public static int Run(string scene, string input, string dataDir, out string output, params string[] flags)
        {
            Directory.CreateDirectory(dataDir);
            string inputPath = Path.Combine(dataDir, "input.txt");
            File.WriteAllText(inputPath, input ?? string.Empty);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { PlayerDll(), scene, "--data-dir", dataDir, "--input", inputPath }.Concat(flags))
                start.ArgumentList.Add(arg);
            start.Environment["SYTEDEX_DIALOGUE_MODE"] = "offline";
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var standard = process.StandardOutput.ReadToEndAsync();
            // A fault in a QA coroutine does not quit the game, so a run that hangs is stopped.
            if (!process.WaitForExit(TimeSpan.FromMinutes(10))) process.Kill(true);
            output = standard.Result + error.Result;
            return process.ExitCode;
        }

        internal static string PlayerDll()
        {
            // tests/bin/<Configuration>/net10.0 -> player/bin/<Configuration>/net10.0
            var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string configuration = testOutput.Parent.Name;
            string root = testOutput.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "player", "bin", configuration, testOutput.Name, "Sytedex.Player.dll");
        }
    }
}
