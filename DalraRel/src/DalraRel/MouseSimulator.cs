using System.Runtime.InteropServices;

namespace DalraRel
{
    public static class MouseSimulator
    {
        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);

        /// <summary>
        /// True when Windows hides the pointer (no mouse attached), so Mouse Keys should be on.
        /// </summary>
        public static bool ShouldEnableMouseKey()
        {
            CURSORINFO info = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
            if (!GetCursorInfo(ref info))
                return false;
            return (info.flags & CursorConstants.CURSOR_SHOWING) == 0;
        }
    }
}
