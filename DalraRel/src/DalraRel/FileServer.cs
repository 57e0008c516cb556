/*
 * Runs a TCP file service on port 1986 of every interface. StartFileServer starts the listener and
 * a background accept loop, which hands each connection to its own background thread running
 * ReceiveClientData. That thread reads 3-byte ASCII commands in a loop: it saves uploaded files,
 * passes path requests to ProcessTransfer or ProcessThumbnail, or echoes heartbeats, until a
 * socket read fails or a three-NUL command arrives. PathInHttpRoot resolves client-supplied names
 * against httpRoot. The folder of the last saved file is shared across client threads and opened
 * by ShowFileSavedFolder.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace DalraRel
{
    public class FileServer
    {
        /// <summary>
        /// Created by StartFileServer; the accept loop ends when AcceptTcpClient on it throws.
        /// </summary>
        private TcpListener mainListener;
        private Thread mainThread;

        /// <summary>
        /// Folder of the most recently saved upload; any client thread may write it and
        /// ShowFileSavedFolder reads it, and it stays null until the first save.
        /// </summary>
        private String currentFileSavedFolder; //存最后保存文件的文件夹位置
        /// <summary>
        /// Root folder that client-sent names are resolved against; it is also passed to
        /// ProcessTransfer and ProcessThumbnail.
        /// </summary>
        private String httpRoot;

        /// <summary>
        /// Used to show a balloon after each saved upload.
        /// </summary>
        private NotifyIcon notifyIcon;

        public FileServer(NotifyIcon notifyIcon, String httpRoot)
        {
            this.notifyIcon = notifyIcon;
            this.httpRoot = httpRoot;
        }

        public void StartFileServer()
        {
            mainListener = new TcpListener(IPAddress.Parse("0.0.0.0"), 1986);

            try
            {
                mainListener.Start();
            }
            catch
            {
                MessageBox.Show("Error, File server already running?");
                Application.Exit();
            }

            // A background thread, so the accept loop does not keep the process alive when the
            // application exits.
            mainThread = new Thread(this.ListenClientConnect);
            mainThread.IsBackground = true;
            mainThread.Start();
        }

        private void ListenClientConnect()//监听连接信息
        {
            while (true)
            {
                TcpClient userSocket;
                try
                {
                    // Blocks until a client connects; it throws once the listener is stopped,
                    // which ends the loop.
                    userSocket = mainListener.AcceptTcpClient();//接受连接（允许多个监听）
                }
                catch
                {
                    //listener stopped, close socket
                    break;
                }
                Thread clientThread = new Thread(this.ReceiveClientData);
                // Apartment state can only be set before Start, so it is set here.
                clientThread.SetApartmentState(ApartmentState.STA);
                clientThread.IsBackground = true;
                clientThread.Start(userSocket);//开启接受client数据线程
            }
        }

        private void ReceiveClientData(Object userSocket)//监听client数据接受线程
        {
            TcpClient tUserSocket = (TcpClient)userSocket;

            //With a password set, only a client that logged in on the control session may use the file server
            String clientAddress = null;
            try
            {
                // Stays null if the remote endpoint can't be read.
                clientAddress = ((IPEndPoint)tUserSocket.Client.RemoteEndPoint).Address.ToString();
            }
            catch { }
            // When a password is enabled, a connection from an address that the control session
            // has not recently verified is closed before any command is read.
            if (Form_Main.IsPasswordEnabled && !Network.VerifiedClients.WasRecentlyVerified(clientAddress))
            {
                tUserSocket.Close();
                return;
            }

            while (true)
            {
                // Each command is exactly three bytes; a null result means the read failed, and
                // the thread ends.
                byte[] command = Network.TcpServer.GetDataFromSocket(tUserSocket, 3);

                if (command == null)
                {
                    return;
                }

                string commandStream = System.Text.Encoding.ASCII.GetString(command);

                // Three NUL bytes end the session.
                if (commandStream == "\0\0\0")//客户端发送保活信息时关闭连接
                {
                    tUserSocket.Close();
                    return;
                }

                #region RECEIVE FILE FROM PC
                else if (commandStream == "dr7")//如果发送的是文件的话，那么服务器接受数据，保存到本地
                {
                    // Upload header: two 4-byte integers in the machine's byte order, the name
                    // length and then the file length, followed by the UTF-8 name and the file
                    // bytes.
                    byte[] fileNameLengthByte = Network.TcpServer.GetDataFromSocket(tUserSocket, 4);
                    if (fileNameLengthByte == null)
                        return;
                    int fileNameLength = System.BitConverter.ToInt32(fileNameLengthByte, 0);

                    byte[] fileLengthByte = Network.TcpServer.GetDataFromSocket(tUserSocket, 4);
                    if (fileLengthByte == null)
                        return;
                    int fileLength = System.BitConverter.ToInt32(fileLengthByte, 0);

                    byte[] fileNameByte = Network.TcpServer.GetDataFromSocket(tUserSocket, fileNameLength);
                    if (fileNameByte == null)
                        return;
                    // A name outside httpRoot becomes an empty path, which makes the FileStream
                    // below throw, so the catch skips the write.
                    String fileName = PathInHttpRoot(System.Text.Encoding.UTF8.GetString(fileNameByte));

                    byte[] fileByte = Network.TcpServer.GetDataFromSocket(tUserSocket, fileLength);
                    if (fileByte == null)
                        return;

                    try
                    {
                        // FileMode.Create overwrites an existing file of the same name.
                        using (FileStream oStream = new FileStream(fileName, FileMode.Create))
                        {
                            oStream.Write(fileByte, 0, fileByte.Length);
                            oStream.Flush();
                            oStream.Close();
                        }

                        notifyIcon.BalloonTipText = Path.GetFileName(fileName) + " Saved.\r\nClick to view.";
                        // The balloon is shown through Invoke so that it runs on the main form's
                        // UI thread rather than on this client thread.
                        Form_Main.Instance.Invoke(new MethodInvoker(() => notifyIcon.ShowBalloonTip(5000)));
                        currentFileSavedFolder = Path.GetDirectoryName(fileName);
                    }
                    catch
                    {
                        //file writing error
                    }
                }
                #endregion

                #region FILE ASSISTANT
                else if (commandStream == "dr1")
                {
                    // The path length arrives as three ASCII decimal digits; for example, "042"
                    // means a 42-byte UTF-8 path follows. An unparsable or negative value closes
                    // the connection.
                    byte[] lengthHttpProjectPath = Network.TcpServer.GetDataFromSocket(tUserSocket, 3);
                    if (lengthHttpProjectPath == null)
                        return;
                    int lenHttpProjectPath;
                    if (!int.TryParse(System.Text.Encoding.ASCII.GetString(lengthHttpProjectPath), out lenHttpProjectPath) || lenHttpProjectPath < 0)
                    {
                        tUserSocket.Close();
                        return;
                    }
                    byte[] httpProjectPathByte = Network.TcpServer.GetDataFromSocket(tUserSocket, lenHttpProjectPath);
                    if (httpProjectPathByte == null)
                        return;

                    String projectPath = PathInHttpRoot(System.Text.Encoding.UTF8.GetString(httpProjectPathByte));
                    // The transfer handler gets the socket and carries on the exchange; afterwards
                    // the loop reads the next command.
                    ProcessTransfer.ExecuteTransferCmd(projectPath, httpRoot, tUserSocket);
                }
                #endregion

                #region RESIZE IMAGE
                else if (commandStream == "dr4")
                {
                    // Uses the same length-prefixed path format as the dr1 command.
                    byte[] lengthHttpProjectPath = Network.TcpServer.GetDataFromSocket(tUserSocket, 3);
                    if (lengthHttpProjectPath == null)
                        return;
                    int lenHttpProjectPath;
                    if (!int.TryParse(System.Text.Encoding.ASCII.GetString(lengthHttpProjectPath), out lenHttpProjectPath) || lenHttpProjectPath < 0)
                    {
                        tUserSocket.Close();
                        return;
                    }
                    byte[] httpProjectPathByte = Network.TcpServer.GetDataFromSocket(tUserSocket, lenHttpProjectPath);
                    if (httpProjectPathByte == null)
                        return;

                    String projectPath = PathInHttpRoot(System.Text.Encoding.UTF8.GetString(httpProjectPathByte));
                    String dirPath = System.Text.Encoding.UTF8.GetString(httpProjectPathByte);
                    // ExecuteResize gets both the resolved path and the raw name exactly as the
                    // client sent it.
                    ProcessThumbnail.ExecuteResize(dirPath, projectPath, httpRoot, tUserSocket);
                    
                }
                #endregion

                #region HeartBeat1
                else if (commandStream == "hb1")
                {
                    try
                    {
                        // Echoes the heartbeat back. A failed send is ignored and the loop goes on
                        // to the next read, which ends the thread if the socket is gone.
                        tUserSocket.Client.Send(System.Text.Encoding.ASCII.GetBytes("hb1"));
                    }
                    catch (Exception)
                    {
                    }
                }
                #endregion
            }
        }

        //The full path of a file name sent by the client when it lies inside httpRoot, else "" (no file)
        private String PathInHttpRoot(String name)
        {
            try
            {
                // GetFullPath resolves ".." segments, and Combine yields the name itself when that
                // name is rooted. With httpRoot C:\root, "sub\a.jpg" gives C:\root\sub\a.jpg and
                // is kept, while "..\x.txt" gives C:\x.txt and returns "". Invalid path characters
                // also return "" through the catch.
                String fullPath = Path.GetFullPath(Path.Combine(httpRoot, name));
                return fullPath.StartsWith(httpRoot, StringComparison.OrdinalIgnoreCase) ? fullPath : "";
            }
            catch
            {
                return "";
            }
        }

        //Display the file saved folder
        public void ShowFileSavedFolder()
        {
            // Opens Explorer on the folder of the latest saved upload.
            Process.Start("explorer.exe", currentFileSavedFolder);
        }
    }
}
