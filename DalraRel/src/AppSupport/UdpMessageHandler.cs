using System;
using System.Net;
using System.Text;
using DalraRel;
using DalraRel.Network;
using Localization;

namespace AppSupport
{
    /// <summary>
    /// Handles a decoded UDP message: [password MD5 (32 bytes)] "mos" + 3-digit length + pointer data.
    /// </summary>
    class UdpMessageHandler
    {
        private static long lastTicks = DateTime.Now.Ticks;

        public static void HandleMessage(byte[] data, bool isPasswordEnabled, string passwordMd5, IPEndPoint from)
        {
            int offset = 0;
            if (isPasswordEnabled)
            {
                if (data.Length < 32 || Encoding.ASCII.GetString(data, 0, 32) != passwordMd5)
                    return;
                offset = 32;
            }

            if (data.Length < offset + 6 || Encoding.ASCII.GetString(data, offset, 3) != Messages.U()
                || !int.TryParse(Encoding.ASCII.GetString(data, offset + 3, 3), out int length) || length <= 0)
                return;

            byte[] mouseData = new byte[Math.Min(length, data.Length - offset - 6)];
            Buffer.BlockCopy(data, offset + 6, mouseData, 0, mouseData.Length);
            MouseController.ProcessMouseCommand(mouseData, ref lastTicks);

            if (from != null)
            {
                ClientTracker.HeardFromClient(from.Address.ToString());
            }
        }
    }
}
