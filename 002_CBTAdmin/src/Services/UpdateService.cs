/*
 * Checks a cloud API for a newer version of the running program, downloads the installer to a temp
 * folder and launches it elevated before shutting the WPF application down. CheckForUpdatesAsync
 * reads the /version endpoint built by UrlConfigurationService into VersionInfo and compares its
 * dotted version with the executing assembly's; a caller then passes the returned DownloadUrl to
 * DownloadUpdateAsync and the saved FilePath to LaunchInstallerAndExit. The check and the download
 * report every outcome through their result object plus a toast and a log entry instead of
 * throwing, while LaunchInstallerAndExit rethrows after reporting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace CBT.Admin.Services
{
    public class UpdateService : IUpdateService
    {
        private readonly IConfiguration _configuration;
        private readonly IToastService _toastService;
        private readonly UrlConfigurationService _urlConfigurationService;
        private readonly HttpClient _httpClient;
        private readonly HttpClient _downloadClient;

        public UpdateService(IConfiguration configuration, IToastService toastService, UrlConfigurationService urlConfigurationService)
        {
            _configuration = configuration;
            _toastService = toastService;
            _urlConfigurationService = urlConfigurationService;

            // One handler backs both clients below, so they share its connections; each client
            // applies its own timeout to a whole request, 30 seconds for the version check and 30
            // minutes for downloads.
            var handler = new HttpClientHandler();

            // HttpClient for API calls (shorter timeout)
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // HttpClient for downloads (longer timeout)
            _downloadClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
        }

        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            var result = new UpdateCheckResult();

            try
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                result.CurrentVersion = currentVersion != null
                    ? $"{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}"
                    : "Unknown";

                _toastService.ShowInfo("Checking for updates...", 3);

                // Build URL using configured server
                var updateCheckUrl = _urlConfigurationService.GetApiUrl("/version");

                Log.Information("Checking for updates at: {Url}", updateCheckUrl);

                // When the 30 second timeout elapses, GetAsync throws TaskCanceledException, which
                // the catch blocks below turn into a timeout message.
                var response = await _httpClient.GetAsync(updateCheckUrl);

                Log.Information("Update check response: {StatusCode}", response.StatusCode);

                if (!response.IsSuccessStatusCode)
                {
                    result.ErrorMessage = $"Failed to check for updates. Server returned: {response.StatusCode}";
                    Log.Warning("Update check failed: {StatusCode}", response.StatusCode);
                    _toastService.ShowError("Failed to check for updates. Please try again later.", 5);
                    return result;
                }

                var content = await response.Content.ReadAsStringAsync();
                // PropertyNameCaseInsensitive lets JSON keys such as version or downloadUrl fill
                // the PascalCase properties of VersionInfo; a body that is not valid JSON throws
                // JsonException and reaches the general catch.
                var versionInfo = JsonSerializer.Deserialize<VersionInfo>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // A response that parses but carries no version is reported as invalid and leaves
                // IsUpdateAvailable false.
                if (versionInfo == null || string.IsNullOrEmpty(versionInfo.Version))
                {
                    result.ErrorMessage = "Invalid response from update server.";
                    Log.Warning("Invalid version info received from server");
                    _toastService.ShowError("Failed to check for updates. Invalid response from server.", 5);
                    return result;
                }

                result.LatestVersion = versionInfo.Version;
                // DownloadUrl and ReleaseNotes are copied as received and may be null.
                result.DownloadUrl = versionInfo.DownloadUrl;
                result.ReleaseNotes = versionInfo.ReleaseNotes;

                // Parse and compare versions
                var currentVersionParts = result.CurrentVersion.Split('.').Select(int.Parse).ToArray();
                // Every part must parse as an int; a part such as 2-beta, or a current version of
                // Unknown, throws FormatException and ends in the general catch with
                // IsUpdateAvailable still false. Example: current 1.2.3 and latest 1.10 become
                // [1,2,3] and [1,10].
                var latestVersionParts = result.LatestVersion.Split('.').Select(int.Parse).ToArray();

                // Only a strictly newer server version counts; for [1,2,3] against [1,10] the
                // second part 2 < 10 gives -1, so an update is available.
                result.IsUpdateAvailable = CompareVersions(currentVersionParts, latestVersionParts) < 0;

                if (result.IsUpdateAvailable)
                {
                    Log.Information("Update available: Current={CurrentVersion}, Latest={LatestVersion}",
                        result.CurrentVersion, result.LatestVersion);
                }
                else
                {
                    Log.Information("No update available. Current version: {CurrentVersion}", result.CurrentVersion);
                }

                return result;
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // HttpClient reports its own timeout as a TaskCanceledException wrapping a
                // TimeoutException; this filter separates that case from the general cancellation
                // handler below.
                result.ErrorMessage = "Connection timed out. The update server may be slow or unreachable.";
                Log.Error(ex, "Timeout checking for updates");
                _toastService.ShowError("Connection timed out. Please check your internet connection and try again.", 5);
                return result;
            }
            catch (TaskCanceledException ex)
            {
                // Any other cancellation, without a TimeoutException inside, lands here and is
                // also shown as a timeout.
                result.ErrorMessage = "Request timed out while checking for updates.";
                Log.Error(ex, "Request cancelled/timed out checking for updates");
                _toastService.ShowError("Connection timed out. Please try again later.", 5);
                return result;
            }
            catch (HttpRequestException ex)
            {
                result.ErrorMessage = $"Network error: {ex.Message}";
                Log.Error(ex, "Network error checking for updates");
                _toastService.ShowError("Failed to check for updates. Please check your internet connection.", 5);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                Log.Error(ex, "Error checking for updates");
                _toastService.ShowError($"Failed to check for updates:\n{ex.Message}", 5);
                return result;
            }
        }

        /// <summary>
        /// Compares part by part, treating a missing part in the shorter array as 0, so 1.2 equals
        /// 1.2.0; returns -1, 0 or 1 at the first differing part, for example -1 at index 1 for
        /// [1,2,3] against [1,3].
        /// </summary>
        private int CompareVersions(int[] current, int[] latest)
        {
            for (int i = 0; i < Math.Max(current.Length, latest.Length); i++)
            {
                int currentPart = i < current.Length ? current[i] : 0;
                int latestPart = i < latest.Length ? latest[i] : 0;

                if (currentPart < latestPart) return -1;
                if (currentPart > latestPart) return 1;
            }
            return 0;
        }

        /// <summary>
        /// Streams the file at downloadUrl to disk in 8 KB chunks and reports whole percentages to
        /// progress when the server sends a Content-Length; the token cancels the request as well
        /// as each read and write.
        /// </summary>
        public async Task<DownloadResult> DownloadUpdateAsync(string downloadUrl, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        {
            var result = new DownloadResult();

            try
            {
                Log.Information("Starting download from: {Url}", downloadUrl);
                _toastService.ShowInfo("Starting download...", 3);

                // Get filename from URL or use default
                var uri = new Uri(downloadUrl);
                // The last path segment of the URL becomes the file name; an empty name or one not
                // ending in .exe is replaced by a fixed default, so the saved file always ends in
                // .exe.
                var filename = Path.GetFileName(uri.LocalPath);
                if (string.IsNullOrEmpty(filename) || !filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    filename = "TelteDorCBT-Update.exe";
                }

                // Save to temp directory
                var tempPath = Path.Combine(Path.GetTempPath(), "TelteDorCBT-Updates");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                var filePath = Path.Combine(tempPath, filename);

                // Delete existing file if present
                if (File.Exists(filePath))
                {
                    // A file left by an earlier download of the same name is removed first; if
                    // another process holds it open, File.Delete throws and the general catch
                    // reports it.
                    File.Delete(filePath);
                }

                // Download the file
                using var response = await _downloadClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // ResponseHeadersRead on the request makes GetAsync return as soon as headers
                // arrive, so the body is streamed below instead of buffered in memory; a
                // non-success status throws HttpRequestException here.
                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length; FileSizeBytes then stays -1 and the loop reports no
                // progress at all.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                result.FileSizeBytes = totalBytes;

                Log.Information("Download size: {Size} bytes", totalBytes);

                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // FileMode.Create truncates or creates the file, FileShare.None keeps other
                // processes out until the using scope ends, and the final true enables
                // asynchronous I/O.
                using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                var totalBytesRead = 0L;
                var lastReportedProgress = 0;

                int bytesRead;
                // ReadAsync returns 0 only at end of stream, which ends the loop.
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalBytesRead += bytesRead;

                    // Report progress
                    if (totalBytes > 0)
                    {
                        // Multiplying before dividing keeps integer precision: 4,500,000 of
                        // 9,000,000 bytes gives 450,000,000 / 9,000,000 = 50. Each value is
                        // reported once, when it changes, and 0 is never reported because
                        // lastReportedProgress starts at 0.
                        var progressPercent = (int)((totalBytesRead * 100) / totalBytes);
                        if (progressPercent != lastReportedProgress)
                        {
                            progress?.Report(progressPercent);
                            lastReportedProgress = progressPercent;
                        }
                    }
                }

                // Success and FilePath are set only after the loop has written every chunk.
                result.Success = true;
                result.FilePath = filePath;

                Log.Information("Download completed: {FilePath}", filePath);
                _toastService.ShowSuccess("Download completed!", 3);

                return result;
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException also covers TaskCanceledException, so a download that
                // hits the 30 minute timeout is reported here as a cancellation too.
                result.ErrorMessage = "Download was cancelled.";
                Log.Warning("Download cancelled by user");
                _toastService.ShowWarning("Download cancelled.", 4);
                return result;
            }
            catch (HttpRequestException ex)
            {
                result.ErrorMessage = $"Network error: {ex.Message}";
                Log.Error(ex, "Network error during download");
                _toastService.ShowError("Download failed. Please check your internet connection.", 5);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                Log.Error(ex, "Error downloading update");
                _toastService.ShowError($"Download failed: {ex.Message}", 5);
                return result;
            }
        }

        /// <summary>
        /// Starts the installer through the shell with the runas verb so Windows asks for
        /// elevation, then shuts the application down; any failure, including a refused elevation
        /// prompt, is logged, shown as a toast and rethrown to the caller.
        /// </summary>
        public void LaunchInstallerAndExit(string installerPath, bool silentInstall = false)
        {
            try
            {
                if (!File.Exists(installerPath))
                {
                    throw new FileNotFoundException("Installer file not found.", installerPath);
                }

                Log.Information("Launching installer: {Path}, Silent: {Silent}", installerPath, silentInstall);

                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas" // Request admin rights
                };

                // Add silent install argument if requested
                if (silentInstall)
                {
                    startInfo.Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS";
                }

                System.Diagnostics.Process.Start(startInfo);

                Log.Information("Installer launched successfully. Closing application...");

                // Give the installer a moment to start, then exit
                Thread.Sleep(500);

                // The 500 ms sleep above blocks the calling thread first; Invoke then runs
                // Shutdown on the UI thread, executing it directly if this method is already on
                // that thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to launch installer");
                _toastService.ShowError($"Failed to launch installer: {ex.Message}", 5);
                throw;
            }
        }

        /// <summary>
        /// Shape of the /version JSON; every field is nullable, and only Version is checked before
        /// use.
        /// </summary>
        private class VersionInfo
        {
            public string? Version { get; set; }
            public string? DownloadUrl { get; set; }
            public string? ReleaseNotes { get; set; }
        }
    }
}
