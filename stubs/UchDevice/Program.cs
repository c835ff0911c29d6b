// Stand-in for the USB Control Hub: answers the hub's serial commands on a pseudo-terminal linked
// as /dev/ttyUSB.UCH-SERIAL. A typed line "drop COMMAND" loses the hub's next reply to that command;
// when its standard input ends, the hub is unplugged.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UchDevice
{
    static class Program
    {
        /// <summary>
        /// open's flags O_RDWR | O_NOCTTY.
        /// </summary>
        const int ReadWriteNoControllingTerminal = 2 | 0x100;

        const string Firmware = "1.0";

        static string vbus;
        static char[] ports;
        static bool led;
        static string startupConfig;
        static volatile string dropped;

        [DllImport("libc")]
        static extern int posix_openpt(int flags);

        [DllImport("libc")]
        static extern int grantpt(int descriptor);

        [DllImport("libc")]
        static extern int unlockpt(int descriptor);

        [DllImport("libc")]
        static extern IntPtr ptsname(int descriptor);

        [DllImport("libc")]
        static extern int open(string path, int flags);

        [DllImport("libc")]
        static extern int symlink(string target, string link);

        [DllImport("libc")]
        static extern IntPtr read(int descriptor, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        static extern IntPtr write(int descriptor, byte[] buffer, IntPtr count);

        /// <summary>
        /// Arguments: SERIAL [VBUS] [PORTS], e.g. 0001 5.02 101100.
        /// </summary>
        static void Main(string[] args)
        {
            vbus = args.Length > 1 ? args[1] : "5.0";
            ports = (args.Length > 2 ? args[2] : "111111").ToCharArray();
            var line = posix_openpt(ReadWriteNoControllingTerminal);
            grantpt(line);
            unlockpt(line);
            var farEnd = Marshal.PtrToStringAnsi(ptsname(line));
            // Holding the far end open keeps the line up between the program's runs.
            open(farEnd, ReadWriteNoControllingTerminal);
            var link = "/dev/ttyUSB.UCH-" + args[0];
            File.Delete(link);
            symlink(farEnd, link);
            new Thread(() => Serve(line)) { IsBackground = true }.Start();
            string typed;
            while ((typed = Console.ReadLine()) != null)
            {
                if (typed.StartsWith("drop "))
                {
                    dropped = typed.Substring(5);
                }
            }
            File.Delete(link);
        }

        /// <summary>
        /// Reads command lines from the line and answers each with one line.
        /// </summary>
        static void Serve(int line)
        {
            var buffer = new byte[256];
            var command = new StringBuilder();
            while (true)
            {
                var count = (int)read(line, buffer, (IntPtr)buffer.Length);
                for (var index = 0; index < count; index++)
                {
                    if (buffer[index] != '\n')
                    {
                        command.Append((char)buffer[index]);
                        continue;
                    }
                    var text = command.ToString().TrimEnd('\r');
                    command.Clear();
                    var reply = Answer(text);
                    var lost = text == dropped;
                    Console.WriteLine(text + " -> " + reply + (lost ? " (dropped)" : ""));
                    if (lost)
                    {
                        dropped = null;
                        continue;
                    }
                    var bytes = Encoding.ASCII.GetBytes(reply + "\n");
                    write(line, bytes, (IntPtr)bytes.Length);
                }
            }
        }

        static string Answer(string command)
        {
            if (command == "P#")
            {
                return "UCH_OK";
            }
            if (command == "PA")
            {
                return "UCH:" + vbus + ":" + new string(ports);
            }
            if (command == "PV")
            {
                return "UCH:" + Firmware;
            }
            if (Regex.IsMatch(command, "^U[1-6]:[01]$"))
            {
                ports[command[1] - '1'] = command[3];
                return "UCH_OK";
            }
            if (Regex.IsMatch(command, "^PL:[01]$"))
            {
                led = command[3] == '1';
                return "UCH_OK";
            }
            if (Regex.IsMatch(command, "^PE:[01]{6}$"))
            {
                startupConfig = command.Substring(3);
                return "UCH_OK";
            }
            return "UCH_ERR";
        }
    }
}
