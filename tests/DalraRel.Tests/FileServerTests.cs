using System;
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
    /// <summary>The file server on TCP 1986; the served folder is the documents folder ($HOME under Mono).</summary>
    [Collection("program")]
    public class FileServerTests
    {
        private readonly ProgramHost host;
        public FileServerTests(ProgramHost host) { this.host = host; }

        private static byte[] Ask(NetworkStream stream, string command, string path)
        {
            Send(stream, $"{command}{Encoding.UTF8.GetByteCount(path):D3}{path}");
            byte[] lengths = Read(stream, 8);
            int nameLength = BitConverter.ToInt32(lengths, 0), fileLength = BitConverter.ToInt32(lengths, 4);
            return lengths.Concat(Read(stream, nameLength + fileLength)).ToArray();
        }

        public static void SendFile(NetworkStream stream, string path)
        {
            byte[] name = Encoding.UTF8.GetBytes(path), content = Encoding.UTF8.GetBytes("hello");
            Send(stream, Encoding.ASCII.GetBytes("dr7").Concat(BitConverter.GetBytes(name.Length))
                .Concat(BitConverter.GetBytes(content.Length)).Concat(name).Concat(content).ToArray());
        }

        [Fact]
        public void SavesAFileInsideTheServedFolderAndItsBalloonOpensTheFolder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(host.Home, "saved")).FullName;
            string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            Assert.True(Balloon(() =>
            {
                using (var client = new TcpClient("127.0.0.1", 1986))
                {
                    SendFile(client.GetStream(), outside);
                    SendFile(client.GetStream(), Path.Combine(folder, "from-phone.txt"));
                    Assert.True(Retry(() => File.ReadAllText(Path.Combine(folder, "from-phone.txt")) == "hello", 3000));
                    Assert.False(File.Exists(outside));
                }
            }, "from-phone.txt Saved"));

            int mark = host.Mark;
            Assert.True(Retry(() =>
            {
                X("xdotool", "search --name \"from-phone.txt Saved\" mousemove --window %1 10 10 click 1");
                return host.Printed("explorer.exe " + folder, mark, 1000);
            }, 10000));
            Assert.True(host.Printed("from-phone.txt", mark));
        }

        [Fact]
        public void SendsBackAFileOfTheServedFolder()
        {
            File.WriteAllText(Path.Combine(host.Home, "notes.txt"), "some notes");
            using (var client = new TcpClient("127.0.0.1", 1986))
            {
                byte[] frame = Ask(client.GetStream(), "dr1", "notes.txt");
                Assert.Equal(new[] { 9, 10 }, new[] { BitConverter.ToInt32(frame, 0), BitConverter.ToInt32(frame, 4) });
                Assert.Equal("notes.txtsome notes", Encoding.UTF8.GetString(frame, 8, 19));
                Assert.Equal(new byte[8], Ask(client.GetStream(), "dr1", "missing.txt"));
            }
        }

        [Fact]
        public void SendsAThumbnailThatFits256()
        {
            using (var image = new Bitmap(1024, 512))
                image.Save(Path.Combine(host.Home, "wide.png"), ImageFormat.Png);
            File.WriteAllText(Path.Combine(host.Home, "plain.txt"), "no image");
            using (var client = new TcpClient("127.0.0.1", 1986))
            {
                byte[] frame = Ask(client.GetStream(), "dr4", "wide.png");
                Assert.Equal("wide.png", Encoding.UTF8.GetString(frame, 8, BitConverter.ToInt32(frame, 0)));
                using (var thumbnail = Image.FromStream(new MemoryStream(frame.Skip(16).ToArray())))
                {
                    Assert.Equal(ImageFormat.Jpeg, thumbnail.RawFormat);
                    Assert.Equal(new Size(256, 128), thumbnail.Size);
                }
                Assert.Equal(new byte[8], Ask(client.GetStream(), "dr4", "plain.txt"));
            }
        }

        [Fact]
        public void EchoesHeartbeatAndClosesOnZeros()
        {
            using (var gone = new TcpClient("127.0.0.1", 1986) { LingerState = new LingerOption(true, 0) })
                Send(gone.GetStream(), "hb1");
            Thread.Sleep(500);
            using (var client = new TcpClient("127.0.0.1", 1986))
            {
                Send(client.GetStream(), "hb1");
                Assert.Equal("hb1", Text(Read(client.GetStream(), 3)));
                Send(client.GetStream(), new byte[3]);
                Assert.Empty(Read(client.GetStream(), 1));
            }
        }
    }
}
