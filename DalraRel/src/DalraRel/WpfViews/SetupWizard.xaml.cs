using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Navigation;
using DalraRel.Utilities;

namespace DalraRel.WpfViews
{
    /// <summary>
    /// How to start: get the phone app, then connect it to this computer.
    /// </summary>
    public partial class SetupWizard : Window
    {
        private static readonly System.Drawing.Color TitleBarColor = System.Drawing.Color.FromArgb(243, 243, 243);

        public SetupWizard()
        {
            InitializeComponent();
            Loaded += SetupWizard_Loaded;
        }

        private void SetupWizard_Loaded(object sender, RoutedEventArgs e)
        {
            WindowStyleHelper.ApplyDialogStyle(new WindowInteropHelper(this).Handle, TitleBarColor, isDarkMode: true);
            Title = Properties.Resources.Wizard_WindowTitle;
            txtStep1.Text = Properties.Resources.Wizard_Step1;
            lnkDownload.NavigateUri = new Uri(AppConstants.DOWNLOAD_APP_URL);
            runDownload.Text = AppConstants.DOWNLOAD_APP_URL;
            txtStep2.Text = Properties.Resources.Wizard_Step2;
            txtComputer.Text = Environment.MachineName + "  " + PersistentDataManager.GetLatestIP();
            btnClose.Content = Properties.Resources.Common_Close;
        }

        private void Download_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
