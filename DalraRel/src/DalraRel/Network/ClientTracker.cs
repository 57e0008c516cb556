/*
 * Keeps a bounded list of clients keyed by IP, ordered by recency, and decides which UDP client
 * holds control. Each update moves the touched entry to the end of ClientList, so the last
 * matching entry is the most recently active one, and the front is trimmed past 256 entries.
 * HeardFromClient records UDP activity. After leaving the lock, it raises OnClientNeedsSnapshot
 * when a UDP client is new, returns after being stale, or finds another client holding control.
 * ClientList is only touched under LockObj, and the private helpers rely on callers holding it.
 */
using DalraRel.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalraRel.Network
{
    public static class ClientTracker
    {
        public class ClientInfo
        {
            public string Hostname { get; set; }
            public string IpAddress { get; set; }
            public string ConnectionType { get; set; }
            public DateTime ConnectTime { get; set; }
            public DateTime LastActiveTime { get; set; }
        }

        private static readonly List<ClientInfo> ClientList = new List<ClientInfo>();
        private static readonly object LockObj = new object();
        private const int MAX_CLIENT_LIST = 256;

        // Length of time without any input being received to wait before aquiring the control (ownership) of the client
        public const int StaleAfterSeconds = 900;

        /// <summary>
        /// Receives the client IP and either EnumManager.VacateOwnership or
        /// EnumManager.ActiveClientList.
        /// </summary>
        public static Action<string, string> OnClientNeedsSnapshot;

        /// <summary>
        /// For an IP already listed, only the hostname and activity time change; its ConnectionType
        /// and ConnectTime stay as first recorded.
        /// </summary>
        public static void ClientConnected(string hostname, string ipAddress, string connectionType)
        {
            lock (LockObj)
            {
                AddOrUpdateClient(hostname, ipAddress, connectionType);
            }
        }

        /// <summary>
        /// UDP path: record activity from a client.
        /// </summary>
        public static void HeardFromClient(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress)) return;

            bool shouldAutoSwitch;
            bool shouldFlagActive;
            lock (LockObj)
            {
                // The old activity time and owner are captured before UpdateLastActive, since the
                // decisions below compare against the state before this packet.
                var existing = ClientList.FirstOrDefault(c => c.IpAddress == ipAddress);
                var previousLastActive = existing?.LastActiveTime;
                var previousActive = CurrentActiveClient();
                UpdateLastActive(ipAddress);

                // Looked up again because an unknown IP has just been added as UDP; such a client
                // has no previous time, so shouldAutoSwitch is true.
                bool isUdpClient = ClientList.FirstOrDefault(c => c.IpAddress == ipAddress)?.ConnectionType == EnumManager.ConnectionType.UDP.ToString();
                // A client silent for more than 900 seconds, for example 901, counts as stale;
                // when both flags hold, the event carries the auto-switch value.
                shouldAutoSwitch = isUdpClient && (!previousLastActive.HasValue ||
                                                   (DateTime.Now - previousLastActive.Value).TotalSeconds > StaleAfterSeconds);
                shouldFlagActive = isUdpClient && previousActive != null && previousActive != ipAddress;
            }

            if (shouldAutoSwitch || shouldFlagActive)
            {
                OnClientNeedsSnapshot?.Invoke(ipAddress, shouldAutoSwitch ? EnumManager.VacateOwnership
                    : EnumManager.ActiveClientList);
            }
        }

        // One who owns the current control (Latest Client in the Client List)
        public static string CurrentActiveClient()
        {
            lock (LockObj)
            {
                // Scans from the newest entry for a UDP client with an address, active within 900
                // seconds and allowed control; returns null if none qualifies.
                return ClientList.LastOrDefault(c =>
                        c.ConnectionType == EnumManager.ConnectionType.UDP.ToString()
                        && !string.IsNullOrEmpty(c.IpAddress)
                        && (DateTime.Now - c.LastActiveTime).TotalSeconds <= StaleAfterSeconds
                        && CanReceiveControlFrom(c.IpAddress)
                    )?.IpAddress;
            }
        }

        // Checks whether the client may take the control: always when no password is set, otherwise only if it was verified recently
        private static bool CanReceiveControlFrom(string ipAddress)
        {
            if (!Form_Main.IsPasswordEnabled) return true;

            return VerifiedClients.WasRecentlyVerified(ipAddress);
        }

        public static ClientInfo MostRecentClient()
        {
            lock (LockObj)
            {
                return ClientList.LastOrDefault();
            }
        }

        /// <summary>
        /// Moving the entry to the end keeps the list ordered by activity for LastOrDefault
        /// lookups.
        /// </summary>
        private static void UpdateLastActive(string ipAddress)
        {
            var existing = ClientList.FirstOrDefault(c => c.IpAddress == ipAddress);
            if (existing != null)
            {
                existing.LastActiveTime = DateTime.Now;
                ClientList.Remove(existing);
                ClientList.Add(existing);
                return;
            }

            // Unknown client: record it using the IP as the hostname
            string defaultHostname = ipAddress;
            AddOrUpdateClient(defaultHostname, ipAddress, EnumManager.ConnectionType.UDP.ToString());
        }

        private static void AddOrUpdateClient(string hostname, string ipAddress, string connectionType)
        {
            var existing = ClientList.FirstOrDefault(c => c.IpAddress == ipAddress);
            if (existing != null)
            {
                existing.Hostname = hostname;
                existing.LastActiveTime = DateTime.Now;
                ClientList.Remove(existing);
                ClientList.Add(existing);
            }
            else
            {
                ClientList.Add(new ClientInfo
                {
                    Hostname = hostname,
                    IpAddress = ipAddress,
                    ConnectionType = connectionType,
                    ConnectTime = DateTime.Now,
                    LastActiveTime = DateTime.Now
                });
            }

            // Removes the least recently touched clients from the front.
            while (ClientList.Count > MAX_CLIENT_LIST)
            {
                ClientList.RemoveAt(0);
            }
        }
    }
}
