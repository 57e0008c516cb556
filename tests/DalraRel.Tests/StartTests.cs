using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using GetSoftInfo;
using Xunit;

namespace DalraRel.Tests
{
    public class ConsoleApplication2Tests
    {
        [Fact]
        public void EnablesNetFx3ThroughDismAndWaitsForIt()
        {
            string bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dism-" + Guid.NewGuid())).FullName;
            string asked = Path.Combine(bin, "asked");
            File.WriteAllText(Path.Combine(bin, "dism.exe"), $"#!/bin/sh\nsleep 1\necho \"$@\" > {asked}\n");
            ProgramHost.Start("chmod", "+x " + Path.Combine(bin, "dism.exe"), new Dictionary<string, string>()).WaitForExit();

            string config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;
            string exe = Path.Combine(ProgramHost.Root, "ConsoleApplication2/bin", config, "net48/ConsoleApplication2.exe");
            var program = ProgramHost.Start("mono", exe, new Dictionary<string, string> { { "PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH") } });
            Assert.True(program.WaitForExit(20000));

            Assert.Equal("/online /enable-feature /featurename:NetFx3 /All\n", File.ReadAllText(asked));
        }
    }

    public class GetSoftInfoTests
    {
        [Fact]
        public void EachCheckAnswersForItsOwnVersionNumber()
        {
            Version v = Environment.OSVersion.Version;
            Assert.Equal(v.Major == 5 && v.Minor == 1, MyLibrary.IsWindowsXP());
            Assert.Equal(v.Major == 5 && v.Minor == 2, MyLibrary.IsWindows2003());
            Assert.Equal(v.Major == 6 && v.Minor == 0, MyLibrary.IsWindowsVista());
            Assert.False(MyLibrary.IsWindows2008() && !MyLibrary.IsWindowsVista(), "Server 2008 is 6.0, as Vista");
            Assert.Equal(v.Major == 6 && v.Minor == 1, MyLibrary.IsWindows7());
        }
    }

    [Collection("program")]
    public class StartTests
    {
        private readonly ProgramHost host;
        public StartTests(ProgramHost host) { this.host = host; }

        [Fact]
        public void AnswersOnItsFourPorts()
        {
            using (var control = new TcpClient("127.0.0.1", 1978))
                Assert.Equal("SIN", Encoding.ASCII.GetString(ProgramHost.Read(control.GetStream(), 3)));

            using (var requests = new TcpClient("127.0.0.1", 1979))
            {
                byte[] frame = ProgramHost.Frame("GAA", ProgramHost.Timestamp());
                requests.GetStream().Write(frame, 0, frame.Length);
                Assert.Equal("GAA", Encoding.ASCII.GetString(ProgramHost.Read(requests.GetStream(), 3)));
            }

            using (var files = new TcpClient("127.0.0.1", 1986))
            {
                files.GetStream().Write(Encoding.ASCII.GetBytes("hb1"), 0, 3);
                Assert.Equal("hb1", Encoding.ASCII.GetString(ProgramHost.Read(files.GetStream(), 3)));
            }

            int mark = host.Mark;
            using (var udp = new UdpClient())
            {
                byte[] datagram = ProgramHost.Datagram(Encoding.ASCII.GetBytes("mos005m 0 0"), 0, ProgramHost.Timestamp());
                udp.Send(datagram, datagram.Length, "127.0.0.1", 1978);
            }
            Assert.True(host.Printed("UDP chunk 0", mark));
        }
    }
}
