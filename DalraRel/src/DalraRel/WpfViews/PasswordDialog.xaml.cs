using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using DalraRel.Properties;
using DalraRel.Utilities;

namespace DalraRel.WpfViews
{
    public partial class PasswordDialog : Window
    {
        private static readonly Color TitleBarColor = System.Drawing.Color.FromArgb(243, 243, 243);

        public PasswordDialog()
        {
            InitializeComponent();
            Loaded += PasswordDialog_Loaded;
        }

        /// <summary>
        /// The window handle exists only after the window is shown, so the title-bar style is
        /// applied here rather than in the constructor. Focus is set last so the password box is
        /// ready for input.
        /// </summary>
        private void PasswordDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            WindowStyleHelper.ApplyDialogStyle(hwnd, TitleBarColor, isDarkMode: true);
            ApplyLocalization();
            txtPassword.Focus();
        }

        /// <summary>
        /// Captions are assigned from resources at load time, which overrides any text set in the
        /// XAML.
        /// </summary>
        private void ApplyLocalization()
        {
            Title = Properties.Resources.Pwd_WindowTitle;
            txtHint.Text = Properties.Resources.Pwd_Hint;
            btnSave.Content = Properties.Resources.Pwd_Save;
            btnReset.Content = Properties.Resources.Pwd_Reset;
            btnCancel.Content = Properties.Resources.Pwd_Cancel;
        }

        private void SavePassword_Click(object sender, RoutedEventArgs e)
        {
            // Both entries are trimmed before any check, so "  abc12  " counts as six characters
            // and is saved without its spaces.
            string password = txtPassword.Password.Trim();
            string confirmPassword = txtConfirmPassword.Password.Trim();

            // Checks run in this order: length, then match, then allowed characters. A mismatched
            // pair containing bad characters therefore reports the mismatch.
            if (string.IsNullOrEmpty(password) || password.Length < 6)
            {
                ShowError(Properties.Resources.PasswordFormatError);
                return;
            }

            if (password != confirmPassword)
            {
                ShowError(Properties.Resources.PasswordNotMatch);
                return;
            }

            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. Underscore
            // is the single extra character allowed.
            foreach (char c in password)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    ShowError(Properties.Resources.Pwd_InvalidChars);
                    return;
                }
            }

            try
            {
                // Only the hash string is stored. It is written to the registry first, so a failed
                // write leaves the main form's settings unchanged.
                string passwordMd5 = ImageUtility.MD5String(password);
                AppRegistry.SetLocalMachineString("Password", passwordMd5);
                Form_Main.UpdatePasswordSettings(passwordMd5);

                System.Windows.MessageBox.Show(
                    Properties.Resources.Pwd_SetSuccess,
                    Properties.Resources.Common_Success,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Failed to save password: " + ex.Message);
            }
        }

        private void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show(
                Properties.Resources.Pwd_ConfirmReset,
                Properties.Resources.Pwd_ConfirmResetTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The registry and the main form both receive the same empty value, keeping
                    // the two consistent.
                    AppRegistry.SetLocalMachineString("Password", "");
                    Form_Main.UpdatePasswordSettings("");

                    System.Windows.MessageBox.Show(
                        Properties.Resources.Pwd_ResetSuccess,
                        Properties.Resources.Common_Success,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );

                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    ShowError("Failed to reset password: " + ex.Message);
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowError(string message)
        {
            txtError.Text = message;
            txtError.Visibility = Visibility.Visible;
        }

        private void ClearError()
        {
            txtError.Text = "";
            txtError.Visibility = Visibility.Collapsed;
        }
    }
}
