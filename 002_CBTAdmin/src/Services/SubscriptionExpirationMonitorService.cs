/*
 * Runs a background loop that waits until the next 2:00 AM, checks the subscription status, then
 * repeats the check every 24 hours until stopped. Start launches the loop on the thread pool with
 * a fresh cancellation source. Stop cancels that source and waits briefly for the loop to end.
 * Start calls Stop first, so each instance has at most one live loop. Each check reads the status,
 * marks an expired account as expired in the database through the unit of work, and shows a toast
 * warning for expired or soon-expiring subscriptions.
 */
using Serilog;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using AdminModels = CBT.Shared.Models;

namespace CBT.Admin.Services
{
    public class SubscriptionExpirationMonitorService : ISubscriptionExpirationMonitorService
    {
        private readonly ISubscriptionStatusService _statusService;
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Nullable and used only through null-conditional calls, so a check without a toast
        /// service still logs and updates the database but shows nothing.
        /// </summary>
        private readonly IToastService? _toastService;
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Held so that Stop can wait for the loop to finish before a new one starts.
        /// </summary>
        private Task? _monitoringTask;
        /// <summary>
        /// Upper bound of the warning window: a subscription with 1 to 7 days left gets a toast,
        /// while one with 0 days left that is not expired falls through to the active check.
        /// </summary>
        private const int WARNING_DAYS = 7; // Show warning 7 days before expiration
        /// <summary>
        /// Delay between consecutive checks after the first one, which is aligned to 2:00 AM.
        /// </summary>
        private readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromHours(24); // Check once per day at 2:00 AM

        public SubscriptionExpirationMonitorService(
            ISubscriptionStatusService statusService,
            IUnitOfWork unitOfWork,
            IToastService toastService)
        {
            _statusService = statusService;
            _unitOfWork = unitOfWork;
            _toastService = toastService;
        }

        /// <summary>
        /// Start the expiration monitor
        /// </summary>
        public void Start()
        {
            // Cancels and waits for any previous loop, so two loops never share these fields.
            Stop();

            _cancellationTokenSource = new CancellationTokenSource();
            // Copied into a local so the loop keeps using this run's token after Stop clears the
            // field.
            var cancellationToken = _cancellationTokenSource.Token;

            _monitoringTask = Task.Run(async () =>
            {
                Log.Information("Subscription expiration monitor started");

                // Calculate time until next 2:00 AM
                var now = DateTime.Now;
                // The target is the next day at 2:00 whatever the current hour: starting at 14:00
                // gives a 12-hour wait, and starting at 01:00 gives a 25-hour wait.
                var todayAt2AM = now.Date.AddDays(1).AddHours(2); // Tomorrow at 2:00 AM
                if (todayAt2AM <= now)
                {
                    todayAt2AM = todayAt2AM.AddDays(1);
                }
                var timeUntilFirstCheck = todayAt2AM - now;

                Log.Information($"Subscription monitor: Next check scheduled for {todayAt2AM:yyyy-MM-dd HH:mm:ss} (in {timeUntilFirstCheck.TotalHours:F2} hours)");

                // Wait until 2:00 AM for the first check
                try
                {
                    // Cancellation during this first wait ends the task before any check has run,
                    // and the stopped message at the end is not logged.
                    await Task.Delay(timeUntilFirstCheck, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return; // Service stopped before first check
                }

                // Perform first check at 2:00 AM
                await CheckExpirationAsync();

                // Then check daily at 2:00 AM
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation here throws TaskCanceledException, which the first catch
                        // turns into a clean exit from the loop.
                        await Task.Delay(CHECK_INTERVAL, cancellationToken);

                        if (cancellationToken.IsCancellationRequested)
                            break;

                        await CheckExpirationAsync();
                    }
                    catch (TaskCanceledException)
                    {
                        // Expected when service is stopped
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and followed by a one-hour pause before the
                        // loop returns to its 24-hour wait, so an error alone does not end the
                        // monitor.
                        Log.Error(ex, "Error in subscription expiration monitor loop");
                        // Continue the loop even if there's an error
                        try
                        {
                            await Task.Delay(TimeSpan.FromHours(1), cancellationToken);
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                    }
                }

                // Reached after a cancellation inside the daily loop, but not after one during the
                // first wait, which returns earlier.
                Log.Information("Subscription expiration monitor stopped");
            }, cancellationToken);
        }

