using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace DalraRel
{
    /// <summary>
    /// Sends a file of the served folder back to the phone, framed as "dr7" receives one.
    /// </summary>
    public static class ProcessTransfer
    {
        public static void ExecuteTransferCmd(string projectPath, string httpRoot, TcpClient socket)
        {
            byte[] fileBytes = null;
            try
            {
                fileBytes = File.ReadAllBytes(projectPath);
            }
            catch (Exception)
            {
            }

            string name = projectPath.StartsWith(httpRoot) ? projectPath.Substring(httpRoot.Length) : projectPath;
            SendFrame(socket, name, fileBytes);
        }

        /// <summary>
        /// 4-byte name length, 4-byte data length, the UTF-8 name, the data; 8 zero bytes when data is null.
        /// </summary>
        public static void SendFrame(TcpClient socket, string name, byte[] data)
        {
            byte[] nameBytes = data == null ? new byte[0] : Encoding.UTF8.GetBytes(name);
            byte[] body = data ?? new byte[0];
            byte[] lengths = ImageUtility.Combine(BitConverter.GetBytes(nameBytes.Length), BitConverter.GetBytes(body.Length));
            byte[] frame = ImageUtility.Combine(ImageUtility.Combine(lengths, nameBytes), body);
            try
            {
                socket.Client.Send(frame);
            }
            catch (Exception)
            {
            }
        }
    }
}
