using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DalraRel.Utilities;

namespace DalraRel
{
    public static class PersistentDataManager
    {
        /// <summary>
        /// The stored LatestIP; when none, this machine's first IPv4 address that is up and not
        /// loopback (then stored), else 127.0.0.1.
        /// </summary>
        public static string GetLatestIP()
        {
            string ip = AppRegistry.GetLocalMachineString("LatestIP");
            if (!string.IsNullOrEmpty(ip))
                return ip;

            ip = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
            if (ip == null)
                return "127.0.0.1";

            AppRegistry.SetLocalMachineString("LatestIP", ip);
            return ip;
        }
    }
}