        /// <summary>
        /// Stop the expiration monitor
        /// </summary>
        public void Stop()
        {
            if (_cancellationTokenSource != null)
            {
                // Cancelling before disposing wakes the running loop's delays, and clearing the
                // field makes a second Stop skip this block.
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            if (_monitoringTask != null)
            {
                try
                {
                    // Waits at most five seconds, and the reference is dropped even if the loop is
                    // still running. A task cancelled before Task.Run started it throws
                    // AggregateException here, which is only logged.
                    _monitoringTask.Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error waiting for monitoring task to complete");
                }
                _monitoringTask = null;
            }
        }

        /// <summary>
        /// Manually trigger a check for expiring subscriptions
        /// </summary>
        public async Task CheckExpirationAsync()
        {
            try
            {
                Log.Information("Checking subscription expiration status...");

                // Every outcome below depends on this status: the expired branch, the 1-to-7-day
                // warning branch, or the active log line, tested in that order with early returns.
                var status = await _statusService.GetSubscriptionStatusAsync();

                // Without an account there is nothing to update or report, so no toast is shown.
                if (status.Account == null)
                {
                    Log.Warning("No subscription account found - skipping expiration check");
                    return;
                }

                var account = status.Account;

                // Check if subscription is expired
                if (status.IsExpired)
                {
                    Log.Warning("Subscription has expired: {AccountId}, expired {DaysExpired} days ago", account.AccountId, status.DaysExpired);

                    // Update account status to Expired if not already
                    if (account.Status?.ToLower() != "expired")
                    {
                        await UpdateAccountStatusAsync(account, "expired");
                    }

                    // Show notification immediately
                    _toastService?.ShowWarning(
                        $"Your subscription has expired {status.DaysExpired} day{(status.DaysExpired == 1 ? "" : "s")} ago. Please renew to continue using all features.",
                        duration: 4);

                    Log.Information("Subscription expiration check completed - Account expired");
                    return;
                }

                // Check if subscription is expiring soon (within warning period)
                if (status.DaysUntilExpiration <= WARNING_DAYS && status.DaysUntilExpiration > 0)
                {
                    Log.Information("Subscription expiring soon: {AccountId}, expires in {DaysUntilExpiration} days", account.AccountId, status.DaysUntilExpiration);

                    // Show warning notification
                    var message = status.DaysUntilExpiration == 1
                        ? "Your subscription expires TOMORROW. Please renew to avoid service interruption."
                        : status.DaysUntilExpiration <= 3
                            ? $"Your subscription expires in {status.DaysUntilExpiration} days. Please renew soon."
                            : $"Your subscription expires in {status.DaysUntilExpiration} days. Consider renewing.";

                    _toastService?.ShowWarning(message, duration: 4);

                    Log.Information("Subscription expiration check completed - Warning sent ({DaysUntilExpiration} days remaining)", status.DaysUntilExpiration);
                    return;
                }

                // Subscription is active and not expiring soon
                if (status.IsActive)
                {
                    Log.Debug("Subscription is active: {AccountId}", account.AccountId);
                }
            }
            catch (Exception ex)
            {
                // All failures are swallowed here, so callers, including the daily loop, never
                // receive an exception from a check.
                Log.Error(ex, "Error checking subscription expiration");
            }
        }

        /// <summary>
        /// Update account status in database
        /// </summary>
        private async Task UpdateAccountStatusAsync(AdminModels.SubscriptionAccount account, string newStatus)
        {
            // Returns before touching the account, so its in-memory status stays unchanged when no
            // unit of work was supplied.
            if (_unitOfWork == null)
            {
                Log.Warning("UnitOfWork is not available - cannot update subscription status");
                return;
            }

            try
            {
                // The account passed in is changed directly, so the caller's object reads
                // "expired" even if the save below fails and is only logged.
                account.Status = newStatus;
                account.ModifiedAt = DateTime.UtcNow;

                _unitOfWork.SubscriptionAccounts.Update(account);
                // Update marks the entity as modified and SaveChangesAsync writes it. Both run
                // inside the try, so a database failure is logged and the caller still goes on to
                // show the toast.
                await _unitOfWork.SaveChangesAsync();

                Log.Information("Updated subscription account status to: {Status} for account: {AccountId}", newStatus, account.AccountId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating subscription account status");
            }
        }
    }
}
