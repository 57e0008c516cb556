/*
 * Static checks of the running Windows release by the Environment.OSVersion major and minor
 * numbers, for example 6.1 for Windows 7.
 */
using System;
using Microsoft.Win32;

namespace GetSoftInfo
{
    public class MyLibrary
    {
        public static Boolean IsWindowsXP()
        {
            return Environment.OSVersion.Version.Major == 5
                && Environment.OSVersion.Version.Minor == 1;
        }

        public static Boolean IsWindows2003()
        {
            return Environment.OSVersion.Version.Major == 5
                && Environment.OSVersion.Version.Minor == 2;
        }

        public static Boolean IsWindowsVista()
        {
            return Environment.OSVersion.Version.Major == 6
                && Environment.OSVersion.Version.Minor == 0;
        }

        /// <summary>
        /// Version 6.0 covers both Vista and Server 2008, so IsWindowsVista is also true on 2008.
        /// Here the registry ProductType tells them apart, and a missing value defaults to "WinNT",
        /// which counts as not 2008.
        /// </summary>
        public static Boolean IsWindows2008()
        {
            return Environment.OSVersion.Version.Major == 6
                && Environment.OSVersion.Version.Minor == 0
                && (String)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", "WinNT") != "WinNT";
        }

        public static Boolean IsWindows7()
        {
            return Environment.OSVersion.Version.Major == 6
                && Environment.OSVersion.Version.Minor == 1;
        }
    }
}
