/*
 * Runs the built ICD.dll under dotnet as a separate process, from a copy placed in a temporary
 * folder. The copy gets its own ICD.ini from IcdEnvironment.IniText, so it uses the shared stub
 * services but has its own claims and CCDWS folders. Start gathers both console streams into a
 * StringBuilder, which serves as the failure message. One test waits for startup, checks the
 * installation id the program writes and stops it with SIGINT; the other runs --getncpl twice and
 * checks the exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ICD.Tests
{
    /// <summary>
    /// The program run as a process, as a user starts it.
    /// </summary>
    public class ProgramProcessTests
    {
        /// <summary>
        /// Supplies IniText and the service ports; reading Current also reloads the static
        /// configuration.
        /// </summary>
        private readonly IcdEnvironment icd = IcdEnvironment.Current;

        /// <summary>
        /// A copy of the built program with an ICD.ini of its own, its paths in the given folder.
        /// </summary>
        private string ProgramFolder(string folder)
        {
            // The program's build output is the program project folder plus the part of this
            // test's base directory from bin onward, so configuration and target framework match;
            // for example bin/Debug/<framework>/ under the tests becomes the same path under the
            // program project.
            var built = Path.Combine(IcdEnvironment.RepositoryRoot, "ALLALIX.ICD.MACOS", AppContext.BaseDirectory.Substring(AppContext.BaseDirectory.IndexOf("bin" + Path.DirectorySeparatorChar)));
            var program = Path.Combine(folder, "program");
            foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(program, Path.GetRelativePath(built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Directory.CreateDirectory(Path.Combine(folder, "claims"));
            Directory.CreateDirectory(Path.Combine(folder, "ccdws", "CCD1"));
            // The installation id is left empty, so the program has to write one on its first
            // start.
            File.WriteAllText(Path.Combine(program, "ICD.ini"), icd.IniText(folder, "", TestCertificates.FreePort()));
            return program;
        }

        private static Process Start(string program, string arguments, StringBuilder output)
        {
            // Started from another folder than the program's.
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(program, "ICD.dll")}\" {arguments}")
            {
                WorkingDirectory = Path.GetTempPath(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            var process = Process.Start(info);
            // The data callbacks run on other threads, so each append locks the builder; the null
            // Data that ends a stream adds an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        [Fact]
        public void TheFirstStartWritesTheInstallationIdAndCtrlCStopsTheIcd()
        {
            var folder = TestCertificates.NewFolder();
            var program = ProgramFolder(folder);
            var output = new StringBuilder();

            using (var process = Start(program, "", output))
            {
                try
                {
                    // Started once the last watcher is; Ctrl+C is handled from then on.
                    var log = Path.Combine(folder, "claims", "ICD_Log.log");
                    // Allows up to 90 seconds for the line that ends startup; if it never appears,
                    // the collected console output becomes the failure message.
                    Assert.True(IcdEnvironment.Eventually(() => File.Exists(log) && IcdEnvironment.ReadShared(log).Contains("Network file watchers started."), 90000), output.ToString());
                    System.Threading.Thread.Sleep(1000);
                    // Expects a 36-character id of hex digits and dashes on its own line, where
                    // IniText left the value empty.
                    Assert.Matches(new Regex(@"^InstallationID=[0-9a-f\-]{36}\s*$", RegexOptions.Multiline), File.ReadAllText(Path.Combine(program, "ICD.ini")));

                    // kill -INT sends the same signal that Ctrl+C sends in a terminal.
                    Process.Start("kill", $"-INT {process.Id}").WaitForExit();

                    Assert.True(process.WaitForExit(30000));
                    Assert.Contains("ICD Stopped gracefully.", output.ToString());
                }
                finally
                {
                    // Kills the whole process tree if it is still running, so a failed test leaves
                    // no program behind.
                    if (!process.HasExited)
                        process.Kill(true);
                }
            }
        }

        [Fact]
        public void GetNcplExitsOneWhenTheListWasUpdatedThenTwo()
        {
            var folder = TestCertificates.NewFolder();
            var program = ProgramFolder(folder);
            // This copy gets an installation id before it runs, unlike the copy in the first-start
            // test.
            File.WriteAllText(Path.Combine(program, "ICD.ini"), File.ReadAllText(Path.Combine(program, "ICD.ini")).Replace("InstallationID=", "InstallationID=" + Guid.NewGuid()));
            // The local carrier list starts out empty, so the first run finds it different from
            // the stub's list.
            File.WriteAllText(Path.Combine(folder, "ncpl.json"), "{ \"carriers\": [] }");

            int Run()
            {
                using (var process = Start(program, "--getncpl", new StringBuilder()))
                {
                    Assert.True(process.WaitForExit(60000));
                    return process.ExitCode;
                }
            }

            // Exit code 1 means the list was replaced; after that, the local file equals the
            // stub's ncpl.json, and a second run with nothing new exits with 2.
            Assert.Equal(1, Run());
            // Spaces and line breaks are stripped on both sides, including carriage returns in the
            // written copy, so only the content is compared.
            Assert.Equal(File.ReadAllText(icd.ServiceData("ncpl.json")).Replace(" ", "").Replace("\n", ""),
                File.ReadAllText(Path.Combine(folder, "ncpl.json")).Replace(" ", "").Replace("\r", "").Replace("\n", ""));
            Assert.Equal(2, Run());
        }
    }
}
