/*
 * Launches the built host through dotnet with a command script and a data folder, then waits for
 * it to exit. Standard output followed by standard error is kept as one string. The properties
 * slice that text into the last show, every show, and the events the run raised, which come out as
 * recv commands that another run can replay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>Starts the host with a command script, as the README's start command does, and keeps its output.</summary>
    internal sealed class HostRun
    {
        internal static readonly string Root = FindRoot();

        /// <summary>
        /// With test binaries in bin/CONFIG/TFM, the parent of the base directory is the
        /// configuration folder (for example, Debug), so the host is taken from the same build
        /// configuration.
        /// </summary>
        internal static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        internal HostRun(string commands, string dataDirectory = null, string plugins = null)
        {
            DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("host-").FullName;
            // A unique script name lets several runs share one data folder.
            string script = Path.Combine(DataDirectory, "commands-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(script, commands);
            string host = Path.Combine(Root, "stubs", "Host", "bin", Configuration, "net10.0", "Host.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in new[] { host, "--data", DataDirectory }) start.ArgumentList.Add(argument);
            if (plugins != null) { start.ArgumentList.Add("--plugins"); start.ArgumentList.Add(plugins); }
            start.ArgumentList.Add(script);
            using Process process = Process.Start(start);
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill and stall the host.
            string error = process.StandardError.ReadToEndAsync().Result;
            Output = process.StandardOutput.ReadToEnd() + error;
            process.WaitForExit();
        }

        internal string DataDirectory { get; }

        /// <summary>A new data folder holding these files (config files, saves) before the run.</summary>
        internal static string DataWith(params (string Path, string Text)[] files)
        {
            string directory = Directory.CreateTempSubdirectory("host-").FullName;
            foreach (var (path, text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, path)));
                File.WriteAllText(Path.Combine(directory, path), text);
            }
            return directory;
        }
        internal string Output { get; }

        /// <summary>The lines the last `show` printed.</summary>
        internal string[] Screen
        {
            get
            {
                string[] lines = Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                // With no show in the output, start is -1, and every line up to the first end
                // marker is returned.
                int start = Array.LastIndexOf(lines, "== screen ==");
                return lines.Skip(start + 1).TakeWhile(l => l != "== end ==").Select(l => l.Trim()).ToArray();
            }
        }

        /// <summary>What each `show` printed, in order.</summary>
        internal string[] Screens => Output.Split("== screen ==").Skip(1).Select(s => s.Split("== end ==")[0].Trim()).ToArray();

        /// <summary>The `recv` commands for the events this run sent.</summary>
        internal string[] Events => Output.Split('\n').Where(l => l.StartsWith("[Photon] RaiseEvent: ")).Select(l => l.Substring("[Photon] RaiseEvent: ".Length).TrimEnd('\r')).ToArray();

        private static string FindRoot()
        {
            // Walks up from the test binaries to the folder holding Lorrato.slnx.
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "Lorrato.slnx"))) directory = directory.Parent;
            return directory.FullName;
        }
    }
}
