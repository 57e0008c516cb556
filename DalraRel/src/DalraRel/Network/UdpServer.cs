using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using AppSupport;

namespace DalraRel.Network
{
    public sealed class UdpServer
    {
        private UdpClient listener;
        private readonly ChunkReceiver chunkReceiver = new ChunkReceiver();

        private static UdpServer instance = null;
        private static readonly object instanceLock = new object();

        private UdpServer()
        {
        }

        public static UdpServer Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new UdpServer();
                    }
                    return instance;
                }
            }
        }

        public async void Start()
        {
            try
            {
                listener = new UdpClient(new IPEndPoint(IPAddress.Parse(Localization.Messages.Ed()), 1978));
            }
            catch
            {
                MessageBox.Show(Properties.Resources.Error_PortInUse);
                Application.Exit();
                return;
            }

            while (true)
            {
                UdpReceiveResult datagram;
                try
                {
                    datagram = await listener.ReceiveAsync();
                }
                catch (SocketException)
                {
                    continue;
                }
                catch
                {
                    break;
                }

                byte[] data;
                try
                {
                    data = chunkReceiver.ProcessChunk(datagram.Buffer);
                }
                catch (Exception)
                {
                    continue;
                }

                if (data != null)
                {
                    UdpMessageHandler.HandleMessage(data, Form_Main.IsPasswordEnabled, Form_Main.PasswordMd5, datagram.RemoteEndPoint);
                }
            }
        }
    }
}
