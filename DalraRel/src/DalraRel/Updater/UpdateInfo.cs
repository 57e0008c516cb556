using System;

namespace DalraRel.Updater
{
    /// <summary>
    /// The newest release, as the appcast gives it.
    /// </summary>
    public class UpdateInfo
    {
        public Version Version { get; set; }
        public string Url { get; set; }
        public string Checksum { get; set; }
        public string ChecksumAlgorithm { get; set; }
    }
}
