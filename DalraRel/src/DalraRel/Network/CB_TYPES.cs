namespace DalraRel.Network
{
    /// <summary>
    /// The clipboard types sent to and from the phone.
    /// </summary>
    public static class CB_TYPES
    {
        public const string TXT = "TXT";
        public const string IMG = "IMG";
        public const string UNK = "UNK";
        public const string NDT = "NDT";
    }

    /// <summary>
    /// Lower-case clipboard format names that hold a PNG or JPEG image.
    /// </summary>
    public static class CB_TYPES_TXT
    {
        public const string PNG = "png";
        public const string PNGMimeType = "image/png";
        public const string JPEG = "jfif";
        public const string JPEGMimeType = "image/jpeg";
    }
}
