using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace DalraRel.WpfViews
{
    /// <summary>
    /// The download's progress; closing it or Cancel cancels the download.
    /// </summary>
    public partial class UpdateProgressWindow : Window
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private bool _forceClose;

        public UpdateProgressWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.Update_WindowTitle;
            btnCancel.Content = Properties.Resources.Pwd_Cancel;
        }

        public CancellationToken CancellationToken => _cancellation.Token;

        public void SetProgress(int percent)
        {
            progressBar.Value = percent;
        }

        /// <summary>
        /// Closes the window once the download has ended, without cancelling anything.
        /// </summary>
        public void ForceClose()
        {
            _forceClose = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_forceClose)
                _cancellation.Cancel();
            base.OnClosing(e);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
