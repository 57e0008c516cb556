namespace Localization
{
    /// <summary>
    /// The protocol tokens and log texts that the servers use, each behind its own method.
    /// </summary>
    public static class Messages
    {
        // Control session (TCP 1978) and pointer (UDP 1978)
        public static string Ed() => "0.0.0.0";
        public static string bn() => "TCP";
        public static string bp() => "Client {0} connected, password enabled: {1}";
        public static string bQ() => "cls";
        public static string bq() => "pwd";
        public static string bR() => "pok";
        public static string br() => "per";
        public static string U() => "mos";
        public static string bS() => "hbt";

        // Encrypted requests (TCP 1979)
        public static string dj() => "pin";
        public static string dm() => "Ping received";
        public static string dM() => "cbd";
        public static string dN() => "gt";
        public static string dn() => "st";
        public static string EI() => "Clipboard updated";
    }
}
