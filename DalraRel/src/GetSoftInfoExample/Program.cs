using System;
using GetSoftInfo;

namespace GetSoftInfoExample
{
    /// <summary>
    /// Prints which Windows version GetSoftInfo.MyLibrary sees.
    /// </summary>
    class Program
    {
        static void Main()
        {
            Console.WriteLine("Windows XP:    " + MyLibrary.IsWindowsXP());
            Console.WriteLine("Windows 2003:  " + MyLibrary.IsWindows2003());
            Console.WriteLine("Windows Vista: " + MyLibrary.IsWindowsVista());
            Console.WriteLine("Windows 2008:  " + MyLibrary.IsWindows2008());
            Console.WriteLine("Windows 7:     " + MyLibrary.IsWindows7());
        }
    }
}
