/*
 * Reads key=value settings from configure.conf next to the executable, runs client.php once with
 * the route index/index/write and echoes its output, then queues one thread-pool work item per
 * line of data.txt. Each work item runs client.php again with an id route. The static fields
 * scriptBase and phpExecute are set while the config is parsed and are read later by runPHP on
 * pool threads, so parsing must finish before any item is queued.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;


namespace SoapClient
{
    class Program
    {

        private static string scriptBase = "";
        private static string phpExecute = "";

        static void Main(string[] args)
        {

            string configure = AppDomain.CurrentDomain.BaseDirectory + "/configure.conf";

            // Without the config file the program waits for a key and exits before starting any
            // process.
            if (!File.Exists(configure))
            {
                halt("Configure Files Missing");
                Console.ReadKey();
                return;
            }

            string[] txtline = File.ReadAllLines(configure);
            logging("Logging : Prepare for Fetch All Rows...");
            foreach (string row in txtline)
            {
                // Only the first '=' splits a line, so values may contain '='; lines without one
                // are ignored, and a repeated key keeps its last value.
                int pos = row.IndexOf("=");
                if (pos < 0)
                {
                    continue;
                }
                string value = row.Substring(pos + 1);
                string key = row.Substring(0, pos);
                if (key.Equals("execute"))
                {
                    phpExecute = value;
                }
                if (key.Equals("script"))
                {
                    scriptBase = value;
                }
                if (key.Equals("max"))
                {
                    // Convert.ToInt16 throws on non-numeric text or values above 32767, which ends
                    // Main.
                    short m = Convert.ToInt16(value);
                    ThreadPool.SetMaxThreads(m, m);
                }
                if (key.Equals("min"))
                {
                    short m = Convert.ToInt16(value);
                    ThreadPool.SetMinThreads(m, m);
                }
            }

            string PHPScript = scriptBase + "/client.php";
            Process p = new Process();
            p.StartInfo.FileName = phpExecute;
            p.StartInfo.ArgumentList.Add(PHPScript);
            p.StartInfo.ArgumentList.Add("index/index/write");
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            // Standard error is drained in the background, so a child that writes much to it
            // does not block.
            p.BeginErrorReadLine();

            StreamReader output = p.StandardOutput;
            // Standard output is read line by line until the child closes it, and only then is
            // WaitForExit called.
            while (!output.EndOfStream)
            {
                Console.WriteLine(output.ReadLine());
            }
            p.WaitForExit();
            output.Close();
            output.Dispose();
            p.Dispose();

            // The data file is read only after the write run has exited, so that run completes
            // before any id run starts; every line, including an empty one, becomes a work item.
            string[] looplist = File.ReadAllLines(scriptBase + "/data.txt");
            foreach (string row in looplist)
            {
                ThreadPool.QueueUserWorkItem(runPHP, row);
            }
            // Thread-pool threads are background threads, so this wait keeps the process alive; a
            // key press ends it even while items are still running.
            Console.ReadKey();
        }
        static void halt(string msg)
        {
            write(msg, "Halt");
        }
        static void logging(string msg)
        {
            write(msg, "Logging");
        }
        static void write(string msg, string type)
        {
            DateTime dt = DateTime.Now;
            // A char plus a string concatenates, so month 3 becomes "03".
            string month = dt.Month < 10 ? '0' + dt.Month.ToString() : dt.Month.ToString();
            string day = dt.Day < 10 ? '0' + dt.Day.ToString() : dt.Day.ToString();
            string hour = dt.Hour < 10 ? '0' + dt.Hour.ToString() : dt.Hour.ToString();
            string minute = dt.Minute < 10 ? '0' + dt.Minute.ToString() : dt.Minute.ToString();
            string second = dt.Second < 10 ? '0' + dt.Second.ToString() : dt.Second.ToString();
            // The type fills {7} before the message in {6}, giving lines such as "[... ] [EXE]
            // [Logging] text".
            Console.WriteLine(string.Format("[{0}-{1}-{2} {3}:{4}:{5}] [EXE] [{7}] {6}", dt.Year, month, day, hour, minute, second, msg, type));
        }
        /// <summary>
        /// Runs on a pool thread per data line; a non-string state object yields an empty id.
        /// </summary>
        static void runPHP(object awbno)
        {
            // Quotes and trailing backslashes are removed from the id. For example, ab"c\
            // becomes abc.
            string id = (awbno as string ?? "").Replace("\"", "").TrimEnd('\\');
            string PHPScript = scriptBase + "/client.php";
            Process p = new Process();
            p.StartInfo.FileName = phpExecute;
            p.StartInfo.ArgumentList.Add(PHPScript);
            // The cleaned id is appended as the last segment of the route.
            p.StartInfo.ArgumentList.Add("index/index/index/id/" + id);
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            p.BeginErrorReadLine();

            StreamReader output = p.StandardOutput;
            while (!output.EndOfStream)
            {
                Console.WriteLine(output.ReadLine());
            }
            p.WaitForExit();
            output.Close();
            output.Dispose();
            p.Dispose();
        }
    }
}
