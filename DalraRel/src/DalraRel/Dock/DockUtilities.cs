using System.Runtime.InteropServices;

namespace DalraRel.Dock
{
    public static class DockUtilities
    {
        /// <summary>
        /// Key of an application's PNG icon in ApplicationManager._appInfoDict.
        /// </summary>
        public const string ICO = "ico";

        // Dock requests; the first letter picks the case in RequestServer.
        public const string OAA = "oaa";
        public const string MIA = "mia";
        public const string MIM = "mim";
        public const string QIA = "qia";
        public const string ZIA = "zia";

        public static byte[] StructToBytes<T>(T structure) where T : struct
        {
            return AppSupport.NativeCodec.ToByteArray(structure, Marshal.SizeOf(typeof(T)));
        }
    }
}
