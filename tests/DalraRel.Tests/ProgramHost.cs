using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalraRel.Tests
{
    /// <summary>
    /// Starts DalraRel as the README does (mono, stubs/ on PATH and LD_LIBRARY_PATH, its own
    /// registry with LatestIP 127.0.0.1) and speaks to it as the phone does.
    /// </summary>
    public class ProgramHost : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly byte[] MainKey = { 1, 2, 3, 4, 5, 6, 7, 8 };
        public readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalrarel-" + Guid.NewGuid())).FullName;
        private readonly List<string> lines = new List<string>();
        private readonly Process process;
        private static long counter;

        public ProgramHost() : this(null) { }

        protected ProgramHost(string password)
        {
            string key = Directory.CreateDirectory(Path.Combine(Home, "registry/LocalMachine/software/dalrarel")).FullName;
            string md5 = password == null ? "" : $"<value name=\"Password\" type=\"string\">{ImageUtility.MD5String(password)}</value>";
            File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"LatestIP\" type=\"string\">127.0.0.1</value>{md5}</values>");
            process = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalraRel.exe"), new Dictionary<string, string>
                { { "MONO_REGISTRY_PATH", Path.Combine(Home, "registry") }, { "HOME", Home } });
            process.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            foreach (int port in new[] { 1978, 1979, 1986 })
                Assert.True(Retry(() => { using (new TcpClient("127.0.0.1", port)) return true; }), "port " + port);
        }

        public static Process Start(string file, string arguments, IDictionary<string, string> env)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs/bin") + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/windows_api") + ":" + Path.Combine(Root, "stubs/user32");
            foreach (var pair in env)
                info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static bool Retry(Func<bool> check, int millis = 20000)
        {
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < millis; Thread.Sleep(100))
            {
                try { if (check()) return true; } catch (Exception) { }
            }
            return false;
        }

        public int Mark { get { lock (lines) return lines.Count; } }

        /// <summary>True once the program prints a line containing text, after line number since.</summary>
        public bool Printed(string text, int since = 0, int millis = 5000)
        {
            return Retry(() => { lock (lines) return lines.Skip(since).Any(l => l.Contains(text)); }, millis);
        }

        /// <summary>A new Unix time (seconds) for each message, offset by skew.</summary>
        public static double Timestamp(double skew = 0)
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 + Interlocked.Increment(ref counter) * 0.001 + skew;
        }

        /// <summary>The stand-in codec's key stream: main_key[i % 8] ^ key ^ i.</summary>
        public static byte[] Encode(byte[] message, byte key, byte[] mainKey)
        {
            return message.Select((b, i) => (byte)(b ^ mainKey[i % 8] ^ key ^ (i & 0xFF))).ToArray();
        }

        /// <summary>A TCP 1979 frame: version 35, a float, the length, a TCPCrypto header and the encoded message.</summary>
        public static byte[] Frame(string message, double timestamp, byte[] mainKey = null, byte version = 35)
        {
            return Frame(Encoding.UTF8.GetBytes(message), timestamp, mainKey, version);
        }

        public static byte[] Frame(byte[] message, double timestamp, byte[] mainKey = null, byte version = 35)
        {
            mainKey = mainKey ?? MainKey;
            var body = new List<byte>(BitConverter.GetBytes(timestamp));
            body.AddRange(new byte[8]);
            body.Add(7);
            body.AddRange(mainKey);
            body.AddRange(Encode(message, 7, mainKey));
            var frame = new List<byte> { version };
            frame.AddRange(BitConverter.GetBytes(3f));
            frame.AddRange(BitConverter.GetBytes((uint)body.Count));
            frame.AddRange(body);
            return frame.ToArray();
        }

        /// <summary>A UDP 1978 datagram: a packed RMChunk and the encoded message.</summary>
        public static byte[] Datagram(byte[] message, int chunkId, double timestamp, float version = 3, float interval = 0)
        {
            var chunk = new List<byte> { 0 };
            chunk.AddRange(BitConverter.GetBytes(version));
            chunk.AddRange(BitConverter.GetBytes(chunkId));
            chunk.AddRange(BitConverter.GetBytes(interval));
            chunk.AddRange(BitConverter.GetBytes(timestamp));
            chunk.AddRange(new byte[8]);
            chunk.Add(9);
            chunk.AddRange(MainKey);
            chunk.AddRange(Encode(message, 9, MainKey));
            return chunk.ToArray();
        }

        /// <summary>Reads count bytes, or fewer when the connection closes first.</summary>
        public static byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int got = 0, n;
            while (got < count && (n = stream.Read(data, got, count - got)) > 0)
                got += n;
            return data.Take(got).ToArray();
        }

        public static void Send(Stream stream, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        public static void Send(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        public static void Send(byte[] datagram)
        {
            using (var udp = new UdpClient())
                udp.Send(datagram, datagram.Length, "127.0.0.1", 1978);
        }

        public static string Text(byte[] data) => Encoding.UTF8.GetString(data);

        /// <summary>True when nothing arrives within a second.</summary>
        public static bool Silent(NetworkStream stream)
        {
            stream.ReadTimeout = 1000;
            try { return stream.Read(new byte[1], 0, 1) < 0; } catch (IOException) { return true; }
        }

        /// <summary>Runs an X tool (xdotool, xclip) and gives what it printed.</summary>
        public static string X(string tool, string arguments)
        {
            var run = Start(tool, arguments, new Dictionary<string, string>());
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return output;
        }

        /// <summary>The windows (balloons among them) whose title contains text.</summary>
        public static int Windows(string text)
        {
            return X("xdotool", $"search --name \"{text}\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Mono shows the tray icon's balloons in one window titled with the text: first the
        /// incompatible-version balloon (TCP 1979 always raises it), then the action's.
        /// </summary>
        public static bool Balloon(Action action, string text)
        {
            using (var client = new TcpClient("127.0.0.1", 1979))
            {
                Send(client.GetStream(), Frame("pin", Timestamp(), version: 34));
                Assert.Empty(Read(client.GetStream(), 1));
            }
            Assert.True(Retry(() => Windows("Incompatible") > 0, 3000));
            action();
            return Retry(() => Windows(text) > 0, 3000);
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
        }
    }

    public class PasswordHost : ProgramHost
    {
        public const string Password = "secret_1";
        public PasswordHost() : base(Password) { }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramHost> { }
}
