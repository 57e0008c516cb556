using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AppSupport;
using DalraRel.Network;
using DalraRel.Utilities;
using DalraRel.WpfViews;

namespace DalraRel
{
    /// <summary>
    /// The hidden main form: owns the tray icon and starts every server.
    /// </summary>
    public class Form_Main : Form
    {
        public static bool IsPasswordEnabled;
        public static bool IsAuthenticated;
        public static string PasswordMd5;
        public static Form_Main Instance;

        public NotifyIcon trayIcon;
        private FileServer fileServer;

        public Form_Main()
        {
            Instance = this;
            ShowInTaskbar = false;
            Text = AppConstants.APP_NAME;

            trayIcon = new NotifyIcon { Text = AppConstants.APP_NAME, Icon = SystemIcons.Application, Visible = true };
            trayIcon.Click += TrayIcon_Click;
            trayIcon.BalloonTipClicked += (sender, e) => fileServer.ShowFileSavedFolder();

            UpdatePasswordSettings(AppRegistry.GetLocalMachineString("Password"));
        }

        public static void UpdatePasswordSettings(string passwordMd5)
        {
            PasswordMd5 = passwordMd5;
            IsPasswordEnabled = !string.IsNullOrEmpty(passwordMd5);
            IsAuthenticated = !IsPasswordEnabled;
            VerifiedClients.ForgetAll();
        }

        public void ShowPreferencesWindow()
        {
            WindowHelper.ShowSingleDialog<PasswordDialog>(null);
        }

        /// <summary>
        /// The form never shows; the first call creates its handle and starts the servers.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
                StartServers();
            }
            base.SetVisibleCore(false);
        }

        private void StartServers()
        {
            TcpServer.Instance.Start();
            _ = new RequestServer().StartListening(this);
            UdpServer.Instance.Start();

            string httpRoot = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + Path.DirectorySeparatorChar;
            fileServer = new FileServer(trayIcon, httpRoot);
            fileServer.StartFileServer();

            NativeCodec.AddWarningHandler(ShowWarning);
        }

        private void ShowWarning(string message)
        {
            BeginInvoke(new MethodInvoker(() => trayIcon.ShowBalloonTip(2000, AppConstants.APP_NAME, message, ToolTipIcon.Warning)));
        }

        private void TrayIcon_Click(object sender, EventArgs e)
        {
            TrayMenu.Show();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            trayIcon.Dispose();
            base.OnFormClosed(e);
        }
    }
}
