using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DalraRel.WpfViews;

namespace DalraRel.Updater
{
    public static class AppUpdater
    {
        private static UpdateInfo _latest;

        public static event Action<int> DownloadProgress;

        /// <summary>
        /// Reads the appcast and, when it names a newer version, offers it in the tray menu.
        /// </summary>
        public static async void CheckNow()
        {
            try
            {
                string xml;
                using (WebClient client = new WebClient())
                {
                    xml = await client.DownloadStringTaskAsync(AppConstants.UPDATE_URL);
                }

                XElement item = XDocument.Parse(xml).Element("item");
                XElement checksum = item?.Element("checksum");
                if (item == null || !Version.TryParse((string)item.Element("version"), out Version version))
                    return;

                if (version > Assembly.GetExecutingAssembly().GetName().Version)
                {
                    _latest = new UpdateInfo
                    {
                        Version = version,
                        Url = (string)item.Element("url"),
                        Checksum = (string)checksum,
                        ChecksumAlgorithm = (string)checksum?.Attribute("algorithm")
                    };
                    TrayMenu.MarkUpdateAvailable(_latest);
                }
            }
            catch (Exception err)
            {
                Console.WriteLine("Update check failed: " + err.Message);
            }
        }

        /// <summary>
        /// Downloads the offered installer, checks its checksum, starts it and exits the program.
        /// </summary>
        public static async Task DownloadVerifyAndLaunchAsync(CancellationToken cancellationToken)
        {
            UpdateInfo info = _latest ?? throw new InvalidOperationException("No update is available.");
            string installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.Url).LocalPath));

            using (WebClient client = new WebClient())
            using (cancellationToken.Register(client.CancelAsync))
            {
                client.DownloadProgressChanged += (sender, e) => DownloadProgress?.Invoke(e.ProgressPercentage);
                await client.DownloadFileTaskAsync(new Uri(info.Url), installer);
            }

            if (!string.IsNullOrEmpty(info.Checksum))
            {
                using (HashAlgorithm hash = HashAlgorithm.Create(info.ChecksumAlgorithm ?? "SHA256"))
                using (FileStream file = File.OpenRead(installer))
                {
                    string actual = string.Concat(hash.ComputeHash(file).Select(b => b.ToString("x2")));
                    if (!string.Equals(actual, info.Checksum.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        file.Close();
                        File.Delete(installer);
                        throw new InvalidDataException("The installer's checksum does not match.");
                    }
                }
            }

            Process.Start(installer);
            System.Windows.Forms.Application.Exit();
        }
    }
}
