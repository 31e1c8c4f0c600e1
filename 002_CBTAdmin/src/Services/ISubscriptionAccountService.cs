using CBT.Shared.Models;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for managing subscription accounts and local database storage
    /// </summary>
    public interface ISubscriptionAccountService
    {
        /// <summary>
        /// Automatically logs in to subscription account if database is empty (first run)
        /// </summary>
        /// <returns>True if auto-login was successful or not needed, false if failed</returns>
        Task<bool> AutoLoginIfEmptyAsync();

        /// <summary>
        /// Login to subscription account with email and password
        /// </summary>
        /// <param name="email">Account email (from customer platform)</param>
        /// <param name="password">Account password</param>
        /// <returns>True if login successful, false otherwise</returns>
        Task<bool> LoginAsync(string email, string password);

        /// <summary>
        /// Gets the current subscription account from local database
        /// </summary>
        /// <returns>Current subscription account or null if not logged in</returns>
        Task<SubscriptionAccount> GetCurrentAccountAsync();

        /// <summary>
        /// Logs out the current subscription account
        /// </summary>
        Task LogoutAsync();

        /// <summary>
        /// Logs out the current subscription account and creates a fresh trial account
        /// </summary>
        /// <returns>True if logout to trial was successful</returns>
        Task<bool> LogoutToTrialAsync();

        /// <summary>
        /// Syncs payment history from the license server
        /// </summary>
        /// <returns>True if sync was successful</returns>
        Task<bool> SyncPaymentHistoryAsync();

        /// <summary>
        /// Checks if adding candidates is allowed based on subscription limits
        /// </summary>
        Task<(bool IsAllowed, int CurrentCount, int? MaxLimit, string Message)> CanAddCandidatesAsync(int countToAdd);

        /// <summary>
        /// Checks if adding exams is allowed based on subscription limits
        /// </summary>
        Task<(bool IsAllowed, int CurrentCount, int? MaxLimit, string Message)> CanAddExamsAsync(int countToAdd);
    }
}
