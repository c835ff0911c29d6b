using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace UCH.Tests
{
    /// <summary>
    /// One of the built programs running under mono, typed into and read as a user would.
    /// </summary>
    sealed class Running : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string Device = Path.Combine(Root, "stubs/UchDevice/bin/Debug/net48");

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        Running(string program, string arguments)
        {
            var start = new ProcessStartInfo("mono", program + " " + arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["LD_PRELOAD"] = Path.Combine(Device, "libptyshim.so");
            process = Process.Start(start);
            process.OutputDataReceived += (sender, line) =>
            {
                lock (output)
                {
                    output.AppendLine(line.Data);
                }
            };
            process.BeginOutputReadLine();
        }

        /// <summary>
        /// Starts the hub stand-in and waits for its line to appear.
        /// </summary>
        public static Running Hub(string arguments)
        {
            var hub = new Running(Path.Combine(Device, "UchDevice.exe"), arguments);
            Until(() => File.Exists("/dev/ttyUSB.UCH-" + arguments.Split(' ')[0]), hub);
            return hub;
        }

        public static Running Program()
        {
            return new Running(Path.Combine(Root, "src/bin/Debug/net48/UCH.exe"), "");
        }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Types show until the window holds every given line, and returns the last show.
        /// </summary>
        public string Show(params string[] lines)
        {
            var shown = "";
            Until(() =>
            {
                var mark = Output.Length;
                Type("show");
                Until(() => Output.IndexOf("statusimage: ", mark) >= 0, this);
                shown = Output.Substring(mark);
                return Array.TrueForAll(lines, line => shown.Contains(line + Environment.NewLine));
            }, this);
            return shown;
        }

        /// <summary>
        /// Waits for the output to hold the text after the given point, and returns where it ends.
        /// </summary>
        public int WaitFor(string text, int from = 0)
        {
            Until(() => Output.IndexOf(text, from) >= 0, this);
            return Output.IndexOf(text, from) + text.Length;
        }

        static void Until(Func<bool> condition, Running running)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out; output:\n" + running.Output);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Ends the input, as closing the window or unplugging the hub does, and returns the exit code.
        /// </summary>
        public int Close()
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(30000), "did not exit; output:\n" + Output);
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                Close();
            }
        }
    }
}
