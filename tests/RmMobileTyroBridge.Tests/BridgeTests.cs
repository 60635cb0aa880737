/*
 * Runs the built bridge under mono as one process per case and checks its exit code and stdout
 * lines. Every case expects exit 2 and a single JSON failure line: bad_request for malformed
 * arguments, tyro_exception once the terminal adapter fails to start. The last test also checks
 * that --log copies that line to a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RmMobileTyroBridge.Tests
{
    // Runs the bridge as its caller does: one process per request, one JSON line per event on stdout.
    public class BridgeTests
    {
        // The bridge as built beside this project: <root>/002_RmMobileTyroBridge/bin/<configuration>/net48.
        static readonly DirectoryInfo Output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Five parents up from the test output folder is the shared root; the configuration folder
        /// name is reused so the bridge built in the same configuration runs.
        /// </summary>
        static readonly string Exe = Path.Combine(Output.Parent.Parent.Parent.Parent.Parent.FullName,
            "002_RmMobileTyroBridge", "bin", Output.Parent.Name, "net48", "RmMobileTyroBridge.exe");

        static (int Exit, string[] Lines) Run(string args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(start))
            {
                // Reading all of stdout before waiting keeps the child from stalling on a full
                // pipe; the 60 s wait then fails the test instead of hanging it.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                // Dropping empty entries means a trailing newline adds no extra line.
                return (process.ExitCode, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        // The terminal adapter cannot be activated here, so every job ends with its failure line and exit 2.
        [Theory]
        [InlineData("purchase 1500 0")]
        [InlineData("refund 250")]
        [InlineData("recover")]
        [InlineData("check")]
        public void EachJobAnswersOneFailedLine(string job)
        {
            var (exit, lines) = Run(job);
            Assert.Equal(2, exit);
            Assert.Single(lines);
            Assert.StartsWith("{\"event\":\"failed\",\"code\":\"tyro_exception\"", lines[0]);
        }

        [Theory]
        [InlineData("", "No action given")]
        [InlineData("purchase 12.50 0", "Not an amount in cents: 12.50")]
        [InlineData("purchase 0 0", "must be more than zero")]
        [InlineData("refund 1 2", "refund needs")]
        [InlineData("recover 100", "takes no amounts")]
        [InlineData("sale 100", "Unknown action sale")]
        [InlineData("check --colour red", "Unknown option --colour")]
        [InlineData("check --site", "Missing value for --site")]
        public void BadRequestsAreRefusedBeforeTheAdapterLoads(string args, string message)
        {
            var (exit, lines) = Run(args);
            Assert.Equal(2, exit);
            Assert.Single(lines);
            Assert.StartsWith("{\"event\":\"failed\",\"code\":\"bad_request\"", lines[0]);
            Assert.Contains(message, lines[0]);
        }

        [Fact]
        public void LogOptionAppendsEveryEventLineToTheNamedFile()
        {
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "bridge.log");
            // Two amounts make refund a bad request, so the bridge answers at once; the log sits
            // in a fresh GUID folder, so the file exists only if the bridge created it.
            var (_, lines) = Run("refund 1 2 --log \"" + log + "\"");
            string[] logged = File.ReadAllLines(log);
            Assert.Single(logged);
            // The logged line must end with a space and the exact stdout line, leaving room for a
            // prefix.
            Assert.EndsWith(" " + lines[0], logged[0]);
        }
    }
}
