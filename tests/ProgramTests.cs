/*
 * Runs the compiled console program end to end and checks what it prints. Each test writes
 * resolv.conf text to a temporary file, and Run bind-mounts that file over /etc/resolv.conf inside
 * an unshare'd mount namespace. Run then pipes menu keystrokes into mono and returns the whole of
 * stdout. The temporary file lasts for the test's runs and is deleted in Dispose, so a test can
 * read back what the program wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace NeoAuraC.Tests
{
    /// <summary>
    /// Runs the built Program.exe under Mono as a user does, each run in a private mount namespace
    /// over a temporary resolv.conf, so that this machine's own DNS settings are never read or
    /// changed. Only loopback addresses stand in the files of runs that ping.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// GetTempFileName creates an empty file, and xUnit builds a new instance for each Fact, so
        /// every test gets its own file.
        /// </summary>
        private readonly string resolvConf = Path.GetTempFileName();

        public void Dispose() => File.Delete(resolvConf);

        private string Run(string resolvConfText, string input, string unshareOptions = "-m")
        {
            File.WriteAllText(resolvConf, resolvConfText);
            // Both paths reach sh -c as $0 and $1 rather than being spliced into the script, and
            // exec makes mono's exit code the one checked below.
            var info = new ProcessStartInfo("unshare",
                $"{unshareOptions} sh -c 'mount --bind \"$0\" /etc/resolv.conf && exec mono \"$1\"' \"{resolvConf}\" \"{Path.Combine(OutputFolder, "Program.exe")}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The stand-in for Windows' netsh comes first on the program's PATH.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(OutputFolder, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");

            using (Process process = Process.Start(info))
            {
                // The read starts before any input is written, so the child can't stall on a full
                // stdout pipe while the test waits.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing stdin gives the program end of input instead of leaving it blocked on a
                // read.
                process.StandardInput.Close();
                // The wait lasts at most 60 seconds, and the kill keeps a hung run from outliving
                // the test.
                bool exited = process.WaitForExit(60000);
                if (!exited)
                {
                    process.Kill();
                }

                Assert.True(exited, "The program did not exit on 5.");
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        [Fact]
        public void StartListsTheChoicesAndMenuRejectsOtherEntriesAndExitsOnFive()
        {
            // Both "9" and the empty line are rejected, which gives the two "Invalid option"
            // messages counted below.
            string output = Run("nameserver 127.0.0.1\n", "9\n\n5\n");

            Assert.Contains("Welcome to DNS Console Program!", output);
            Assert.Contains("1. Electro (78.157.42.100, 78.157.42.101)", output);
            Assert.Contains("12. Adguard DNS (94.140.14.14, 94.140.15.15)", output);
            // With Multiline, ^ and $ match at each line, so exactly twelve lines of the form "n.
            // name (a, b)" must appear.
            Assert.Equal(12, Regex.Matches(output, @"^\d+\. .*\(.*, .*\)$", RegexOptions.Multiline).Count);
            Assert.Contains("1. Show current DNS\n2. Change DNS\n3. Show ping to current DNS\n4. Show internet usage\n5. Exit\n", output);
            Assert.Equal(2, Regex.Matches(output, "Invalid option. Please try again.").Count);
        }

        [Fact]
        public void ShowCurrentDnsShowsTheLastTwoServersOrSaysThereAreNone()
        {
            // Of three nameserver lines, only the last two are listed.
            Assert.Contains("Current DNS addresses:\n127.0.0.2\n127.0.0.3\n",
                Run("nameserver 127.0.0.1\nnameserver 127.0.0.2\nnameserver 127.0.0.3\n", "1\n5\n"));
            Assert.Contains("Current DNS addresses:\nNo DNS addresses found.\n", Run("# none\n", "1\n5\n"));
        }

        [Fact]
        public void PingAveragesTheServersOrReportsTheError()
        {
            Assert.Matches(@"Current DNS Ping: \d+ms\n", Run("nameserver 127.0.0.1\nnameserver 127.0.0.2\n", "3\n5\n"));
            Assert.Contains("Current DNS Ping: Error - ", Run("# none\n", "3\n5\n"));
        }

        [Fact]
        public void InternetUsageShowsWholeMegabytesSentAndReceived()
        {
            string output = Run("nameserver 127.0.0.1\n", "4\n5\n");

            Assert.Matches(@"\nTotal Sent: \d+ MB\nTotal Received: \d+ MB\n", output);
        }

        [Fact]
        public void ChangeDnsReplacesTheServersWithTheChosenPair()
        {
            string output = Run("options ndots:1\nnameserver 127.0.0.1\n", "2\n4\n1\n2\n12\n1\n2\n13\n5\n");

            Assert.Equal(2, Regex.Matches(output, "DNS servers changed successfully!").Count);
            Assert.Contains("Current DNS addresses:\n8.8.8.8\n8.8.4.4\n", output);
            Assert.Contains("Current DNS addresses:\n94.140.14.14\n94.140.15.15\n", output);
            Assert.Contains("Invalid DNS choice.", output);
            // The options line is kept, and only the nameserver lines are replaced.
            Assert.Equal("options ndots:1\nnameserver 94.140.14.14\nnameserver 94.140.15.15\n", File.ReadAllText(resolvConf));

            // With no adapter up, in a network namespace of its own, netsh is given a name that
            // doesn't exist and fails.
            output = Run("nameserver 127.0.0.1\n", "2\n4\n5\n", "-m -n");
            Assert.Contains("DNS servers were not changed: netsh exited with code 1.", output);
            Assert.DoesNotContain("DNS servers changed successfully!", output);
            // When netsh fails, the file keeps its earlier contents.
            Assert.Equal("nameserver 127.0.0.1\n", File.ReadAllText(resolvConf));
        }
    }
}
