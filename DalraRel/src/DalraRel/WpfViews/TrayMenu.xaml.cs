using DalraRel.Properties;
using DalraRel.Updater;
using DalraRel.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace DalraRel.WpfViews
{
    public partial class TrayMenu : ResourceDictionary
    {
        /// <summary>
        /// The menu is built once, on first Show, and then reused. All state is static and shared
        /// by every caller.
        /// </summary>
        private static ContextMenu _contextMenu;
        private static TrayMenu _instance;

        private static MenuItem _updateMenuItem;
        private static UpdateInfo _pendingUpdate;

        public TrayMenu()
        {
            InitializeComponent();
        }

        public static void Show()
        {
            EnsureMenuCreated();
            _contextMenu.Placement = PlacementMode.MousePoint;
            _contextMenu.IsOpen = true;
        }

        private static void EnsureMenuCreated()
        {
            if (_contextMenu != null)
            {
                // On later calls only the captions are reloaded, which picks up a changed UI
                // language without rebuilding the menu.
                UpdateMenuTexts();
                return;
            }

            if (_instance == null)
            {
                _instance = new TrayMenu();
            }

            _contextMenu = new ContextMenu();

            // Styles come from this ResourceDictionary, so an instance must exist before any item
            // is created.
            _contextMenu.Style = (Style)_instance["TrayContextMenuStyle"];

            var showQRMenuItem = CreateMenuItem(Resources.TrayMenu_ShowQR);
            showQRMenuItem.Click += ShowQR_Click;

            var preferenceMenuItem = CreateMenuItem(Resources.TrayMenu_Preference);
            preferenceMenuItem.Click += Preference_Click;

            var updateMenuItem = CreateMenuItem(Resources.TrayMenu_CheckUpdate);
            updateMenuItem.Click += CheckUpdate_Click;

            var helpMenuItem = CreateMenuItem(Resources.TrayMenu_Help);

            var getStartedMenuItem = CreateMenuItem(Resources.TrayMenu_GetStarted);
            getStartedMenuItem.Click += GetStarted_Click;

            var faqMenuItem = CreateMenuItem(Resources.TrayMenu_FAQ);
            faqMenuItem.Click += FAQ_Click;

            helpMenuItem.Items.Add(getStartedMenuItem);
            helpMenuItem.Items.Add(faqMenuItem);

            var separator = new Separator();
            separator.Style = (Style)_instance["TrayMenuSeparatorStyle"];

            var quitMenuItem = CreateMenuItem(Resources.TrayMenu_Quit);
            quitMenuItem.Click += Quit_Click;

            // UpdateMenuTexts relies on this exact order. The separator sits at offset 4 and has
            // no caption.
            _contextMenu.Items.Add(showQRMenuItem);
            _contextMenu.Items.Add(preferenceMenuItem);
            _contextMenu.Items.Add(updateMenuItem);
            _contextMenu.Items.Add(helpMenuItem);
            _contextMenu.Items.Add(separator);
            _contextMenu.Items.Add(quitMenuItem);

            // An update reported before the menu existed is inserted here.
            if (_pendingUpdate != null)
            {
                InsertOrUpdateUpdateItem();
            }
        }

        private static MenuItem CreateMenuItem(string header)
        {
            return new MenuItem
            {
                Header = header,
                Style = (Style)_instance["TrayMenuItemStyle"]
            };
        }

        private static string UpdateItemText() => "⬆ " + Resources.Update_MenuNewVersion;

        public static void MarkUpdateAvailable(UpdateInfo info)
        {
            // This may be called before the menu exists. The info is kept and the item is added
            // when the menu is built.
            _pendingUpdate = info;

            if (_contextMenu != null)
            {
                InsertOrUpdateUpdateItem();
            }
        }

        /// <summary>
        /// The update item is created once and always sits at index 0. While it is disabled during
        /// a download, its caption is left alone so the progress text is not overwritten.
        /// </summary>
        private static void InsertOrUpdateUpdateItem()
        {
            if (_pendingUpdate == null)
            {
                return;
            }

            if (_updateMenuItem == null)
            {
                _updateMenuItem = CreateMenuItem(UpdateItemText());

                _updateMenuItem.Click += UpdateItem_Click;

                _contextMenu.Items.Insert(0, _updateMenuItem);
            }
            else if (_updateMenuItem.IsEnabled)
            {
                _updateMenuItem.Header = UpdateItemText();
            }
        }

        private static async void UpdateItem_Click(object sender, RoutedEventArgs e)
        {
            var item = _updateMenuItem;
            // IsEnabled doubles as a re-entry guard, so a second click during a download does
            // nothing.
            if (item == null || !item.IsEnabled)
            {
                return;
            }

            item.IsEnabled = false;
            item.Header = Resources.Update_Downloading;

            var win = new UpdateProgressWindow();
            Action<int> onProgress = p =>
            {
                win.SetProgress(p);
                // A progress value of 42 gives the Update_Downloading text followed by " 42%".
                item.Header = Resources.Update_Downloading + " " + p + "%";
            };
            AppUpdater.DownloadProgress += onProgress;

            win.Show();

            try
            {

                await AppUpdater.DownloadVerifyAndLaunchAsync(win.CancellationToken);
                // On success the item stays disabled with the "updating" caption.
                item.Header = Resources.Update_Updating;

            }
            catch
            {
                item.Header = UpdateItemText();
                item.IsEnabled = true;
                // A user cancel also ends up here, but it shows no balloon. Only other failures
                // are reported.
                if (!win.CancellationToken.IsCancellationRequested)
                {
                    ShowTrayBalloon(Resources.Update_DownloadFailed, ToolTipIcon.Warning);
                }
            }
            finally
            {
                // The handler is removed in every case, so a later download never updates this
                // closed window.
                AppUpdater.DownloadProgress -= onProgress;
                win.ForceClose();
            }
        }

        private static void ShowTrayBalloon(string msg, ToolTipIcon icon)
        {
            try
            {
                // The balloon shows for 4000 ms. It is skipped if the main form or tray icon is
                // null, and any failure is ignored.
                DalraRel.Form_Main.Instance?.trayIcon?.ShowBalloonTip(4000, "DalraRel", msg, icon);
            }
            catch { }
        }

        private static void UpdateMenuTexts()
        {
            if (_contextMenu == null || _contextMenu.Items.Count == 0)
            {
                return;
            }

            var items = _contextMenu.Items;

            // baseIdx is 1 while the update item occupies the front slot, shifting every fixed
            // index by one.
            int baseIdx = (_updateMenuItem != null && items.Count > 0 && items[0] == _updateMenuItem) ? 1 : 0;

            ((MenuItem)items[baseIdx]).Header = Resources.TrayMenu_ShowQR;
            ((MenuItem)items[baseIdx + 1]).Header = Resources.TrayMenu_Preference;
            ((MenuItem)items[baseIdx + 2]).Header = Resources.TrayMenu_CheckUpdate;

            var helpMenuItem = (MenuItem)items[baseIdx + 3];
            helpMenuItem.Header = Resources.TrayMenu_Help;
            ((MenuItem)helpMenuItem.Items[0]).Header = Resources.TrayMenu_GetStarted;
            ((MenuItem)helpMenuItem.Items[1]).Header = Resources.TrayMenu_FAQ;

            ((MenuItem)items[baseIdx + 5]).Header = Resources.TrayMenu_Quit;
        }

        private static void ShowQR_Click(object sender, RoutedEventArgs e)
        {
            WindowHelper.ShowSingleDialog<QRCodeDialog>(null);
        }

        private static void Preference_Click(object sender, RoutedEventArgs e)
        {
            Form_Main.Instance?.ShowPreferencesWindow();
        }

        private static void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DoCheckUpdate();
            }
            catch { }
        }

        private static void DoCheckUpdate()
        {
            AppUpdater.CheckNow();
        }

        private static void GetStarted_Click(object sender, RoutedEventArgs e)
        {
            WindowHelper.ShowSingleDialog<SetupWizard>(null);
        }

        private static void FAQ_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.app-vendor.example/faq.php");
        }

        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private static void Quit_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }
    }
}
