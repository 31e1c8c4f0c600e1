namespace CBT.Admin.Services
{
    /// <summary>
    /// Service that monitors subscription expiration and takes automatic actions
    /// </summary>
    public interface ISubscriptionExpirationMonitorService
    {
        /// <summary>
        /// Starts the background monitoring service
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the background monitoring service
        /// </summary>
        void Stop();

        /// <summary>
        /// Manually triggers an expiration check
        /// </summary>
        Task CheckExpirationAsync();
    }
}
