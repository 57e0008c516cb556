namespace DalraRel.Network
{
    public static class EnumManager
    {
        public enum ConnectionType
        {
            TCP,
            UDP
        }

        /// <summary>
        /// Snapshot reasons passed to ClientTracker.OnClientNeedsSnapshot.
        /// </summary>
        public const string VacateOwnership = "VacateOwnership";
        public const string ActiveClientList = "ActiveClientList";
    }
}
