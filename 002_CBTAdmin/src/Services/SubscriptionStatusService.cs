using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for checking and managing subscription status
    /// </summary>
    public class SubscriptionStatusService : ISubscriptionStatusService
    {
        /// <summary>Email of the built-in trial account</summary>
        public const string TrialEmail = "trial@teltedorcbt.local";

        private readonly IUnitOfWork _unitOfWork;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The account service is not injected directly; it is resolved from the provider on every
        /// status check.
        /// </summary>
        public SubscriptionStatusService(IUnitOfWork unitOfWork, IServiceProvider serviceProvider)
        {
            _unitOfWork = unitOfWork;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Get current subscription status with detailed information
        /// </summary>
        public async Task<SubscriptionStatusResult> GetSubscriptionStatusAsync()
        {
            // Created before the try so the catch path still returns it, with whatever fields were
            // set before the failure plus the error message and color.
            var result = new SubscriptionStatusResult();

            try
            {
                // Get current account (prioritize API over database)
                var account = await GetCurrentAccountAsync();

                if (account == null)
                {
                    result.StatusMessage = "No subscription account found";
                    result.StatusColor = "#6B7280"; // Gray
                    result.IsActive = false;
                    result.IsExpired = false;
                    // int.MaxValue means "never expires" here, as in the no-EndDate and trial
                    // branches, so threshold checks see it as far in the future.
                    result.DaysUntilExpiration = int.MaxValue;
                    return result;
                }

                result.Account = account;

                // EndDate should be set when subscription is activated via payment
                var now = DateTime.UtcNow;
                
                if (account.EndDate.HasValue)
                {
                    var endDate = account.EndDate.Value;

                    // Use date comparison (ignore time) for more reliable expiration checking
                    // EndDate is typically set to expiration date (end of day 23:59:59)
                    // So if EndDate is Saturday 23:59:59 and now is Saturday morning,
                    // we should not count that as a full day expired
                    var endDateOnly = endDate.Date;
                    // Example: EndDate on day 10 at 23:59:59 and now on day 10 at 09:00 give equal
                    // dates, so DaysUntilExpiration is 0 and the warning branch shows "Expires
                    // today".
                    var nowDateOnly = now.Date;
                    var daysUntilExpirationCalc = (endDateOnly - nowDateOnly).TotalDays;
                    // Both operands are midnights, so TotalDays is a whole number and the cast
                    // drops nothing; an EndDate two days back gives -2.
                    var daysUntilExpiration = (int)daysUntilExpirationCalc;
                    
                    // Calculate days expired (only if actually expired based on date comparison)
                    var isExpired = endDate <= now || daysUntilExpiration < 0;
                    // endDate <= now can mark an account expired while the date difference is
                    // still 0. For example, EndDate day 10 at 08:00 and now day 10 at 09:00 give
                    // DaysExpired 0 and the message "Expired 0 days ago".
                    var daysExpired = isExpired && daysUntilExpiration < 0 ? 
                        Math.Abs(daysUntilExpiration) : 0;

                    result.DaysUntilExpiration = daysUntilExpiration;
                    result.DaysExpired = daysExpired;
                    result.IsExpired = isExpired || daysExpired > 0;

                    // Debug logging to help diagnose expiration issues
                    Log.Information("Subscription status check - EndDate: {EndDate}, Now: {Now}, DaysUntilExpiration: {DaysUntilExpiration}, IsExpired: {IsExpired}", 
                        endDate, now, daysUntilExpiration, result.IsExpired);

                    // Grace period removed - account is either active, warning, or expired
                    result.IsInGracePeriod = false;

                    // Determine status - trust the Status field from API first
                    result.IsActive = account.Status?.ToLower() == "active" && !result.IsExpired;

                    // Expiry is tested first, so a negative day count never reaches the warning
                    // zone, which covers 0 to 7 inclusive.
                    if (result.IsExpired)
                    {
                        result.CanCreateContent = false;
                        result.CanManageContent = false;
                        result.StatusColor = "#EF4444"; // Red
                        result.StatusMessage = $"Expired {daysExpired} day{(daysExpired == 1 ? "" : "s")} ago";
                    }
                    else if (daysUntilExpiration <= 7 && daysUntilExpiration >= 0) // Warning zone - 7 days or less but still positive (not expired)
                    {
                        // From here on the content permissions depend only on the dates, not on
                        // Status; IsActive is the only flag that reflects a non-"active" Status.
                        result.CanCreateContent = true; // Allow operations during warning phase
                        result.CanManageContent = true;
                        result.StatusColor = "#F59E0B"; // Yellow/Orange
                        
                        if (daysUntilExpiration == 0)
                        {
                            result.StatusMessage = "Expires today! Please renew to avoid service interruption.";
                        }
                        else if (daysUntilExpiration == 1)
                        {
                            result.StatusMessage = "Expires tomorrow! Please renew soon.";
                        }
                        else
                        {
                            result.StatusMessage = $"Expires in {daysUntilExpiration} days. Please renew soon.";
                        }
                    }
                    else if (result.IsActive && !result.IsExpired)
                    {
                        // Account is active and has days remaining
                        result.CanCreateContent = true;
                        result.CanManageContent = true;
                        result.StatusColor = "#10B981"; // Green
                        result.StatusMessage = "Active";
                    }
                    else
                    {
                        // Reached when more than 7 days remain but Status is not "active" or is
                        // null. It still shows green "Active" and grants both permissions while
                        // IsActive stays false.
                        result.CanCreateContent = true;
                        result.CanManageContent = true;
                        result.StatusColor = "#10B981"; // Green
                        result.StatusMessage = "Active";
                    }
                }
                else
                {
                    // No EndDate - unlimited subscription or trial
                    result.DaysUntilExpiration = int.MaxValue;
                    result.DaysExpired = 0;
                    result.IsExpired = false;
                    // ToLower makes the Status match case-insensitive; a null Status counts as
                    // inactive.
                    result.IsActive = account.Status?.ToLower() == "active";
                    result.CanCreateContent = result.IsActive;
                    result.CanManageContent = result.IsActive;
                    result.StatusColor = result.IsActive ? "#10B981" : "#EF4444";
                    // When inactive, the raw Status text is shown, or "Unknown" if it is null.
                    result.StatusMessage = result.IsActive ? "Active (Unlimited)" : account.Status ?? "Unknown";
                }

                // Override for trial accounts - never expire
                if (IsTrialAccount(account))
                {
                    // Runs after both branches so it wins for trial accounts, but it leaves
                    // IsActive and both permissions as computed above. A trial with no EndDate and
                    // a non-"active" Status still cannot create or manage content.
                    result.DaysUntilExpiration = int.MaxValue;
                    result.DaysExpired = 0;
                    result.IsExpired = false;
                    result.StatusColor = "#6B7280"; // Gray
                    result.StatusMessage = "Free Trial";
                    Log.Debug("Trial account detected - overriding expiration warning. AccountId: {AccountId}, Email: {Email}, EndDate: {EndDate}", 
                        account.AccountId, account.Email, account.EndDate);
                }
            }
            catch (Exception ex)
            {
                // Errors are not rethrown; callers get a result whose flags are whatever was set
                // before the failure.
                Log.Error(ex, "Error checking subscription status");
                result.StatusMessage = "Error checking subscription status";
                result.StatusColor = "#EF4444";
            }

            return result;
        }

        /// <summary>
        /// Check if account subscription is active
        /// </summary>
        public async Task<bool> IsSubscriptionActiveAsync()
        {
            // Each of these helpers recomputes the full status, so every call fetches the account
            // again and two calls in a row may disagree.
            var status = await GetSubscriptionStatusAsync();
            return status.IsActive;
        }

        /// <summary>
        /// Check if account subscription is expired
        /// </summary>
        public async Task<bool> IsSubscriptionExpiredAsync()
        {
            var status = await GetSubscriptionStatusAsync();
            return status.IsExpired;
        }

        /// <summary>
        /// Check if account is in grace period
        /// </summary>
        public async Task<bool> IsInGracePeriodAsync()
        {
            var status = await GetSubscriptionStatusAsync();
            return status.IsInGracePeriod;
        }

        /// <summary>
        /// Get days until expiration (negative if expired, int.MaxValue if no expiration)
        /// </summary>
        public async Task<int> GetDaysUntilExpirationAsync()
        {
            var status = await GetSubscriptionStatusAsync();
            return status.DaysUntilExpiration;
        }

        /// <summary>
        /// Get days over due (0 if not expired)
        /// </summary>
        public async Task<int> GetDaysExpiredAsync()
        {
            var status = await GetSubscriptionStatusAsync();
            return status.DaysExpired;
        }

        /// <summary>
        /// Check if account can perform specific action based on subscription status
        /// </summary>
        public async Task<bool> CanPerformActionAsync(string action)
        {
            // A null action throws here, outside any try, after the status has already been
            // fetched.
            var status = await GetSubscriptionStatusAsync();

            // Always allow read/view operations
            if (action.ToLower().Contains("view") || 
                action.ToLower().Contains("read") || 
                action.ToLower().Contains("export"))
            {
                // Matching is by substring and this check runs first, so an action such as
                // "EditView" or "PreviewDelete" is always allowed.
                return true;
            }

            // Restrict creation/modification operations if expired
            if (action.ToLower().Contains("create") || 
                action.ToLower().Contains("add") || 
                action.ToLower().Contains("edit") || 
                action.ToLower().Contains("update") || 
                action.ToLower().Contains("delete") || 
                action.ToLower().Contains("manage") || 
                action.ToLower().Contains("start") || 
                action.ToLower().Contains("stop"))
            {
                // Both flags must hold; actions matching none of the listed words fall through to
                // IsActive below.
                return status.CanCreateContent && status.CanManageContent;
            }

            // Default: allow if active
            return status.IsActive;
        }

        /// <summary>
        /// Get subscription status message for display
        /// </summary>
        public async Task<string> GetStatusMessageAsync()
        {
            var status = await GetSubscriptionStatusAsync();
            return status.StatusMessage;
        }

        /// <summary>
        /// Get the current subscription account.
        /// PRIORITIZES API account info from SubscriptionAccountService (single source of truth).
        /// Falls back to database ONLY if API service is unavailable.
        /// </summary>
        private async Task<SubscriptionAccount?> GetCurrentAccountAsync()
        {
            // PRIORITY 1: Use SubscriptionAccountService (loads from API - single source of truth)
            if (_serviceProvider != null)
            {
                // GetService returns null when the interface is not registered, which skips
                // straight to the database.
                var accountService = _serviceProvider.GetService(typeof(ISubscriptionAccountService)) as ISubscriptionAccountService;
                if (accountService != null)
                {
                    // A null account from the service also falls through to the database, not only
                    // a missing service.
                    var apiAccount = await accountService.GetCurrentAccountAsync();
                    if (apiAccount != null)
                    {
                        Log.Debug("SubscriptionStatusService: Retrieved account from SubscriptionAccountService - AccountId: {AccountId}, EndDate: {EndDate}", apiAccount.AccountId, apiAccount.EndDate);
                        return apiAccount;
                    }
                }
            }

            // PRIORITY 2: ONLY if API service not available, try local database
            // This should rarely happen - API is the source of truth
            if (_unitOfWork != null)
            {
                try
                {
                    // Clear change tracker to avoid stale data
                    _unitOfWork.Context.ChangeTracker.Clear();

                    // Loads every row and uses the first; which row that is depends on the
                    // repository's ordering.
                    var accounts = await _unitOfWork.SubscriptionAccounts.GetAllAsync();
                    var account = accounts?.FirstOrDefault();

                    if (account != null)
                    {
                        Log.Debug("SubscriptionStatusService: Retrieved account from database - AccountId: {AccountId}, EndDate: {EndDate}", account.AccountId, account.EndDate);
                    }

                    return account;
                }
                catch (Exception ex)
                {
                    // Database errors are swallowed and null is returned, which the caller reports
                    // as "No subscription account found".
                    Log.Error(ex, "Error getting current subscription account from database");
                }
            }

            return null;
        }

        /// <summary>
        /// Check if account is a trial account
        /// </summary>
        private bool IsTrialAccount(SubscriptionAccount account)
        {
            if (account == null) return false;
            
            // Any one of the three fields is enough; all comparisons ignore case.
            return account.Email?.Equals(TrialEmail, StringComparison.OrdinalIgnoreCase) == true ||
                   account.PlanName?.Equals("Free Trial", StringComparison.OrdinalIgnoreCase) == true ||
                   account.PaymentMethod?.Equals("trial", StringComparison.OrdinalIgnoreCase) == true;
        }
    }
}
