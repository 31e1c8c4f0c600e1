namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for checking subscription expiration status with offline support
    /// </summary>
    public interface ISubscriptionStatusService
    {
        /// <summary>
        /// Gets the current subscription status with online/offline detection
        /// </summary>
        /// <returns>Subscription status result</returns>
        Task<SubscriptionStatusResult> GetSubscriptionStatusAsync();

        /// <summary>
        /// Checks if subscription is active (considering offline mode)
        /// </summary>
        /// <returns>True if subscription is active or in grace period</returns>
        Task<bool> IsSubscriptionActiveAsync();

        /// <summary>
        /// Checks if subscription is expired (considering offline mode)
        /// </summary>
        /// <returns>True if subscription is expired</returns>
        Task<bool> IsSubscriptionExpiredAsync();

        /// <summary>
        /// Checks if grace period is active
        /// </summary>
        /// <returns>True if in grace period</returns>
        Task<bool> IsInGracePeriodAsync();

        /// <summary>
        /// Gets days until expiration
        /// </summary>
        /// <returns>Days until expiration</returns>
        Task<int> GetDaysUntilExpirationAsync();

        /// <summary>
        /// Gets days expired
        /// </summary>
        /// <returns>Days expired</returns>
        Task<int> GetDaysExpiredAsync();

        /// <summary>
        /// Checks if system can perform an action based on subscription status
        /// </summary>
        /// <param name="action">Action to check</param>
        /// <returns>True if action is allowed</returns>
        Task<bool> CanPerformActionAsync(string action);

        /// <summary>
        /// Gets subscription status message for display
        /// </summary>
        /// <returns>Status message</returns>
        Task<string> GetStatusMessageAsync();
    }
}
