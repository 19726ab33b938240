/*
 * Runs the built SoapClient program end to end and checks its console log. Run copies the program
 * into a fresh temporary folder and writes configure.conf there when one is given. It then starts
 * the program under `script`, collects its output lines, and waits until each awaited text ends
 * some line or 60 seconds pass. Finally it presses a key and waits for the program to exit.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SoapClient.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Regex for the timestamp and [EXE] prefix expected before each log message.
        /// </summary>
        const string Stamp = @"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[EXE\] ";

        // Runs a copy of the built program in a fresh folder under a pseudo-terminal, since it
        // ends only at Console.ReadKey; presses a key once the output holds what is awaited.
        static string[] Run(string? configure, params string[] awaited)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in new[] { "SoapClient.dll", "SoapClient.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            }
            if (configure != null)
            {
                File.WriteAllText(Path.Combine(dir, "configure.conf"), configure);
            }
            var start = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
            foreach (string arg in new[] { "-qec", $"dotnet '{dir}/SoapClient.dll'", "/dev/null" })
            {
                start.ArgumentList.Add(arg);
            }
            using Process p = Process.Start(start)!;
            var output = new StringBuilder();
            // The handler runs on another thread, so the buffer is locked. Trimming removes the
            // carriage returns that terminal output adds.
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data?.TrimEnd('\r')); };
            p.BeginOutputReadLine();
            var watch = Stopwatch.StartNew();
            string[] Lines() { lock (output) return output.ToString().Split('\n'); }
            // EndsWith ignores the stamp prefix. The time limit turns a missing line into a failed
            // assertion instead of a hang.
            while (!awaited.All(a => Lines().Any(l => l.EndsWith(a))) && watch.Elapsed.TotalSeconds < 60)
            {
                Thread.Sleep(100);
            }
            p.StandardInput.Write("x");
            p.StandardInput.Flush();
            Assert.True(p.WaitForExit(30000), "the program did not end at a key");
            // The parameterless wait also lets the asynchronous output reader drain, so Lines sees
            // the final lines.
            p.WaitForExit();
            return Lines();
        }

        [Fact]
        public void MissingConfigureHalts()
        {
            string[] lines = Run(null, "Configure Files Missing");
            Assert.Contains(lines, l => Regex.IsMatch(l, Stamp + @"\[Halt\] Configure Files Missing$"));
            // No [Logging] line means the program halted before starting any work.
            Assert.DoesNotContain(lines, l => l.Contains("[Logging]"));
        }

        [Fact]
        public void WholeRunHandsEachRowToThePhpApplication()
        {
            // The folder's name holds a space, and the application writes much to standard error.
            string app = Directory.CreateTempSubdirectory("app= ").FullName;
            string client = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "client.php"));
            File.WriteAllText(Path.Combine(app, "client.php"), client.Replace("<?php", "<?php fwrite(STDERR, str_repeat(\"notice\\n\", 20000));"));
            File.WriteAllText(Path.Combine(app, "rows.txt"), "1001\nab\"c\\\n");
            string[] expected = { "Wrote 2 ids to data.txt", "Handled id 1001", "Handled id abc" };
            string[] lines = Run($"# settings\nexecute=php\nscript={app}\nmax=8\nmin=2\n", expected);
            Assert.Contains(lines, l => Regex.IsMatch(l, Stamp + @"\[Logging\] Logging : Prepare for Fetch All Rows\.\.\.$"));
            foreach (string line in expected)
            {
                Assert.Contains(lines, l => l.EndsWith(line));
            }
        }
    }
}
