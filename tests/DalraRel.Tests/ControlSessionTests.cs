using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static DalraRel.Tests.ProgramHost;

namespace DalraRel.Tests
{
    /// <summary>TCP 1978 (control session) and UDP 1978 (pointer), without a password.</summary>
    [Collection("program")]
    public class ControlSessionTests
    {
        private readonly ProgramHost host;
        public ControlSessionTests(ProgramHost host) { this.host = host; }

        public static NetworkStream Connect(TcpClient client, string expectedInfo)
        {
            NetworkStream stream = client.GetStream();
            string info = $"{expectedInfo} {AppConstants.PROTOCOL_VERSION} {Environment.MachineName}";
            Assert.Equal($"SIN{info.Length:D3}{info}", Text(Read(stream, 6 + info.Length)));
            return stream;
        }

        public static bool PointerAt(int x, int y) => Retry(() => Cursor.Position == new Point(x, y), 3000);

        [Fact]
        public void GreetsEchoesHeartbeatAndEndsOnCls()
        {
            using (var client = new TcpClient("127.0.0.1", 1978))
            {
                NetworkStream stream = Connect(client, "0 0");
                Send(stream, "hbt");
                Assert.Equal("hbt", Text(Read(stream, 3)));
                Send(stream, "cls");
                Assert.Empty(Read(stream, 1));
            }
        }

        [Fact]
        public void PointerCommandsMoveClickAndTurnTheWheel()
        {
            using (var other = new TcpClient("127.0.0.1", 1978))
            {
                Send(Connect(other, "0 0"), "pwd003abc");
                Assert.Equal("per", Text(Read(other.GetStream(), 3)));
            }

            Cursor.Position = new Point(100, 100);
            using (var client = new TcpClient("127.0.0.1", 1978))
            {
                NetworkStream stream = Connect(client, "0 0");
                Send(stream, "mos007m 10 20");
                Assert.True(PointerAt(110, 120));

                int mark = host.Mark;
                Send(stream, "mos003c 1mos003c 3mos003w 2");
                foreach (string call in new[] { "(0x2, 0, 0, 0)", "(0x4, 0, 0, 0)", "(0x8, 0, 0, 0)", "(0x10, 0, 0, 0)", "(0x800, 0, 0, 240)" })
                    Assert.True(host.Printed("user32: mouse_event" + call, mark), call);
            }
        }

        [Fact]
        public void DatagramsMoveThePointerAndBadChunksAreDropped()
        {
            Cursor.Position = new Point(200, 200);
            Send(Datagram(Ascii("mos007m 10 20"), 0, Timestamp()));
            Assert.True(PointerAt(210, 220));

            byte[] repeated = Datagram(Ascii("mos005m 5 5"), 1, Timestamp());
            Send(repeated);
            Send(repeated);
            Send(Datagram(Ascii("mos005m 5 5"), 2, Timestamp(), version: 2));
            Assert.True(Balloon(() => Send(Datagram(Ascii("mos005m 5 5"), 3, Timestamp(-400))), "correct time"));
            Thread.Sleep(500);
            Assert.Equal(new Point(215, 225), Cursor.Position);
        }

        [Fact]
        public void ResendGlidesUntilANewerChunkOrAfterAFewTenthsOfASecond()
        {
            Cursor.Position = new Point(300, 300);
            for (int id = 0; id < 6; id++)
            {
                Send(Datagram(Ascii("mos005m 1 0"), id, Timestamp(), interval: 0.02f));
                Thread.Sleep(20);
            }
            Assert.True(Retry(() => Cursor.Position.X > 306, 2000));
            Thread.Sleep(800);
            Point stopped = Cursor.Position;
            Thread.Sleep(400);
            Assert.Equal(stopped, Cursor.Position);

            int mark = host.Mark;
            for (int id = 0; id < 6; id++)
            {
                Send(Datagram(Ascii("mos005m 1 0"), id, Timestamp(), interval: 0.02f));
                Thread.Sleep(20);
            }
            Thread.Sleep(60);
            Send(Datagram(Ascii("mos005m 0 0"), 50, Timestamp()));
            Assert.True(host.Printed("UDP resend stopped", mark));
        }

        public static byte[] Ascii(string text) => System.Text.Encoding.ASCII.GetBytes(text);
    }

    /// <summary>The same jobs with a password set: its MD5 in the registry at start.</summary>
    public class PasswordTests : IClassFixture<PasswordHost>
    {
        private readonly PasswordHost host;
        public PasswordTests(PasswordHost host) { this.host = host; }

        [Fact]
        public void LoginGatesPointerAndRequests()
        {
            using (var client = new TcpClient("127.0.0.1", 1978))
            using (var requests = new TcpClient("127.0.0.1", 1979))
            {
                NetworkStream stream = ControlSessionTests.Connect(client, "1 0");
                Send(stream, "pwd008wrong_pw");
                Assert.Equal("per", Text(Read(stream, 3)));
                Send(requests.GetStream(), Frame("GAA", Timestamp()));
                Assert.True(Silent(requests.GetStream()));
                using (var files = new TcpClient("127.0.0.1", 1986))
                {
                    files.GetStream().ReadTimeout = 3000;
                    Assert.Empty(Read(files.GetStream(), 1));
                }

                Send(stream, $"pwd{PasswordHost.Password.Length:D3}{PasswordHost.Password}");
                Assert.Equal("pok", Text(Read(stream, 3)));
                Send(requests.GetStream(), Frame("GAA", Timestamp()));
                Assert.Equal("GAA", Text(Read(requests.GetStream(), 3)));
                using (var files = new TcpClient("127.0.0.1", 1986))
                {
                    FileServerTests.SendFile(files.GetStream(), Path.Combine(host.Home, "after-login.txt"));
                    Assert.True(Retry(() => File.Exists(Path.Combine(host.Home, "after-login.txt")), 3000));
                }

                Cursor.Position = new Point(100, 100);
                Send(stream, "mos007m 10 20");
                Assert.True(ControlSessionTests.PointerAt(110, 120));
            }

            string md5 = ImageUtility.MD5String(PasswordHost.Password);
            Send(Datagram(ControlSessionTests.Ascii("mos005m 5 5"), 0, Timestamp()));
            Send(Datagram(ControlSessionTests.Ascii(md5 + "mos005m 1 1"), 0, Timestamp()));
            Assert.True(ControlSessionTests.PointerAt(111, 121));
        }

        [Fact]
        public void PointerCommandBeforeLoginEndsTheSession()
        {
            using (var client = new TcpClient("127.0.0.1", 1978))
            {
                NetworkStream stream = ControlSessionTests.Connect(client, "1 0");
                Send(stream, "mos007m 10 20");
                Assert.Empty(Read(stream, 1));
            }
        }
    }
}
