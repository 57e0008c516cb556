using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DalraRel
{
    public static class ImageUtility
    {
        private const uint SPI_SETMOUSEKEYS = 0x0037;
        private const uint MKF_MOUSEKEYSON = 0x1;
        private const uint MKF_AVAILABLE = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEKEYS
        {
            public uint cbSize;
            public uint dwFlags;
            public uint iMaxSpeed;
            public uint iTimeToMaxSpeed;
            public uint iCtrlSpeed;
            public uint dwReserved1;
            public uint dwReserved2;
        }

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref MOUSEKEYS pvParam, uint fWinIni);

        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes of text.
        /// </summary>
        public static string MD5String(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// 1 when the MD5 of password equals passwordMd5 (in any case), else 0.
        /// </summary>
        public static int VerifyPassword(string passwordMd5, string password)
        {
            if (passwordMd5 == null || password == null)
                return 0;
            return string.Equals(MD5String(password), passwordMd5, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        /// <summary>
        /// "SIN" + 3-digit length + "&lt;password flag&gt; &lt;bluetooth flag&gt; &lt;protocol version&gt; &lt;machine name&gt;".
        /// </summary>
        public static byte[] GenerateHostInfo(bool isPasswordEnabled, bool isBluetooth)
        {
            string info = string.Format("{0} {1} {2} {3}", isPasswordEnabled ? 1 : 0, isBluetooth ? 1 : 0,
                AppConstants.PROTOCOL_VERSION, Environment.MachineName);
            byte[] body = Encoding.ASCII.GetBytes(info);
            return Combine(Encoding.ASCII.GetBytes("SIN" + body.Length.ToString("D3")), body);
        }

        /// <summary>
        /// Turns Mouse Keys on, so that Windows shows a pointer when no mouse is attached.
        /// </summary>
        public static void EnableMouseKey()
        {
            MOUSEKEYS mouseKeys = new MOUSEKEYS
            {
                cbSize = (uint)Marshal.SizeOf(typeof(MOUSEKEYS)),
                dwFlags = MKF_MOUSEKEYSON | MKF_AVAILABLE
            };
            SystemParametersInfo(SPI_SETMOUSEKEYS, mouseKeys.cbSize, ref mouseKeys, 0);
        }
    }
}
