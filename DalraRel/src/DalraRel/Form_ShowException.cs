using System.Drawing;
using System.Windows.Forms;

namespace DalraRel
{
    public class Form_ShowException : Form
    {
        public RichTextBox richTextBox1;

        public Form_ShowException()
        {
            richTextBox1 = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
            Controls.Add(richTextBox1);
            Text = "Application Error";
            ClientSize = new Size(560, 360);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
