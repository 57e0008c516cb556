using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DalraRel.Utilities
{
    public static class WindowStyleHelper
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Sets the title bar's dark mode and colour; Windows versions without these attributes keep their own.
        /// </summary>
        public static void ApplyDialogStyle(IntPtr hwnd, Color titleBarColor, bool isDarkMode)
        {
            try
            {
                int darkMode = isDarkMode ? 1 : 0;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));
                int colorRef = titleBarColor.R | (titleBarColor.G << 8) | (titleBarColor.B << 16);
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref colorRef, sizeof(int));
            }
            catch (Exception)
            {
            }
        }
    }
}
