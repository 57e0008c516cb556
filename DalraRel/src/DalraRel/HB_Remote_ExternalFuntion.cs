/*
 * Maps the power-action constants to runs of shutdown.exe. PerformMacPowerRemoteFunction starts it
 * hidden with restart, shutdown, log-off or hibernate switches, and starts nothing for
 * mpr_placeHold or any unlisted value.
 */
using System.Diagnostics;

namespace DalraRel
{
    class HB_Remote_ExternalFuntion
    {
        public const int mpr_placeHold = 0;
        public const int mpr_restart = 1;
        public const int mpr_shutdown = 2;
        public const int mpr_logout = 3;
        public const int mpr_sleep = 4;

        public static void PerformMacPowerRemoteFunction(int mpr)
        {
            // The process runs without a shell or console window, with its input and output
            // redirected.
            System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo();
            psInfo.FileName = "shutdown.exe";
            psInfo.UseShellExecute = false;
            psInfo.RedirectStandardInput = true;
            psInfo.RedirectStandardOutput = true;
            psInfo.CreateNoWindow = true;

            switch (mpr)
            {
                case mpr_restart:
                    // -t 0 sets a zero-second delay, so the restart begins at once.
                    psInfo.Arguments = "-r -t 0";                      
                    Process.Start(psInfo);
                    break;
                case mpr_shutdown:
                    psInfo.Arguments = "-s -t 0";
                    Process.Start(psInfo);
                    break;
                case mpr_logout:
                    psInfo.Arguments = "-l";
                    Process.Start(psInfo);
                    break;
                case mpr_sleep:
                    // -h hibernates the machine rather than sleeping it.
                    psInfo.Arguments = "-h";
                    Process.Start(psInfo);
                    break;
            }
        }

    }
}
