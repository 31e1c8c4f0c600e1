namespace CBT.Admin.Services
{
    /// <summary>
    /// Interface for subscription package synchronization service
    /// </summary>
    public interface ISubscriptionPackageSyncService
    {
        /// <summary>
        /// Syncs subscription packages from license server to client database
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if sync successful, false otherwise</returns>
        Task<bool> SyncPackagesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Checks for package updates (client version comparison)
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if updates available, false otherwise</returns>
        Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    }
}
