using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AppSupport;
using DalraRel.Network;
using Xunit;
using static DalraRel.Tests.ProgramHost;

namespace DalraRel.Tests
{
    /// <summary>The rules that the jobs rest on, run in this process.</summary>
    public class RulesTests
    {
        private static byte[] Chunk(string message, int id, double timestamp, float version = 3, float interval = 0)
            => Datagram(Encoding.ASCII.GetBytes(message), id, timestamp, version, interval);

        [Fact]
        public void UdpMessageMovesThePointerAndRecordsTheClient()
        {
            Cursor.Position = new Point(50, 50);
            var from = new IPEndPoint(IPAddress.Loopback, 40000);
            string md5 = ImageUtility.MD5String("secret_1");
            UdpMessageHandler.HandleMessage(Encoding.ASCII.GetBytes("mos005m 3 4"), true, md5, from);
            Assert.Equal(new Point(50, 50), Cursor.Position);

            UdpMessageHandler.HandleMessage(Encoding.ASCII.GetBytes(md5 + "mos005m 3 4"), true, md5, from);
            Assert.Equal(new Point(53, 54), Cursor.Position);
            Assert.Equal("127.0.0.1", ClientTracker.MostRecentClient().IpAddress);
        }

        [Fact]
        public void VerifiedClientsLastFor900SecondsAndAtMost256()
        {
            var verifiedAt = (Dictionary<string, DateTime>)typeof(VerifiedClients)
                .GetField("VerifiedIPs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            VerifiedClients.ForgetAll();
            VerifiedClients.MarkVerified("old");
            verifiedAt["old"] = DateTime.Now.AddSeconds(-899);
            Assert.True(VerifiedClients.WasRecentlyVerified("old"));
            verifiedAt["old"] = DateTime.Now.AddSeconds(-901);
            Assert.False(VerifiedClients.WasRecentlyVerified("old"));
            Assert.False(VerifiedClients.WasRecentlyVerified("never"));

            VerifiedClients.MarkVerified("first");
            Thread.Sleep(5);
            for (int i = 0; i < 256; i++)
                VerifiedClients.MarkVerified("client" + i);
            Assert.Equal(256, verifiedAt.Count);
            Assert.False(VerifiedClients.WasRecentlyVerified("first"));
            Assert.True(VerifiedClients.WasRecentlyVerified("client255"));
            VerifiedClients.ForgetAll();
        }

        [Fact]
        public void ClientTrackerHandsControlToTheLatestFreshUdpClient()
        {
            var reasons = new List<string>();
            ClientTracker.OnClientNeedsSnapshot = (ip, reason) => reasons.Add(ip + " " + reason);
            try
            {
                ClientTracker.ClientConnected("phone", "tcp1", EnumManager.ConnectionType.TCP.ToString());
                ClientTracker.HeardFromClient("tcp1");
                ClientTracker.HeardFromClient("udp1");
                ClientTracker.HeardFromClient("udp2");
                ClientTracker.HeardFromClient("udp1");
                Assert.Equal(new[] { "udp1 VacateOwnership", "udp2 VacateOwnership", "udp1 ActiveClientList" }, reasons);
                Assert.Equal("udp1", ClientTracker.CurrentActiveClient());

                ClientTracker.MostRecentClient().LastActiveTime = DateTime.Now.AddSeconds(-901);
                Assert.Equal("udp2", ClientTracker.CurrentActiveClient());
                ClientTracker.HeardFromClient("udp1");
                Assert.Equal("udp1 VacateOwnership", reasons.Last());

                Form_Main.IsPasswordEnabled = true;
                Assert.Null(ClientTracker.CurrentActiveClient());
                VerifiedClients.MarkVerified("udp2");
                Assert.Equal("udp2", ClientTracker.CurrentActiveClient());
            }
            finally
            {
                ClientTracker.OnClientNeedsSnapshot = null;
                Form_Main.IsPasswordEnabled = false;
                VerifiedClients.ForgetAll();
            }
        }

        [Fact]
        public void ChunkReceiverTakesVersion3AndDropsChunksItsResendCovered()
        {
            var receiver = new ChunkReceiver();
            Assert.Null(receiver.ProcessChunk(Chunk("hello", 1, Timestamp(), version: 2)));
            Assert.Equal("hello", Text(receiver.ProcessChunk(Chunk("hello", 1, Timestamp()))));

            for (int id = 0; id < 6; id++)
                receiver.ProcessChunk(Chunk("mos005m 0 0", id, Timestamp(), interval: 0.02f));
            Thread.Sleep(250);
            Assert.Null(receiver.ProcessChunk(Chunk("mos005m 0 0", 6, Timestamp())));
            Assert.NotNull(receiver.ProcessChunk(Chunk("mos009m 0 0 fix", 6, Timestamp())));
        }

        [Fact]
        public void NativeCodecDropsRepeatsAndChunksMoreThan300SecondsOff()
        {
            var warnings = new List<string>();
            NativeCodec.AddWarningHandler(warnings.Add);
            byte[] chunk = Chunk("mos005m 0 0", 0, Timestamp());
            Assert.NotNull(new ChunkReceiver().ProcessChunk(chunk));
            Assert.Null(new ChunkReceiver().ProcessChunk(chunk));
            Assert.NotNull(new ChunkReceiver().ProcessChunk(Chunk("mos005m 0 0", 0, Timestamp(-299))));
            Assert.Null(new ChunkReceiver().ProcessChunk(Chunk("mos005m 0 0", 0, Timestamp(-302))));
            Assert.Null(new ChunkReceiver().ProcessChunk(Chunk("mos005m 0 0", 0, Timestamp(302))));
            Assert.Equal(new[] { Properties.Resources.Warn_TimeSync }, warnings);
        }
    }
}
