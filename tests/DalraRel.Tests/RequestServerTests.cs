using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static DalraRel.Tests.ProgramHost;

namespace DalraRel.Tests
{
    /// <summary>Encrypted requests on TCP 1979.</summary>
    [Collection("program")]
    public class RequestServerTests
    {
        private const int HeaderSize = 15, ItemSize = 653;
        private readonly ProgramHost host;
        public RequestServerTests(ProgramHost host) { this.host = host; }

        private static byte[] Ask(TcpClient client, string message, int count)
        {
            Send(client.GetStream(), Frame(message, Timestamp()));
            return Read(client.GetStream(), count);
        }

        /// <summary>The dock: path → (status, icon) of each item of a GAA answer.</summary>
        private static Dictionary<string, Tuple<bool, byte[]>> Dock(TcpClient client)
        {
            byte[] header = Ask(client, "GAA", HeaderSize);
            Assert.Equal("GAA", Encoding.ASCII.GetString(header, 0, 3));
            byte[] data = Read(client.GetStream(), BitConverter.ToInt32(header, 11));
            var dock = new Dictionary<string, Tuple<bool, byte[]>>();
            for (int at = 0, i = 0; i < BitConverter.ToInt32(header, 7); i++)
            {
                Assert.Equal("DCK", Encoding.ASCII.GetString(data, at, 3));
                string path = Encoding.UTF8.GetString(data, at + 136, 512).TrimEnd('\0');
                int icoLength = BitConverter.ToInt32(data, at + 649);
                dock[path] = Tuple.Create(data[at + 648] == 1, data.Skip(at + ItemSize).Take(icoLength).ToArray());
                at += ItemSize + icoLength;
            }
            return dock;
        }

        private static bool IsPng(byte[] data) => data.Length > 8 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';

        [Fact]
        public void BadFramesCloseTheConnection()
        {
            Assert.True(Balloon(() =>
            {
                using (var client = new TcpClient("127.0.0.1", 1979))
                {
                    Send(client.GetStream(), Frame("pin", Timestamp(400)));
                    Assert.Empty(Read(client.GetStream(), 1));
                }
            }, "correct time"));

            using (var client = new TcpClient("127.0.0.1", 1979))
            {
                double timestamp = Timestamp();
                int mark = host.Mark;
                Send(client.GetStream(), Frame("pin", timestamp));
                Send(client.GetStream(), Frame("pin", timestamp));
                Assert.Empty(Read(client.GetStream(), 1));
                Assert.True(host.Printed("Ping received", mark));
            }

            using (var client = new TcpClient("127.0.0.1", 1979))
            {
                int mark = host.Mark;
                Send(client.GetStream(), Frame("pin", Timestamp(), new byte[8]));
                Assert.Empty(Read(client.GetStream(), 1));
                Assert.True(host.Printed("TCP Decrypt failed", mark));
            }
        }

        [Fact]
        public void DockListsShowsControlsAndQuitsPrograms()
        {
            string[] paths = { Path.Combine(host.Home, "a/sleep"), Path.Combine(host.Home, "b/sleep") };
            var programs = paths.Select(path =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy("/bin/sleep", path);
                Start("chmod", "+x " + path, new Dictionary<string, string>()).WaitForExit();
                return Start(path, "60", new Dictionary<string, string>());
            }).ToArray();
            string script = Path.Combine(host.Home, "app.sh");
            File.WriteAllText(script, "#!/bin/sh\ntouch \"$0.ran\"\n");
            Start("chmod", "+x " + script, new Dictionary<string, string>()).WaitForExit();

            using (var client = new TcpClient("127.0.0.1", 1979))
            {
                var dock = Dock(client);
                foreach (string path in paths)
                    Assert.True(dock[path].Item1 && IsPng(dock[path].Item2), path);

                byte[] icon = Ask(client, "GIA" + paths[0], HeaderSize);
                Assert.Equal(new[] { 1, dock[paths[0]].Item2.Length }, new[] { BitConverter.ToInt32(icon, 7), BitConverter.ToInt32(icon, 11) });
                Assert.True(IsPng(Read(client.GetStream(), BitConverter.ToInt32(icon, 11))));
                Assert.Equal(0, BitConverter.ToInt32(Ask(client, "GIA/no/such/program", HeaderSize), 7));

                int mark = host.Mark, pid = programs[0].Id;
                foreach (var request in new[] { "mim", "mia", "zia", "mim", "oaa" })
                    Send(client.GetStream(), Frame(request + paths[0], Timestamp()));
                foreach (string call in new[] { $"ShowWindow({pid}, 6)", $"ShowWindow({pid}, 3)", $"ShowWindow({pid}, 9)", $"SetForegroundWindow({pid})" })
                    Assert.True(host.Printed("user32: " + call, mark), call);

                Send(client.GetStream(), Frame("mim" + paths[0], Timestamp()));
                Thread.Sleep(600);
                Assert.False(Dock(client)[paths[0]].Item1);

                Send(client.GetStream(), Frame("oaa" + script, Timestamp()));
                Assert.True(Retry(() => File.Exists(script + ".ran"), 5000));

                Send(client.GetStream(), Frame("qia" + paths[1], Timestamp()));
                Assert.True(programs[1].WaitForExit(5000));
            }
            programs[0].Kill();
        }

        [Fact]
        public void ClipboardTakesAndGivesTextAndTakesImages()
        {
            using (var gone = new TcpClient("127.0.0.1", 1979) { LingerState = new LingerOption(true, 0) })
                Send(gone.GetStream(), Frame("cbdgt", Timestamp()));
            using (var client = new TcpClient("127.0.0.1", 1979))
            {
                Assert.True(Balloon(() => Send(client.GetStream(), Frame("cbdstTXT0000héllo", Timestamp())), "Clipboard updated"));

                byte[] answer = Ask(client, "cbdgt", 7);
                Assert.Equal("TXT", Encoding.ASCII.GetString(answer, 0, 3));
                byte[] encoded = Read(client.GetStream(), BitConverter.ToInt32(answer, 3));
                Assert.Equal("héllo", Encoding.UTF8.GetString(encoded.Select((b, i) => (byte)(b ^ (0xA5 + i))).ToArray()));

                using (var image = new Bitmap(4, 4))
                using (var png = new MemoryStream())
                {
                    image.Save(png, ImageFormat.Png);
                    Send(client.GetStream(), Frame(Encoding.ASCII.GetBytes("cbdstIMG0000").Concat(png.ToArray()).ToArray(), Timestamp()));
                }
                Assert.True(Retry(() => X("xclip", "-selection clipboard -t TARGETS -o").Contains("PIXMAP"), 3000));
            }
        }

        [Fact]
        public void PingIsLogged()
        {
            int mark = host.Mark;
            using (var client = new TcpClient("127.0.0.1", 1979))
                Send(client.GetStream(), Frame("pin", Timestamp()));
            Assert.True(host.Printed("Ping received", mark));
        }
    }
}
