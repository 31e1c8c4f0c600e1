/*
 * Shows an update download run by a caller-supplied delegate, then lets the user install now or
 * defer. StartDownload runs the delegate on a thread-pool task and passes it a progress reporter
 * and a token from one shared cancellation source. Results are marshalled back to the UI thread:
 * success stores the installer path and reveals the Install button, and failure shows the error.
 * Cancel and closing the window both cancel that source, and OnClosed also disposes it. The caller
 * reads InstallNow and GetInstallerPath after the dialog returns.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace CBT.Admin.Views
{
    public partial class UpdateDownloadDialog : Window
    {
        /// <summary>
        /// Created in StartDownload, so Cancel and OnClosed have nothing to cancel until
        /// StartDownload has run.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private string? _installerPath;
        private bool _downloadCompleted = false;
        private bool _closed = false;

        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public bool InstallNow { get; private set; } = false;
        public bool SilentInstall { get; private set; } = false;

        public UpdateDownloadDialog()
        {
            InitializeComponent();
        }

        public void SetVersionInfo(string currentVersion, string latestVersion)
        {
            LatestVersion = latestVersion;
            VersionText.Text = $"Downloading version {latestVersion}...";
        }

        public void StartDownload(Func<IProgress<int>, CancellationToken, Task<(bool succeeded, string? filePath, long fileSize, string? error)>> downloadAction)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // Progress callbacks go to UpdateProgress, which uses Dispatcher.Invoke so the
            // progress bar is only updated on the UI thread.
            var progress = new Progress<int>(UpdateProgress);

            Task.Run(async () =>
            {
                try
                {
                    var result = await downloadAction(progress, _cancellationTokenSource.Token);
                    
                    // The result is applied on the dispatcher thread because it changes controls
                    // and the fields read by the button handlers.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // A reported success with an empty path is treated as a failure, so
                        // Install is never shown without a file to run.
                        if (result.succeeded && !string.IsNullOrEmpty(result.filePath))
                        {
                            _installerPath = result.filePath;
                            _downloadCompleted = true;
                            OnDownloadCompleted(result.fileSize);
                        }
                        else
                        {
                            OnDownloadFailed(result.error ?? "Download failed.");
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_closed) return; // Cancel or the title bar already closed the window
                        DialogResult = false;
                        Close();
                    });
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() => OnDownloadFailed(ex.Message));
                }
            });
        }

        private void UpdateProgress(int percentage)
        {
            Dispatcher.Invoke(() =>
            {
                DownloadProgressBar.Value = percentage;
                ProgressText.Text = $"{percentage}%";
            });
        }

        private void OnDownloadCompleted(long fileSize)
        {
            DownloadProgressBar.Value = 100;
            ProgressText.Text = "100%";
            SizeText.Text = FormatFileSize(fileSize);
            StatusText.Text = "Download completed! Click 'Install Now' to install the update.";
            VersionText.Text = $"Version {LatestVersion} is ready to install";

            CancelButton.Content = "Later";
            InstallButton.Visibility = Visibility.Visible;
        }

        private void OnDownloadFailed(string error)
        {
            StatusText.Text = $"Download failed: {error}";
            StatusText.Foreground = System.Windows.Media.Brushes.Salmon;
            
            // Change cancel to close
            CancelButton.Content = "Close";
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Once the download is done the button reads "Later" and just closes with a false
            // result. Before that it cancels the running download first.
            if (_downloadCompleted)
            {
                DialogResult = false;
            }
            else
            {
                _cancellationTokenSource?.Cancel();
            }
            Close();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // With no stored path, Install does nothing and the dialog stays open.
            if (!string.IsNullOrEmpty(_installerPath))
            {
                InstallNow = true;
                DialogResult = true;
                Close();
            }
        }

        public string? GetInstallerPath() => _installerPath;

        /// <summary>
        /// Picks the largest unit the size reaches. For example, 1,572,864 bytes is at least MB,
        /// and 1572864 / 1048576 gives "1.5 MB". The "0.##" format drops trailing zeros, so
        /// 2,097,152 bytes gives "2 MB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            const long KB = 1024;
            const long MB = 1024 * 1024;
            const long GB = 1024 * 1024 * 1024;

            if (bytes >= GB)
                return $"{bytes / (double)GB:0.##} GB";
            if (bytes >= MB)
                return $"{bytes / (double)MB:0.##} MB";
            if (bytes >= KB)
                return $"{bytes / (double)KB:0.##} KB";
            return $"{bytes} B";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before cancelling so the cancellation handler, which is dispatched later,
            // returns instead of setting DialogResult on a closed window.
            _closed = true;
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            base.OnClosed(e);
        }
    }
}
