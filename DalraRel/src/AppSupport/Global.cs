namespace AppSupport
{
    /// <summary>
    /// Tokens of the pointer datagrams and the texts that ChunkReceiver logs.
    /// </summary>
    static class Global
    {
        public const string MouseDataToken = "mos";
        public const string MouseDataEndToken = "m";
        public const string CorrectionPacketToken = "fix";

        public const string ChunckMissingLog = "UDP chunk {0} missing";
        public const string CachedMsgLog = "UDP chunk {0} already handled, dropped";
        public const string UDPSubmitedLog = "UDP resend {0}: {1}";
        public const string UDPPacketReceivedLog = "UDP chunk ";
        public const string ChunckIntervalLog = " interval ";
        public const string MsgLog = " message ";
        public const string UDPDropedLog = "UDP resend stopped, a newer chunk arrived";
    }
}
