using System.Threading;
using System.Threading.Tasks;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for checking and downloading application updates
    /// </summary>
    public interface IUpdateService
    {
        /// <summary>
        /// Checks if an update is available
        /// </summary>
        /// <returns>Update check result</returns>
        Task<UpdateCheckResult> CheckForUpdatesAsync();
        
        /// <summary>
        /// Downloads the update installer
        /// </summary>
        /// <param name="downloadUrl">URL to download the installer</param>
        /// <param name="progress">Progress callback</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Path to the downloaded installer</returns>
        Task<DownloadResult> DownloadUpdateAsync(string downloadUrl, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Launches the installer and exits the application
        /// </summary>
        /// <param name="installerPath">Path to the installer</param>
        /// <param name="silentInstall">If true, install silently without UI</param>
        void LaunchInstallerAndExit(string installerPath, bool silentInstall = false);
    }
}
