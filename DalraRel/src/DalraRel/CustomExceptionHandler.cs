using System;
using System.Windows.Forms;
using System.Threading;

namespace DalraRel
{
    /// <summary>
    /// Routes unhandled exceptions from the Windows Forms UI thread to an error form. Exceptions on
    /// other threads never reach it.
    /// </summary>
    public class CustomExceptionHandler
    {
        public CustomExceptionHandler()
        {
            //Add the event handler for handling UI thread exceptions to the event.
            Application.ThreadException += new ThreadExceptionEventHandler(this.OnThreadException);
        }

        // Handle the UI exceptions by showing the exception form; exit if that fails.
        public void OnThreadException(object sender, ThreadExceptionEventArgs t)
        {
            // Starts as Cancel so that, when showing the form throws, the Abort check below does
            // not call Exit a second time.
            DialogResult result = DialogResult.Cancel;
            try
            {
                result = this.ShowThreadExceptionDialog(t.Exception, true);
            }
            catch
            {
                try
                {
                    // Last resort when the exception form itself fails. The program exits
                    // afterwards whichever button is clicked.
                    MessageBox.Show("Fatal Error", "Fatal Error", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                }
                finally
                {
                    Application.Exit();
                }
            }

            // Exit the program if the user clicks Abort.
            if (result == DialogResult.Abort) 
                Application.Exit();
        }

        // Creates the error message and displays it.
        private DialogResult ShowThreadExceptionDialog(Exception e)
        {
            string errorMsg = "An error occurred, please send email to support@helpdesk.example with the following information:\n\n";
            errorMsg = errorMsg + e.Message + "\n\nStack Trace:\n" + e.StackTrace;
            return MessageBox.Show(errorMsg, "Application Error", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
        }

        //Custom error msgbox
        private DialogResult ShowThreadExceptionDialog(Exception e, bool isFriendly)
        {
            string errorMsg = "An error occurred, please send email to support@helpdesk.example with the following information:\n\n";
            errorMsg = errorMsg + e.Message + "\n\nStack Trace:\n" + e.StackTrace;
            Form_ShowException frm = new Form_ShowException();
            frm.richTextBox1.Text = errorMsg;
            frm.ShowDialog();

            // The form's own result is ignored, so this never returns Abort and the program keeps
            // running after the form closes.
            return DialogResult.OK;
        }
    }
}
