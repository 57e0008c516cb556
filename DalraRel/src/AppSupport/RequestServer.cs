using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Timers;
using System.Drawing;
using Localization;
using DalraRel;
using DalraRel.Network;
using DalraRel.Dock;

namespace AppSupport
{
    class RequestServer
    {
        /// <summary>
        /// ApplicationManager Get Applications Info cache
        /// </summary>
        static readonly object _applicationInfoLock = new object();
        static readonly object _handleLock = new object();
        static readonly HashSet<double> _recentTimestamps = new HashSet<double>();
        static readonly Queue<double> _timestampQueue = new Queue<double>();
        private const int TimestampLimit = 500;
        double _appInfoElapsedTime = default;
        private bool isShowErrMsgBox;

        /// <summary>
        /// client
        /// </summary>
        private static int _activeConnectionsCount = 0;
        const int max_message_size = 268435456; // 256MB
        private const int MaxConnections = 50;

        private readonly int _connectionTimeout = 6000; // 6000 ms
        private readonly int _maxRetries = 10;                // retry times

        /// <summary>
        /// Receives all Commands from Control Client and Writes Response
        /// </summary>
        public RequestServer()
        {
        }
        public async Task StartListening(Form_Main form_Main)
        {
            TcpListener tcpListener = new TcpListener(IPAddress.Parse(PersistentDataManager.GetLatestIP()), 1979);
            try
            {
                tcpListener.Start();
            }
            catch (SocketException)
            {
                return;
            }
            Console.WriteLine("TCP Server started");
            while (true)
            {
                //Wait For Client TO Connect
                TcpClient tcpClient = await tcpListener.AcceptTcpClientAsync();
                if (Interlocked.Increment(ref _activeConnectionsCount) > MaxConnections)
                {
                    Interlocked.Decrement(ref _activeConnectionsCount);
                    try { tcpClient.Close(); } catch { }
                    continue;
                }
                Thread thread = new Thread(ProcessRequest) { IsBackground = true };
                object[] array = { tcpClient, form_Main };
                thread.Start(array);
            }
        }
        /// <summary>
        /// Processes the request made and resturn answer back to client
        /// </summary>
        /// <param name="obj"></param>
        private void ProcessRequest(object obj)
        {
            Array objArray = (Array)obj;
            TcpClient tcpClient = (TcpClient)objArray.GetValue(0);
            Form_Main form_Main = (Form_Main)objArray.GetValue(1);

            tcpClient.ReceiveTimeout = _connectionTimeout;
            string ip = null;
            try
            {
                ip = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();
            }
            catch { }

            int retryCount = 0;

            NetworkStream ns = null;
            BinaryReader br = null;
            try
            {
                ns = tcpClient.GetStream();
                br = new BinaryReader(ns);

                while (true)
                {
                    byte[] versionByte = new byte[1];

                    try
                    {
                        int bytesRead = ns.Read(versionByte, 0, versionByte.Length);
                        if (bytesRead == 0)
                        {
                            Console.WriteLine("TCP received 0 bytes, closing");
                            return;
                        }
                        retryCount = 0;
                    }
                    catch (IOException)
                    {
                        Console.WriteLine("TCP timeout: {0}ms, read attemp: {1}", ns.ReadTimeout, retryCount);
                        if (++retryCount < _maxRetries)
                            continue;
                        Console.WriteLine("TCP Attemps Over, closing");
                        return;
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("TCP Failed" + err.Message);
                        return;
                    }
                    if (versionByte[0] == 0)
                    {
                        Console.WriteLine("TCP client closed");
                        return;
                    }
                    if (versionByte[0] != 35) // Version3
                    {

                        form_Main.Invoke(new MethodInvoker(() => { form_Main.trayIcon.ShowBalloonTip(2000, "DalraRel", "Your Software Version is Incompatible with your Device Version, Please Update.", ToolTipIcon.None); }));
                        return;
                    }
                    TCPCrypto tcpCrypto;
                    byte[] encryptedData;
                    ReturnResult returnResult;

                    try
                    {
                        br.ReadSingle(); //drop version
                        uint totalLen = br.ReadUInt32();
                        int headerSize = Marshal.SizeOf(typeof(TCPCrypto));
                        if (totalLen < headerSize || totalLen > max_message_size)
                        {
                            Console.WriteLine("invalid totalLen: " + totalLen);
                            return;
                        }

                        byte[] packet = br.ReadBytes((int)totalLen);
                        if (packet.Length < totalLen)
                        {
                            Console.WriteLine("UDP data size mismatch");
                            return;
                        }

                        IntPtr ptr = Marshal.AllocHGlobal(headerSize);
                        try
                        {
                            Marshal.Copy(packet, 0, ptr, headerSize);
                            tcpCrypto = Marshal.PtrToStructure<TCPCrypto>(ptr);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(ptr);
                        }

                        encryptedData = new byte[packet.Length - headerSize];
                        Buffer.BlockCopy(packet, headerSize, encryptedData, 0, encryptedData.Length);
                        returnResult = NativeCodec.DecodeTcpCrypto(encryptedData, ref tcpCrypto);
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("TCP read header failed: " + err.Message);
                        return;
                    }
                    if (returnResult.decodedBytes == null)
                    {
                        Console.WriteLine("TCP Decrypt failed");
                        return;
                    }
                    if (!ProcessMessage(returnResult, ns, form_Main, ip))
                    {
                        break;
                    }
                }
            }
            finally
            {
                try { if (br != null) br.Close(); } catch { }
                try { if (ns != null) ns.Close(); } catch { }
                try { tcpClient?.Close(); } catch { }
                Interlocked.Decrement(ref _activeConnectionsCount);
            }
        }
        /// <summary>
        /// Sends response back to user
        /// </summary>
        /// <param name="ns">NetWork Stream</param>
        /// <param name="type"></param>
        /// <param name="data"></param>
        private void SendResult(Stream ns, string type, byte[] data)
        {
            byte[] response;
            if (data == null)
            {
                // پاسخ فقط شامل hdr و لونگزیرو  
                byte[] lenBytes = BitConverter.GetBytes(0);
                response = ImageUtility.Combine(Encoding.UTF8.GetBytes(type), lenBytes);
            }
            else
            {
                // ساختن پاسخ ترکیب شده  
                byte[] length = BitConverter.GetBytes(data.Length);
                byte[] encryptBytes = NativeCodec.EncodeDatagram(data);
                byte[] partialResponse = ImageUtility.Combine(length, encryptBytes);
                response = ImageUtility.Combine(Encoding.UTF8.GetBytes(type), partialResponse);
                Console.WriteLine("TCP response length: {0}", response.Length);
            }
            ns.Write(response, 0, response.Length);
        }
        /// <summary>
        ///Processes the messages client send, forinstance OS or perform actions received from client (left click, double clilck..).
        /// </summary>
        /// <param name="returnResult"></param>
        /// <param name="networkStream"></param>
        /// <param name="fm"></param>
        /// <returns></returns>
        private bool ProcessMessage(ReturnResult returnResult, Stream networkStream, Form_Main fm, string ip)
        {
            // Extract message type
            byte[] requestBytes = returnResult.decodedBytes;
            if (requestBytes == null || requestBytes.Length < 3)
            {
                return false;
            }

            string requestType = Encoding.UTF8.GetString(requestBytes, 0, 3);
            if (Form_Main.IsPasswordEnabled)
            {
                if (!VerifiedClients.WasRecentlyVerified(ip))
                {
                    Console.WriteLine("ValueCRY");
                    return true;
                }
                VerifiedClients.MarkVerified(ip);
            }
            DateTimeOffset serverTime = DateTimeOffset.Now;
            if (Math.Abs(serverTime.ToUnixTimeSeconds() - returnResult.timestamp) > 300)
            {

                if (!isShowErrMsgBox)
                {
                    fm.Invoke(new MethodInvoker(() =>
                    {
                        fm.trayIcon.ShowBalloonTip(2000, "DalraRel", "Please make sure that both devices clocks are set to the correct time.", ToolTipIcon.None);
                    }));
                    isShowErrMsgBox = true;
                }
                return false;
            }


            // Process message based on type
            if (requestType == "GAA")
            {
                List<byte> sendDataBytes;
                lock (_applicationInfoLock)
                {
                    double currentTime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
                    if (Math.Abs(currentTime - _appInfoElapsedTime) > 500 || ApplicationManager._appInfoDict.Count == 0)
                    {
                        ApplicationManager.FillAppsInfo();
                        _appInfoElapsedTime = currentTime;
                    }

                    int estimatedSize = Marshal.SizeOf(typeof(CHUNK_HEADER)) + ApplicationManager._chunkHeader.dataLength;
                    sendDataBytes = new List<byte>(estimatedSize > 0 ? estimatedSize : 0);
                    byte[] chunkHeaderBytes = DockUtilities.StructToBytes(ApplicationManager._chunkHeader);
                    sendDataBytes.AddRange(chunkHeaderBytes);

                    foreach (var kvp in ApplicationManager._appInfoDict)
                    {
                        sendDataBytes.AddRange(DockUtilities.StructToBytes(kvp.Key));
                        kvp.Value.TryGetValue(DockUtilities.ICO, out dynamic ico);
                        sendDataBytes.AddRange(ico);
                    }
                }
                try
                {
                    networkStream.Write(sendDataBytes.ToArray(), 0, sendDataBytes.Count);
                    Console.WriteLine($"{ApplicationManager._chunkHeader.count} Applications Sent");
                }
                catch
                {
                    Console.WriteLine("Cant Write Data to Echo Closing");
                    return false;
                }
                return true;
            }
            else if (requestType == "GIA")
            {
                string path_x = Encoding.UTF8.GetString(requestBytes, 3, requestBytes.Length - 3);
                byte[] iconBytes;
                lock (_applicationInfoLock)
                {
                    iconBytes = ApplicationManager.BuildIcoResponse(path_x);
                }

                try
                {
                    networkStream.Write(iconBytes, 0, iconBytes.Length);
                    Console.WriteLine($"Icon for: {path_x}");
                }
                catch
                {
                    Console.WriteLine("Cant Write Data to Echo Closing");
                    return false;
                }
                return true;
            }

            lock (_handleLock)
            {
                if (_recentTimestamps.Contains(returnResult.timestamp)) { return false; }
                _recentTimestamps.Add(returnResult.timestamp);
                _timestampQueue.Enqueue(returnResult.timestamp);

                if (_timestampQueue.Count > TimestampLimit)
                {
                    _recentTimestamps.Remove(_timestampQueue.Dequeue());
                }
            }
            if (requestType != null && requestType.Length == 3)
            {
                char firstChar = requestType[0];
                switch (firstChar)
                {
                    case 'p':
                        {
                            if (requestType == Messages.dj())
                            {
                                Console.WriteLine(Messages.dm());
                            }
                            break;
                        }
                    case 'o':
                        {
                            if (requestType == DockUtilities.OAA) // Open Active App
                            {
                                byte[] filePathBytes = requestBytes.Skip(3).Take(requestBytes.Length - 3).ToArray();
                                string path = Encoding.UTF8.GetString(filePathBytes);
                                ApplicationManager.ActiveAppByPath(path);
                            }
                            break;
                        }
                    case 'm':
                        {
                            if (requestType == DockUtilities.MIA) // Maximize App
                            {
                                byte[] filePathBytes = requestBytes.Skip(3).Take(requestBytes.Length - 3).ToArray();
                                string path = Encoding.UTF8.GetString(filePathBytes);
                                ApplicationManager.MaximizeApp(path);
                            }
                            else if (requestType == DockUtilities.MIM) // Minimize
                            {
                                byte[] filePathBytes = requestBytes.Skip(3).Take(requestBytes.Length - 3).ToArray();
                                string path = Encoding.UTF8.GetString(filePathBytes);
                                ApplicationManager.MinimizeApp(path);
                            }
                            break;
                        }
                    case 'q':
                        {
                            if (requestType == DockUtilities.QIA) // Quit App
                            {
                                byte[] filePathBytes = requestBytes.Skip(3).Take(requestBytes.Length - 3).ToArray();
                                string path = Encoding.UTF8.GetString(filePathBytes);
                                ApplicationManager.QuitAppByPath(path);
                            }
                            break;
                        }
                    case 'z':
                        {
                            if (requestType == DockUtilities.ZIA) // Normalize
                            {
                                byte[] filePathBytes = requestBytes.Skip(3).Take(requestBytes.Length - 3).ToArray();
                                string path = Encoding.UTF8.GetString(filePathBytes);
                                ApplicationManager.NormalizeApp(path);
                            }
                            break;
                        }
                    case 'c': //clipboard
                        {
                            if (requestType == Messages.dM())
                            {
                                string sub_type = Encoding.UTF8.GetString(requestBytes.Skip(3).Take(2).ToArray());

                                if (sub_type == Messages.dN()) // clipboard packet request
                                {

                                    try
                                    {
                                        fm.Invoke(new MethodInvoker(() =>
                                        {
                                            ClipboardData clipboardData = ClipboardHelper.ReadClipboard();
                                            SendResult(networkStream, clipboardData.Format, clipboardData.Payload);
                                        }));
                                    }
                                    catch
                                    {
                                        Console.WriteLine("Cant Write Data to Echo Closing");
                                        return false;
                                    }
                                }
                                else if (sub_type == Messages.dn())
                                {
                                    if (returnResult.decodedBytes.Length >= 12)
                                    {
                                        string type = Encoding.UTF8.GetString(returnResult.decodedBytes, 5, 3);
                                        int length = 12;
                                        byte[] cpBytes = new byte[returnResult.decodedBytes.Length - length];
                                        Buffer.BlockCopy(returnResult.decodedBytes, length, cpBytes, 0, cpBytes.Length);

                                        fm.Invoke(new MethodInvoker(() =>
                                        {
                                            ClipboardHelper.WriteClipboard(type, cpBytes);
                                            fm.trayIcon.ShowBalloonTip(1000, "DalraRel", Messages.EI(), ToolTipIcon.None);
                                        }));
                                    }
                                }
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            return true;

        }
    }
}
