using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The form tests share one display and the units share /dev; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlashUart.Tests
{
    /// <summary>
    /// A stand-in process from stubs/ for the length of a test: the unit (device.py) on a port name
    /// of its own, a port where nothing answers, or the update server.
    /// </summary>
    public sealed class StubProcess : IDisposable
    {
        private static int nextPort = 10;
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        public static readonly string Root = FindRoot();

        private StubProcess(string arguments, string waitFor)
        {
            process = Process.Start(new ProcessStartInfo("python3", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (sender, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
            process.BeginOutputReadLine();
            if (waitFor != null) Wait(() => File.Exists(waitFor), 5000);
            else Thread.Sleep(1000);
        }

        public string Port { get; private set; }
        public string Log { get; private set; }

        /// <summary>Whether the process printed a line holding text, waiting a while for its output.</summary>
        public bool Said(string text)
        {
            Func<bool> said = () => { lock (output) return output.Any(line => line.Contains(text)); };
            Wait(said, 3000);
            return said();
        }

        /// <summary>device.py on a new port name; the arguments set its identification block.</summary>
        public static StubProcess Unit(string arguments = "")
        {
            string port = "/dev/ttyACM" + nextPort++;
            string log = Path.GetTempFileName();
            var unit = new StubProcess(string.Format("-u {0} --port {1} --log {2} {3}",
                Path.Combine(Root, "stubs/device/device.py"), port, log, arguments), port);
            unit.Port = port;
            unit.Log = log;
            return unit;
        }

        /// <summary>A pseudo-terminal on a new port name that never answers.</summary>
        public static StubProcess SilentPort()
        {
            string port = "/dev/ttyACM" + nextPort++;
            var silent = new StubProcess(string.Format(
                "-c \"import os, pty, time; m, s = pty.openpty(); os.symlink(os.ttyname(s), '{0}'); time.sleep(60)\"", port), port);
            silent.Port = port;
            return silent;
        }

        /// <summary>serve.py answering with the given version list; Port is its proxy address.</summary>
        public static StubProcess UpdateServer(string versionsFile, int port)
        {
            var server = new StubProcess(string.Format("-u {0} --port {1} --file {2}",
                Path.Combine(Root, "stubs/update-server/serve.py"), port, versionsFile), null);
            server.Port = "http://127.0.0.1:" + port;
            return server;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            if (Port != null && Port.StartsWith("/dev/")) File.Delete(Port);
        }

        public static void Wait(Func<bool> condition, int milliseconds)
        {
            var timer = Stopwatch.StartNew();
            while (!condition() && timer.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "FlashUart.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>Reaches the form's private members as its own events would.</summary>
    public static class Private
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static object Call(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, Flags).Invoke(target, arguments);
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, Flags).GetValue(target);
        }

        public static void Click(object target, string handler)
        {
            Call(target, handler, null, EventArgs.Empty);
        }
    }

    /// <summary>Writes S-record files: an S0 header when given, then one record per block.</summary>
    public static class Srec
    {
        public static string Write(string name, string header, params string[] records)
        {
            string dir = Path.Combine(Path.GetTempPath(), "flashuart-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var lines = new List<string>();
            if (header != null) lines.Add(Record('0', "0000", BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes(header)).Replace("-", "")));
            lines.AddRange(records);
            lines.Add(Record('9', "0000", ""));
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>One record: type, address and data in hex, with count and checksum.</summary>
        public static string Record(char type, string address, string data)
        {
            string body = address + data;
            int count = body.Length / 2 + 1;
            int sum = count;
            for (int i = 0; i < body.Length; i += 2) sum += Convert.ToByte(body.Substring(i, 2), 16);
            return string.Format("S{0}{1:X2}{2}{3:X2}", type, count, body, ~sum & 0xFF);
        }
    }
}
