/*
 * Records when each IP last passed the password check and answers whether that was within 900
 * seconds, all under one lock. Pruning happens only when MarkVerified pushes the dictionary past
 * 256 entries: expired entries go first, then the oldest until 256 remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraRel.Network
{
    // Recent Password-Verified IP Addresses with timeout handling and dic cache cleanup
    public static class VerifiedClients
    {
        // Timeout (15 minutes)
        public const int ValidForSeconds = 900;

        // Maximum dictionary size
        private const int MaxCacheSize = 256;

        /// <summary>
        /// Verifying an IP again overwrites its time rather than adding a second entry.
        /// </summary>
        private static readonly Dictionary<string, DateTime> VerifiedIPs = new Dictionary<string, DateTime>();

        private static readonly object LockObj = new object();

        // Called after a successful password check
        public static void MarkVerified(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress)) return;

            lock (LockObj)
            {
                VerifiedIPs[ipAddress] = DateTime.Now;

                // Expired entries stay stored until the dictionary reaches 257 entries; the age
                // check in WasRecentlyVerified still rejects them.
                if (VerifiedIPs.Count > MaxCacheSize)
                {
                    CleanUp();
                }
            }
        }

        //Used to determine if password was verified within a certain threshold
        public static bool WasRecentlyVerified(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress)) return false;

            lock (LockObj)
            {
                if (!VerifiedIPs.TryGetValue(ipAddress, out DateTime verifiedAt))
                {
                    return false;
                }

                // An entry exactly 900 seconds old still counts as verified.
                return (DateTime.Now - verifiedAt).TotalSeconds <= ValidForSeconds;
            }
        }

        /// <summary>
        /// With a password enabled, no client then qualifies for control in ClientTracker until it
        /// verifies again.
        /// </summary>
        public static void ForgetAll()
        {
            lock (LockObj)
            {
                VerifiedIPs.Clear();
            }
        }

        // Removes timed out Clients from the dictionary
        private static void CleanUp()
        {
            var now = DateTime.Now;

            var expired = VerifiedIPs
                .Where(p => (now - p.Value).TotalSeconds > ValidForSeconds)
                .Select(p => p.Key)
                .ToList();

            foreach (var key in expired)
            {
                VerifiedIPs.Remove(key);
            }

            while (VerifiedIPs.Count > MaxCacheSize)
            {
                // Sorts the whole dictionary on each pass; after one insert, at most one entry is
                // removed.
                var oldest = VerifiedIPs.OrderBy(p => p.Value).First().Key;
                VerifiedIPs.Remove(oldest);
            }
        }
    }
}
