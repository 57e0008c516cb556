/*
 * Launches DISM in a visible console window to enable the NetFx3 feature on the running Windows
 * image, then blocks until the tool exits.
 */
using System.Diagnostics;

namespace ConsoleApplication2
{
    class Program
    {
        static void Main(string[] args)
        {
           
            System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo();

            proc.Arguments = @"/online /enable-feature /featurename:NetFx3 /All";
            proc.FileName = @"dism.exe";
            proc.WindowStyle = ProcessWindowStyle.Normal;
            proc.CreateNoWindow = false;

            using (Process p = Process.Start(proc))
            {
                // Waiting is required first, because reading ExitCode before the process has ended
                // throws.
                p.WaitForExit();
                int code = p.ExitCode;
            }
        }

    }
}
