/*
 * Loads subscription packages from the unit of work into a bindable collection, sorted by price,
 * and records the current account's plan id in CurrentPlanId. LoadPackagesAsync first runs a cloud
 * sync, but only when the store holds no packages at all. It then reads the current plan and
 * refills Packages with the active packages. SyncPackagesAsync runs a sync on demand and, on
 * success, reloads through the same path. IsLoading, IsSyncing and SyncStatus are shared by both
 * paths for UI feedback, and the public helpers format package fields for display.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace CBT.Admin.ViewModels;

public partial class SubscriptionPackagesViewModel : ObservableObject
{
    /// <summary>
    /// Required store; the three optional services may be null and every use of them is guarded, so
    /// the view model still loads local data without them.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// When null, LoadPackagesAsync skips the empty-store sync and SyncPackagesAsync only reports
    /// that sync is unavailable.
    /// </summary>
    private readonly ISubscriptionPackageSyncService? _syncService;
    private readonly IToastService? _toastService;
    
    /// <summary>
    /// LoadPackagesAsync refills this instance with Clear and Add instead of assigning a new
    /// collection, so views bound to it follow the change notifications.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SubscriptionPackage> _packages = new();
    
    [ObservableProperty]
    private SubscriptionPackage? _selectedPackage;
    
    [ObservableProperty]
    private bool _isLoading;
    
    [ObservableProperty]
    private bool _isSyncing;
    
    /// <summary>
    /// Holds the last message from loading or syncing; the error paths put the exception message
    /// here.
    /// </summary>
    [ObservableProperty]
    private string _syncStatus = string.Empty;
    
    /// <summary>
    /// Null when there is no account service, no account, a PlanId of zero or less, or a failed
    /// lookup.
    /// </summary>
    [ObservableProperty]
    private int? _currentPlanId;
    
    private readonly ISubscriptionAccountService? _subscriptionAccountService;

    public SubscriptionPackagesViewModel(
        IUnitOfWork unitOfWork,
        ISubscriptionPackageSyncService? syncService = null,
        IToastService? toastService = null,
        ISubscriptionAccountService? subscriptionAccountService = null)
    {
        _unitOfWork = unitOfWork;
        _syncService = syncService;
        _toastService = toastService;
        _subscriptionAccountService = subscriptionAccountService;
    }
    
    /// <summary>
    /// The toolkit generates LoadPackagesCommand from this method, trimming the Async suffix.
    /// </summary>
    [RelayCommand]
    public async Task LoadPackagesAsync()
    {
        try
        {
            // Set inside the try, so the finally also clears it on the early return below.
            IsLoading = true;

            if (_unitOfWork == null)
            {
                return;
            }

            // If database is empty, automatically sync from cloud
            var allPackages = (await _unitOfWork.SubscriptionPackages.GetAllAsync()).ToList();
            // The check counts all stored packages, not only active ones, so a store holding only
            // inactive packages is not synced and shows an empty list.
            if (!allPackages.Any() && _syncService != null)
            {
                Log.Information("Subscription packages database is empty. Attempting to sync from cloud...");
                SyncStatus = "Syncing packages from cloud...";
                IsSyncing = true;
                
                try
                {
                    // The inner block only has a finally: an exception here clears IsSyncing, then
                    // the outer catch reports it and plan and package loading are skipped.
                    var syncSuccess = await _syncService.SyncPackagesAsync();
                    if (syncSuccess)
                    {
                        SyncStatus = "Packages synchronized successfully!";
                    }
                    else
                    {
                        SyncStatus = "Failed to sync packages. Please check your internet connection and cloud API settings.";
                    }
                }
                finally
                {
                    IsSyncing = false;
                }
            }
            
            // Load current subscription account to get current plan ID
            await LoadCurrentPlanIdAsync();

            // Only active packages are shown, in ascending Price; OrderBy is stable, so equal
            // prices keep the order the store returned.
            var packages = await _unitOfWork.SubscriptionPackages.FindAsync(p => p.IsActive);
            Packages.Clear();
            foreach (var package in packages.OrderBy(p => p.Price))
            {
                Packages.Add(package);
            }
        }
        catch (Exception ex)
        {
            // Errors are reported three ways: toast when available, log, and SyncStatus.
            _toastService?.ShowError($"Error loading packages: {ex.Message}", 5);
            Log.Error(ex, "Error loading subscription packages");
            SyncStatus = $"Error loading packages: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    /// <summary>
    /// Never throws; every failure path leaves CurrentPlanId null so no plan is marked.
    /// </summary>
    private async Task LoadCurrentPlanIdAsync()
    {
        try
        {
            // Get current subscription account details
            if (_subscriptionAccountService == null)
            {
                Log.Warning("SubscriptionAccountService is not available. Cannot identify active plan.");
                CurrentPlanId = null;
                return;
            }
            
            var account = await _subscriptionAccountService.GetCurrentAccountAsync();
            // A PlanId of zero or less is treated the same as having no account.
            if (account != null && account.PlanId > 0)
            {
                CurrentPlanId = account.PlanId;
                Log.Information("Loaded current plan ID: {PlanId} from subscription account", account.PlanId);
            }
            else
            {
                CurrentPlanId = null;
                Log.Information("No active subscription account found. No plan will be highlighted.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading current plan ID from subscription account");
            // On error, don't highlight any plan to be safe
            CurrentPlanId = null;
        }
    }
    
    /// <summary>
    /// Generates SyncPackagesCommand; unlike the automatic sync, this always shows a toast for the
    /// outcome.
    /// </summary>
    [RelayCommand]
    public async Task SyncPackagesAsync()
    {
        // Returns before touching IsSyncing or SyncStatus, so the UI state is left unchanged.
        if (_syncService == null)
        {
            _toastService?.ShowError("Sync service is not available.", 5);
            return;
        }
        
        try
        {
            IsSyncing = true;
            SyncStatus = "Syncing packages from cloud...";
            
            // A false result means the service reported failure without throwing; that case is
            // handled in the else branch, not in the catches.
            var success = await _syncService.SyncPackagesAsync();
            
            if (success)
            {
                SyncStatus = "Packages synchronized successfully!";
                _toastService?.ShowSuccess("Packages synchronized successfully!", 3);
                
                // Reload current plan ID and packages after successful sync
                await LoadCurrentPlanIdAsync();
                // This reload also reads the plan again and toggles IsLoading; its own errors are
                // caught inside it and written to SyncStatus, so they never reach the catches
                // below.
                await LoadPackagesAsync();
            }
            else
            {
                SyncStatus = "Failed to sync packages. Please check logs for details.";
                _toastService?.ShowError("Failed to sync packages. Please check the application logs for details or verify your API configuration in appsettings.json.", 5);
            }
        }
        catch (HttpRequestException httpEx)
        {
            var errorMsg = $"Network error: {httpEx.Message}";
            SyncStatus = errorMsg;
            _toastService?.ShowError($"{errorMsg}\n\nPlease check your internet connection and API endpoint configuration.", 5);
            Log.Error(httpEx, "HTTP error syncing subscription packages: {StackTrace}", httpEx.StackTrace);
        }
        catch (TaskCanceledException timeoutEx)
        {
            var errorMsg = "Sync timeout: The request took too long.";
            SyncStatus = errorMsg;
            _toastService?.ShowError($"{errorMsg}\n\nPlease try again or check your network connection.", 5);
            Log.Error(timeoutEx, "Timeout error syncing subscription packages: {StackTrace}", timeoutEx.StackTrace);
        }
        catch (JsonException jsonEx)
        {
            var errorMsg = $"Invalid API response format: {jsonEx.Message}";
            SyncStatus = errorMsg;
            _toastService?.ShowError($"{errorMsg}\n\nPlease verify the API endpoint is correct.", 5);
            Log.Error(jsonEx, "JSON deserialization error syncing subscription packages: {StackTrace}", jsonEx.StackTrace);
        }
        catch (Exception ex)
        {
            var errorMsg = $"Error syncing packages: {ex.Message}";
            SyncStatus = errorMsg;
            _toastService?.ShowError($"{errorMsg}\n\nPlease check the application logs for more details.", 5);
            Log.Error(ex, "Unexpected error syncing subscription packages: {StackTrace}", ex.StackTrace);
        }
        finally
        {
            IsSyncing = false;
        }
    }
    
    /// <summary>
    /// The package comes in as the command parameter; a null parameter does nothing.
    /// </summary>
    [RelayCommand]
    private async Task ChoosePackageAsync(SubscriptionPackage? package)
    {
        if (package == null)
            return;

        try
        {
            // Get URL configuration service
            var urlConfigService = (Application.Current as App)?.GetServiceProvider()
                .GetService(typeof(UrlConfigurationService)) as UrlConfigurationService;
            
            // Use Login URL as default subscription page (LoginUrl from configuration)
            var subscriptionUrl = urlConfigService != null ? urlConfigService.LoginUrl : UrlConfigurationService.DefaultLoginUrl;
            
            // Open URL in default browser
            var processStartInfo = new ProcessStartInfo
            {
                FileName = subscriptionUrl,
                UseShellExecute = true
            };
            Process.Start(processStartInfo);
            
            // The same URL is opened for every package; the package only appears in the toast and
            // log text.
            _toastService?.ShowSuccess($"Opening {package.Name} package subscription page in your browser...", 3);
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error opening browser: {ex.Message}", 5);
            // The failure is shown both as a toast, when available, and as a blocking message box.
            MessageBox.Show($"Error opening browser: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
            Log.Error(ex, "Error opening URL in browser for package: {PackageName}", package.Name);
        }

        // There is no other await, so the whole body runs synchronously before this
        // already-completed task is returned.
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Gets duration display string from days
    /// </summary>
    private string GetDurationDisplay(int durationDays)
    {
        // Integer division truncates, and a count of exactly one gives a bare unit word: 400 days
        // gives "year", 800 gives "2 years", 90 gives "3 months", 45 gives "month", 1 gives "day".
        if (durationDays >= 365)
        {
            var years = durationDays / 365;
            return years != 1 ? $"{years} years" : "year";
        }
        else if (durationDays >= 30)
        {
            var months = durationDays / 30;
            return months != 1 ? $"{months} months" : "month";
        }
        else
        {
            return durationDays != 1 ? $"{durationDays} days" : "day";
        }
    }
    
    /// <summary>
    /// Gets formatted features list from comma-separated string
    /// </summary>
    public List<string> GetFeaturesList(SubscriptionPackage? package)
    {
        // A null package or blank Features yields an empty list rather than null.
        if (package == null || string.IsNullOrWhiteSpace(package.Features))
            return new List<string>();
        
        // For "Reports, , Analytics ," the split drops only truly empty pieces and leaves
        // "Reports", " ", " Analytics "; trimming plus the whitespace filter then leaves "Reports"
        // and "Analytics".
        return package.Features.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .ToList();
    }
    
    /// <summary>
    /// Gets formatted price display
    /// </summary>
    public string GetPriceDisplay(SubscriptionPackage? package)
    {
        if (package == null)
            return "N0.00";
        
        // N2 gives two decimals with culture-specific group separators, e.g. 15000 becomes
        // "N15,000.00" in cultures that group with commas.
        return $"N{package.Price:N2}";
    }
    
    /// <summary>
    /// Gets formatted max students display
    /// </summary>
    public string GetStudentsDisplay(SubscriptionPackage? package)
    {
        if (package == null)
            return "N/A";
        
        // A null MaxStudents means no cap and shows "Unlimited"; a value is printed plainly
        // without group separators, e.g. 1500 gives "1500".
        return package.MaxStudents.HasValue ? $"{package.MaxStudents.Value}" : "Unlimited";
    }
}
