// Stands in for the Aanderaa oxygen optode, a device that cannot be had here: it opens a pseudo-terminal,
// links its slave side at ./COM4 (or the path given as its argument) and answers the controller's commands.
// Each line typed on its standard input goes to the controller as a line from the optode.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class OptodeDevice
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);

        const int O_RDWR = 2, O_NOCTTY = 0x100;

        readonly int master;
        readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Product Name"] = "4330", ["Serial Number"] = "1234", ["Passkey"] = "0",
            ["Enable Polled Mode"] = "no", ["Interval"] = "2",
        };

        // Each line received from the controller, without its line end; a lone "\r", the wake-up, is ""
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

        public OptodeDevice(string path)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string slave = Marshal.PtrToStringAnsi(ptsname(master));
            open(slave, O_RDWR | O_NOCTTY);  // kept open, so that the controller closing the port does not end it
            Process.Start("stty", new[] { "-F", slave, "raw", "-echo" }).WaitForExit();
            File.Delete(path);
            File.CreateSymbolicLink(path, slave);
            Console.WriteLine("Optode stand-in on " + slave + ", linked at " + path);
            new Thread(ReadLines) { IsBackground = true }.Start();
        }

        // Sends a line as the optode does: ended by "\r\n", a few bytes at a time at 9600 baud
        public void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            lock (settings)
                for (int i = 0; i < bytes.Length; i += 8)
                {
                    write(master, bytes[i..Math.Min(i + 8, bytes.Length)], Math.Min(8, bytes.Length - i));
                    Thread.Sleep(8);
                }
        }

        void ReadLines()
        {
            byte[] buffer = new byte[256];
            StringBuilder line = new StringBuilder();
            nint n;
            while ((n = read(master, buffer, buffer.Length)) > 0)
                for (int i = 0; i < n; i++)
                    if (buffer[i] == '\r')
                    {
                        Answer(line.ToString());
                        line.Clear();
                    }
                    else if (buffer[i] != '\n')
                        line.Append((char)buffer[i]);
        }

        void Answer(string line)
        {
            Console.WriteLine("< " + line);
            Received.Add(line);
            Match set = Regex.Match(line, @"^set (.+)\((.*)\)$", RegexOptions.IgnoreCase);
            if (line.Length == 0)
                return;  // the wake-up
            if (line.Equals("Do Sample", StringComparison.OrdinalIgnoreCase))
            {
                // O2Conc, AirSat, TOpt, CalPhase, TCPhase, C1RPh, C2RPh, C1Amp, C2Amp, RawTemp
                Send("MEASUREMENT\t251.3\t95.1\t12.5\t31.2\t33.1\t39.1\t6.0\t712.4\t605.9\t-152.3");
                return;
            }
            if (line.Equals("get all", StringComparison.OrdinalIgnoreCase))
                foreach (KeyValuePair<string, string> setting in settings)
                    Send(setting.Key + "\t" + setting.Value);
            else if (set.Success)
                settings[set.Groups[1].Value] = set.Groups[2].Value;
            Send("#");
        }

        public static void Main(string[] args)
        {
            OptodeDevice optode = new OptodeDevice(args.Length > 0 ? args[0] : "COM4");
            string line;
            while ((line = Console.ReadLine()) != null)
                optode.Send(line);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
