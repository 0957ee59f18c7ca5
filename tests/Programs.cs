using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BTSZap.Tests
{
    /// <summary>
    /// Starts the built BTSZap.exe and UG.exe under Mono as child processes, as a user does.
    /// </summary>
    static class Programs
    {
        public static readonly string BTSZapExe = Metadata("BTSZap");
        public static readonly string UGExe = Metadata("UG");
        public static readonly string Sample = Metadata("Sample");

        static string Metadata(string key)
        {
            return typeof(Programs).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "btszap-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A scratch copy of stubs/sample, since a run changes it.
        /// </summary>
        public static string SampleCopy()
        {
            string folder = NewFolder();
            foreach (string file in Directory.GetFiles(Sample))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }

        /// <summary>
        /// Runs BTSZap in the folder, with the emulated registry in its subfolder "registry" so no
        /// registry left on the machine changes a run.
        /// </summary>
        public static Tuple<int, string> BTSZap(string folder, string commandLine)
        {
            return Start(BTSZapExe, folder, commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), "MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
        }

        /// <summary>
        /// Exit code as Linux reports it, and what the program printed.
        /// </summary>
        public static Tuple<int, string> Start(string exe, string folder, string[] args, string variable, string value)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")));
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables[variable] = value;
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output + error.Result);
            }
        }
    }
}
