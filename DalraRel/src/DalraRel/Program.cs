using System;
using System.Windows.Forms;

namespace DalraRel
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            new CustomExceptionHandler();
            Application.Run(new Form_Main());
        }
    }
}
