/*
 * Loads the current subscription account through the account service and turns it, its plan
 * package and some database counts into display strings for data binding. If there is no account,
 * it asks the service to auto-login and reads the account again, sometimes more than once, before
 * giving up. LoadAccountAsync is the main path and owns the IsLoading, ErrorMessage and
 * ShowRetryButton state; each failure branch leaves a message and usually turns the retry button
 * on. RetryAutoLoginAsync and LogoutAsync call the service and then reuse LoadAccountAsync to
 * refresh, and a successful load asks the main window's view model to refresh its subscription
 * indicator. The other two commands open a payment history dialog and navigate to the packages
 * page.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Admin.Views;
using System.Linq;

namespace CBT.Admin.ViewModels
{
    public partial class SubscriptionAccountViewModel : ObservableObject
    {
        /// <summary>
        /// Used for package, user and exam lookups. It can be null because the constructor
        /// parameter is optional, so each use in LoadAccountAsync checks it first and skips that
        /// lookup when it is null.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Can also be null. LoadAccountAsync, RetryAutoLoginAsync and LogoutAsync each test it
        /// before calling it and report an error message or a log warning instead.
        /// </summary>
        private readonly ISubscriptionAccountService _subscriptionAccountService;
        /// <summary>
        /// True while a load or retry runs. The finally block in LoadAccountAsync resets it, and
        /// RetryAutoLoginAsync resets it on every path that doesn't call LoadAccountAsync.
        /// </summary>
        [ObservableProperty]
        private bool isLoading;
        /// <summary>
        /// The raw entity from the last successful load. RetryAutoLoginAsync sets it to null before
        /// trying again, so bindings on it go empty while the retry runs.
        /// </summary>
        [ObservableProperty]
        private SubscriptionAccount? account;
        /// <summary>
        /// IsFreeTrialAccount reads this value back, so LoadAccountAsync must set it before the
        /// trial check runs.
        /// </summary>
        [ObservableProperty]
        private string planName = "N/A";
        [ObservableProperty]
        private string planPrice = "N/A";
        [ObservableProperty]
        private string status = "N/A";
        /// <summary>
        /// A hex color string chosen only from Status. One color is used for "active" in any letter
        /// case and another for every other value.
        /// </summary>
        [ObservableProperty]
        private string statusColor = "#6B7280"; // Default gray
        [ObservableProperty]
        private string expiresDate = "N/A";
        [ObservableProperty]
        private string institutionName = "N/A";
        [ObservableProperty]
        private string accountId = "N/A";
        [ObservableProperty]
        private string email = "N/A";
        [ObservableProperty]
        private string registrationDate = "N/A";
        [ObservableProperty]
        private int studentsCount;
        /// <summary>
        /// Comes from the plan package, and a package with no student limit gives 0. If no package
        /// row matches, it keeps whatever value it had before.
        /// </summary>
        [ObservableProperty]
        private int studentsMax;
        [ObservableProperty]
        private int testsCount;
        /// <summary>
        /// Null means the plan has no exam limit, and TestsDisplay then shows "Unlimited".
        /// </summary>
        [ObservableProperty]
        private int? testsMax;
        [ObservableProperty]
        private string storageUsage = "N/A";
        [ObservableProperty]
        private string lastPaymentAmount = "N/A";
        [ObservableProperty]
        private string lastPaymentDate = "N/A";
        [ObservableProperty]
        private string nextBillingDate = "N/A";
        [ObservableProperty]
        private string paymentMethod = "N/A";
        /// <summary>
        /// A composite label that is rebuilt only when the unit of work is present. Without it, the
        /// label keeps its initial or previous text.
        /// </summary>
        [ObservableProperty]
        private string studentsDisplay = "0 / 0";
        [ObservableProperty]
        private string testsDisplay = "0 / Unlimited";
        /// <summary>
        /// Empty when the account has no last payment date, so the bound "Paid on" text disappears.
        /// </summary>
        [ObservableProperty]
        private string paidOnText = string.Empty;
        /// <summary>
        /// An empty string means no error. The general catch in LoadAccountAsync checks it so that
        /// it doesn't overwrite a message a branch has already set.
        /// </summary>
        [ObservableProperty]
        private string errorMessage = string.Empty;
        [ObservableProperty]
        private bool showRetryButton;
        [ObservableProperty]
        private bool isTrialAccount;
        /// <summary>
        /// Both dependencies are optional, and the null-forgiving operators store null as it is.
        /// Every command has to tolerate a missing service or unit of work.
        /// </summary>
        public SubscriptionAccountViewModel(IUnitOfWork? unitOfWork = null, ISubscriptionAccountService? subscriptionAccountService = null)
        {
            _unitOfWork = unitOfWork!;
            _subscriptionAccountService = subscriptionAccountService!;
        }
        /// <summary>
        /// The toolkit generates LoadAccountCommand from this method by dropping the Async suffix.
        /// RetryAutoLoginAsync and LogoutAsync also call the method directly.
        /// </summary>
        [RelayCommand]
        public async Task LoadAccountAsync()
        {
            try
            {
                // Clears the state of a previous attempt so a stale error or retry button doesn't
                // stay visible while this load runs.
                IsLoading = true;
                ErrorMessage = string.Empty;
                ShowRetryButton = false;
                // Without the service there is no way to fetch or create an account, so the load
                // stops with a retry prompt.
                if (_subscriptionAccountService == null)
                {
                    Serilog.Log.Warning("SubscriptionAccountService is not available.");
                    ErrorMessage = "Subscription account service is not available. Please restart the application.";
                    ShowRetryButton = true;
                    IsLoading = false;
                    return;
                }
                Serilog.Log.Debug("Loading subscription account from database...");
                // The first read. A null result starts the recovery sequence below, and a non-null
                // result goes straight to filling in the display properties.
                var account = await _subscriptionAccountService.GetCurrentAccountAsync();
                // Logs either the word null or the AccountId, so the log shows which branch the
                // load took.
                Serilog.Log.Debug("GetCurrentAccountAsync returned: {IsNull}", account == null ? "null" : $"AccountId={account.AccountId}");
                if (account == null)
                {
                    Serilog.Log.Warning("No subscription account found in database. Attempting auto-login...");
                    // This interim message stays visible during the auto-login attempt. Every
                    // success branch below clears it again.
                    ErrorMessage = "No subscription account found. Attempting to initialize with trial account...";
                    ShowRetryButton = false;
                    if (_subscriptionAccountService != null)
                    {
                        try
                        {
                            // A true result means the service reports a successful login. The
                            // account is still read again afterwards, because that result alone
                            // doesn't give the entity.
                            bool loginSuccess = await _subscriptionAccountService.AutoLoginIfEmptyAsync();
                            if (loginSuccess)
                            {
                                Serilog.Log.Information("Auto-login successful. Reloading account...");
                                // The second read. If it is still null despite a successful login,
                                // the load stops here instead of dereferencing the null account
                                // further down.
                                account = await _subscriptionAccountService.GetCurrentAccountAsync();
                                if (account == null)
                                {
                                    Serilog.Log.Warning("Auto-login completed but account is still null.");
                                    ErrorMessage = "Auto-login completed but account data is not available.\n\n" +
                                                  "The login succeeded, but the account data could not be retrieved from the database.\n\n" +
                                                  "Please try again or check the database connection.";
                                    ShowRetryButton = true;
                                    IsLoading = false;
                                    return;
                                }
                                else
                                {
                                    // Account will be loaded below in the main flow
                                    Serilog.Log.Information("Account loaded successfully after auto-login.");
                                    ErrorMessage = string.Empty; // Clear error message on success
                                    ShowRetryButton = false;
                                }
                            }
                            else
                            {
                                Serilog.Log.Warning("Auto-login failed. Account remains null. Checking if local trial account was created anyway...");
                                // Try one more time to get account - in case it was created despite API failure
                                account = await _subscriptionAccountService.GetCurrentAccountAsync();
                                if (account != null)
                                {
                                    Serilog.Log.Information("Account found after auto-login failure - was created successfully.");
                                    ErrorMessage = string.Empty; // Clear error message on success
                                    ShowRetryButton = false;
                                    // Account will be loaded below in the main flow
                                }
                                else
                                {
                                    Serilog.Log.Error("Auto-login failed and no account exists. Attempting direct local trial account creation...");
                                    
                                    try
                                    {
                                        Serilog.Log.Information("Attempting direct local trial account creation...");
                                        // Waits one second and reads a fourth time. No account is
                                        // created in this block, so a result depends on a write
                                        // finishing elsewhere in that time.
                                        await Task.Delay(1000); // Give a moment for any pending database writes
                                        
                                        account = await _subscriptionAccountService.GetCurrentAccountAsync();
                                        if (account == null)
                                        {
                                            // This long message lists the possible causes and
                                            // points to the log folder. It is used only when every
                                            // read has returned null.
                                            ErrorMessage = "Failed to initialize subscription account.\n\n" +
                                                          "The auto-login attempt returned false and local trial account creation failed.\n\n" +
                                                          "Possible causes:\n" +
                                                          "• Database connection issues\n" +
                                                          "• Missing subscription_packages table or data\n" +
                                                          "• Database permissions insufficient\n\n" +
                                                          "Please check:\n" +
                                                          "• Application logs for detailed error information\n" +
                                                          "• Database connection and permissions\n" +
                                                          "• Try clicking 'Retry Auto-Login' button\n\n" +
                                                          "If the issue persists, check the logs:\n" +
                                                          "%LOCALAPPDATA%\\TelteDor\\CBT Admin\\logs\\admin-app-{date}.log";
                                            ShowRetryButton = true;
                                            IsLoading = false;
                                            return;
                                        }
                                        else
                                        {
                                            Serilog.Log.Information("Account was created after delay. Proceeding to load account details.");
                                            ErrorMessage = string.Empty; // Clear error message on success
                                            ShowRetryButton = false;
                                            // Account will be loaded below in the main flow
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Reached if the delayed read throws. It shows a message
                                        // that includes API causes, because this path began with a
                                        // failed login.
                                        Serilog.Log.Error(ex, "Error during direct local trial account creation attempt: {Message}", ex.Message);
                                        ErrorMessage = "Failed to initialize subscription account.\n\n" +
                                                      "The auto-login attempt returned false.\n\n" +
                                                      "Possible causes:\n" +
                                                      "• API endpoint is unreachable or incorrect (check appsettings.json)\n" +
                                                      "• Network connectivity issues\n" +
                                                      "• Database error prevented local trial account creation\n\n" +
                                                      "Please check:\n" +
                                                      "• Application logs for detailed error information\n" +
                                                      "• Database connection and permissions\n" +
                                                      "• Try clicking 'Retry Auto-Login' button\n\n" +
                                                      "If the issue persists, the logs folder should contain more details:\n" +
                                                      "%LOCALAPPDATA%\\TelteDor\\CBT Admin\\logs\\admin-app-{date}.log";
                                        ShowRetryButton = true;
                                        IsLoading = false;
                                        return;
                                    }
                                }
                            }
                        }
                        catch (HttpRequestException httpEx)
                        {
                            // HTTP failures from the auto-login call end up here. Only the message
                            // text separates the two cases below.
                            Serilog.Log.Error(httpEx, "HTTP error during auto-login: {Message}", httpEx.Message);
                            
                            // Check if it's an HTML error page (API returning HTML instead of JSON)
                            if (httpEx.Message.Contains("HTML"))
                            {
                                ErrorMessage = "API Error: The server returned an HTML error page instead of JSON.\n\n" +
                                              "This usually means:\n" +
                                              "• The API endpoint is incorrect\n" +
                                              "• The server is returning an error page (404/500)\n" +
                                              "• The server requires authentication\n\n" +
                                              "Please check the API configuration in appsettings.json.\n\n" +
                                              "Error: " + httpEx.Message;
                            }
                            else
                            {
                                ErrorMessage = "Network error: " + httpEx.Message + "\n\nPlease check:\n" +
                                              "• Your internet connection\n" +
                                              "• The API server status\n" +
                                              "• The API endpoint configuration";
                            }
                            ShowRetryButton = true;
                            IsLoading = false;
                            return;
                        }
                        catch (TaskCanceledException timeoutEx)
                        {
                            Serilog.Log.Error(timeoutEx, "Timeout during auto-login: {Message}", timeoutEx.Message);
                            ErrorMessage = "Connection timeout: The subscription server did not respond in time.\n\n" +
                                          "Please check your internet connection and try again.";
                            ShowRetryButton = true;
                            IsLoading = false;
                            return;
                        }
                        catch (Exception ex)
                        {
                            // The catch-all for the auto-login block. It logs the stack trace and
                            // shows the raw exception message to the user.
                            Serilog.Log.Error(ex, "Error during auto-login: {Message}\n{StackTrace}", ex.Message, ex.StackTrace);
                            ErrorMessage = "Error initializing subscription account:\n\n" +
                                          ex.Message + "\n\nPlease check your internet connection and try again.";
                            ShowRetryButton = true;
                            IsLoading = false;
                            return;
                        }
                    }
                    else
                    {
                        Serilog.Log.Warning("SubscriptionAccountService is not available for auto-login.");
                        ErrorMessage = "Subscription account service is not available.";
                        ShowRetryButton = true;
                        return; // Exit early - cannot proceed without service
                    }
                }
                else
                {
                    // Account exists - clear error message and hide retry button
                    ErrorMessage = string.Empty;
                    ShowRetryButton = false;
                }
                // From here on, account is known to be non-null: every null branch above either
                // returned or assigned a non-null value.
                Account = account;
                // A positive PlanId plus an available unit of work leads to a package lookup.
                // Otherwise the name stored on the account is used and the price stays "N/A".
                if (account.PlanId > 0 && _unitOfWork != null)
                {
                    var allPackages = await _unitOfWork.SubscriptionPackages.FindAsync(p => p.Id == account.PlanId);
                    // FindAsync may return several rows or none, and only the first match is used.
                    // No match falls through to the account's own plan name.
                    var planDetails = allPackages?.FirstOrDefault();
                    if (planDetails != null)
                    {
                        PlanName = planDetails.Name;
                        // Formats the price with an "N" prefix and the current culture's
                        // two-decimal number format. For example, Price 5000 with DurationDays 30
                        // gives "N5,000.00 / 30 days" under an English culture, and a duration of
                        // 0 leaves off the suffix.
                        PlanPrice = $"N{planDetails.Price:N2}";
                        if (planDetails.DurationDays > 0)
                        {
                            PlanPrice += $" / {planDetails.DurationDays} days";
                        }
                    }
                    else
                    {
                        PlanName = account.PlanName ?? "Unknown Plan";
                        PlanPrice = "N/A";
                    }
                }
                else
                {
                    PlanName = account.PlanName ?? "Unknown Plan";
                    PlanPrice = "N/A";
                }
                Status = account.Status ?? "unknown";
                // Lowercasing makes the comparison ignore case, so "Active" counts as active. A
                // null status makes the comparison false and gives the non-active color.
                StatusColor = account.Status?.ToLower() == "active" ? "#10B981" : "#EF4444";
                if (account.EndDate.HasValue)
                {
                    // Converts the stored time to local time before formatting it as the
                    // abbreviated month, two-digit day and four-digit year. A missing end date is
                    // shown as "Unlimited", not "N/A".
                    ExpiresDate = account.EndDate.Value.ToLocalTime().ToString("MMM dd, yyyy");
                }
                else
                {
                    ExpiresDate = "Unlimited";
                }
                InstitutionName = account.InstitutionName ?? "N/A";
                AccountId = account.AccountId ?? "N/A";
                Email = account.Email ?? "N/A";
                // Prefers the user registration date from the account. It falls back to CreatedAt
                // only when CreatedAt isn't the default DateTime, and otherwise shows "N/A",
                // logging which source was used.
                if (account.UserRegistrationDate.HasValue)
                {
                    RegistrationDate = account.UserRegistrationDate.Value.ToLocalTime().ToString("MMM dd, yyyy");
                    Serilog.Log.Information("Using UserRegistrationDate from API: {RegistrationDate} for account: {AccountId}", account.UserRegistrationDate.Value, account.AccountId);
                }
                else if (account.CreatedAt != default)
                {
                    // Fallback to CreatedAt if UserRegistrationDate is not available
                    RegistrationDate = account.CreatedAt.ToLocalTime().ToString("MMM dd, yyyy");
                    Serilog.Log.Warning("UserRegistrationDate is null. Falling back to CreatedAt: {CreatedAt} for account: {AccountId}", account.CreatedAt, account.AccountId);
                }
                else
                {
                    RegistrationDate = "N/A";
                    Serilog.Log.Warning("Both UserRegistrationDate and CreatedAt are null/unset for account: {AccountId}", account.AccountId);
                }
                // Load statistics
                if (_unitOfWork != null)
                {
                    // Loads every user and counts students in memory. The cost grows with the size
                    // of the Users table.
                    var allUsers = await _unitOfWork.Users.GetAllAsync();
                    StudentsCount = allUsers?.Count(u => u.Role == UserRole.Student) ?? 0;
                    var allExams = await _unitOfWork.Exams.GetAllAsync();
                    // Counts all exams and not only those of one user. A null result from the
                    // repository counts as 0.
                    TestsCount = allExams?.Count() ?? 0;
                    // Get limits from package
                    if (account.PlanId > 0)
                    {
                        // Reads the same package row again to get the limits. StudentsMax and
                        // TestsMax are only updated when a row is found.
                        var packages = await _unitOfWork.SubscriptionPackages.FindAsync(p => p.Id == account.PlanId);
                        var pkg = packages?.FirstOrDefault();
                        if (pkg != null)
                        {
                            // A null MaxStudents becomes 0, while a null MaxExams stays null. For
                            // example, 40 students against a null limit shows "40 / 0", and 12
                            // exams against a null limit shows "12 / Unlimited".
                            StudentsMax = pkg.MaxStudents ?? 0;
                            TestsMax = pkg.MaxExams;
                        }
                    }
                    // Update display properties after loading values
                    StudentsDisplay = $"{StudentsCount} / {StudentsMax}";
                    // Example: TestsCount 12 with TestsMax 50 gives "12 / 50". Both display
                    // strings are built only after the counts and limits above are set.
                    TestsDisplay = TestsMax.HasValue 
                        ? $"{TestsCount} / {TestsMax}" 
                        : $"{TestsCount} / Unlimited";
                }
                // A fixed placeholder, since no storage figure is computed here.
                StorageUsage = "0 GB / N/A";
                // Parse payment information
                LastPaymentAmount = account.LastPaymentAmount.HasValue 
                    ? $"N{account.LastPaymentAmount.Value:N2}" 
                    : "N/A";
                
                if (account.LastPaymentDate.HasValue)
                {
                    LastPaymentDate = account.LastPaymentDate.Value.ToLocalTime().ToString("MMM dd, yyyy");
                    // Built from the date that was just formatted, so both strings always agree.
                    PaidOnText = $"Paid on {LastPaymentDate}";
                }
                else
                {
                    LastPaymentDate = "N/A";
                    PaidOnText = string.Empty;
                }
                
                NextBillingDate = account.NextBillingDate.HasValue 
                    ? account.NextBillingDate.Value.ToLocalTime().ToString("MMM dd, yyyy") 
                    : "N/A";
                
                // PlanName and PaymentMethod are now set. The trial check on the next line depends
                // on both: it reads the view-model PlanName and the account's payment method.
                PaymentMethod = account.PaymentMethod ?? "N/A";
                
                // Explicitly detect trial account
                IsTrialAccount = IsFreeTrialAccount(account);
                
                // Refresh subscription status indicator when account is loaded
                try
                {
                    // Follows the chain from the current application to its main window and then
                    // to the window's DataContext. If any link has a different type, the status
                    // refresh is silently skipped.
                    if (System.Windows.Application.Current is App app)
                    {
                        if (app.MainWindow is MainWindow mainWindow)
                        {
                            // BeginInvoke queues the work and returns at once, so this load
                            // doesn't wait for the refresh. The async lambda runs as an async void
                            // delegate, so its own try/catch is the only thing that handles errors
                            // from the refresh.
                            if (mainWindow.DataContext is MainViewModel mainViewModel)
                            {
                                // Don't await - fire and forget to avoid blocking
                                _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(async () =>
                                {
                                    try
                                    {
                                        // Waits briefly before the main view model reads the
                                        // subscription status again. The refresh then runs after
                                        // this load has already finished.
                                        await Task.Delay(100); // Small delay to ensure account is fully saved
                                        await mainViewModel.LoadSubscriptionStatusAsync();
                                    }
                                    catch (Exception ex)
                                    {
                                        Serilog.Log.Warning(ex, "Failed to refresh subscription status after loading account: {Error}", ex.Message);
                                    }
                                }), DispatcherPriority.Normal);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only a failure to queue the refresh is caught here. A load that has already
                    // succeeded is not turned into an error.
                    Serilog.Log.Warning(ex, "Failed to schedule subscription status refresh: {Error}", ex.Message);
                }
            }
            catch (PostgresException pgEx) when (pgEx.SqlState == "42P01")
            {
                // SQLSTATE 42P01 is PostgreSQL's undefined-table code. The retry button stays
                // hidden because retrying can't help until the schema exists.
                Serilog.Log.Error(pgEx, "Subscription accounts table does not exist.");
                ErrorMessage = "Database error: Subscription accounts table does not exist. Please run the database migration.";
                ShowRetryButton = false; // Don't show retry for database errors
            }
            catch (Exception ex)
            {
                // Catches errors thrown after the recovery branches, such as failing repository
                // queries. It keeps an earlier message if one is already set and only adds a
                // generic one otherwise.
                Serilog.Log.Error(ex, "Error loading subscription account data: {Message}\nStackTrace: {StackTrace}", ex.Message, ex.StackTrace);
                
                // Don't overwrite error message if one was already set in the null handling above
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = $"Error loading account data: {ex.Message}\n\nPlease check the logs for more details.";
                    ShowRetryButton = true; // Show retry for unexpected errors
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, so IsLoading can't stay true
                // after a load ends.
                IsLoading = false;
                Serilog.Log.Debug("LoadAccountAsync completed. IsLoading={IsLoading}, HasError={HasError}", IsLoading, !string.IsNullOrEmpty(ErrorMessage));
            }
        }
        /// <summary>
        /// Treats an account as a trial either when its payment method is "trial", or when its
        /// email matches the fixed trial address and the displayed plan name is "Free Trial". Every
        /// comparison ignores case and surrounding whitespace.
        /// </summary>
        private bool IsFreeTrialAccount(SubscriptionAccount account)
        {
            if (account == null)
            {
                return false;
            }
            var email = (account.Email ?? string.Empty).Trim();
            var accountPlanName = (account.PlanName ?? string.Empty).Trim();
            // Uses the view-model PlanName, which may come from the package row, not the name
            // stored on the account. The account's plan name is used only if PlanName is null.
            var viewModelPlanName = (PlanName ?? accountPlanName).Trim();
            var paymentMethod = (account.PaymentMethod ?? string.Empty).Trim();
            var isTrialEmail = email.Equals("trial@teltedorcbt.local", StringComparison.OrdinalIgnoreCase);
            var isTrialPlan = viewModelPlanName.Equals("Free Trial", StringComparison.OrdinalIgnoreCase);
            var isTrialPayment = paymentMethod.Equals("trial", StringComparison.OrdinalIgnoreCase);
            // Example: payment method " Trial " alone gives true. The trial email with the plan
            // name "Basic" and a payment method of "card" gives false.
            return (isTrialEmail && isTrialPlan) || isTrialPayment;
        }
        /// <summary>
        /// The toolkit exposes this as RetryAutoLoginCommand. It forces a fresh auto-login and, on
        /// success, hands off to LoadAccountAsync for display, which can itself try auto-login
        /// again if the account is still missing.
        /// </summary>
        [RelayCommand]
        public async Task RetryAutoLoginAsync()
        {
            try
            {
                // Clears any earlier error and shows the loading state before the network call
                // begins.
                ErrorMessage = string.Empty;
                IsLoading = true;
                ShowRetryButton = false;
                Serilog.Log.Information("Retry auto-login button clicked. Starting auto-login attempt...");
                // Clear existing account to force re-login
                Account = null;
                if (_subscriptionAccountService != null)
                {
                    try
                    {
                        Serilog.Log.Information("Attempting auto-login with trial credentials...");
                        // Any failure here ends with its own message. Only a true result continues
                        // to reload the account.
                        bool loginSuccess = await _subscriptionAccountService.AutoLoginIfEmptyAsync();
                        if (loginSuccess)
                        {
                            Serilog.Log.Information("Auto-login successful. Reloading account...");
                            // LoadAccountAsync resets the error state and IsLoading itself, so
                            // this method returns at once after it.
                            await LoadAccountAsync(); // Reload to display account data
                            return; // Success - exit early
                        }
                        else
                        {
                            Serilog.Log.Warning("Auto-login failed. LoginAsync returned false.");
                            // The message names the login endpoint and the server so that the user
                            // can check the configuration.
                            ErrorMessage = "Failed to initialize subscription account.\n\n" +
                                          "The auto-login attempt returned false.\n\n" +
                                          "Possible causes:\n" +
                                          "• Invalid API endpoint or credentials (check appsettings.json)\n" +
                                          "• Server is down or unreachable\n" +
                                          "• Network connectivity issues\n" +
                                          "• API authentication failure\n\n" +
                                          "Please check:\n" +
                                          "• API endpoint: /api/login\n" +
                                          "• Trial credentials might be incorrect\n" +
                                          "• Server status: https://cbt.teltedor.example\n\n" +
                                          "Check application logs for more details.";
                            ShowRetryButton = true;
                            IsLoading = false;
                            return;
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        Serilog.Log.Error(httpEx, "HTTP error during retry auto-login: {Message}", httpEx.Message);
                        
                        // Check if it's an HTML error page (API returning HTML instead of JSON)
                        if (httpEx.Message.Contains("HTML"))
                        {
                            ErrorMessage = "API Error: The server returned an HTML error page instead of JSON.\n\n" +
                                          "This usually means:\n" +
                                          "• The API endpoint /api/login is incorrect or doesn't exist\n" +
                                          "• The server is returning an error page (404/500)\n" +
                                          "• The server requires authentication\n\n" +
                                          "Please check the API configuration in appsettings.json.\n\n" +
                                          "Error: " + httpEx.Message;
                        }
                        else
                        {
                            ErrorMessage = "Network error during auto-login: " + httpEx.Message + "\n\n" +
                                          "Please check:\n" +
                                          "• Your internet connection\n" +
                                          "• The API server status: https://cbt.teltedor.example\n" +
                                          "• The API endpoint configuration";
                        }
                        ShowRetryButton = true;
                        IsLoading = false;
                        return;
                    }
                    catch (TaskCanceledException timeoutEx)
                    {
                        // A timeout from the HTTP client arrives as TaskCanceledException. It gets
                        // its own message because this catch comes before the general one.
                        Serilog.Log.Error(timeoutEx, "Timeout during retry auto-login: {Message}", timeoutEx.Message);
                        ErrorMessage = "Connection timeout: The subscription server did not respond in time.\n\n" +
                                      "Please check your internet connection and try again.";
                        ShowRetryButton = true;
                        IsLoading = false;
                        return;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Error during retry auto-login: {Message}\n{StackTrace}", ex.Message, ex.StackTrace);
                        ErrorMessage = "Error retrying auto-login:\n\n" + ex.Message + "\n\n" +
                                      "Please check your internet connection and try again.\n\n" +
                                      "Check application logs for more details.";
                        ShowRetryButton = true;
                        IsLoading = false;
                        return;
                    }
                }
                // Reached only when the service is null, since each branch that uses the service
                // returns first.
                Serilog.Log.Warning("SubscriptionAccountService is not available for retry auto-login.");
                ErrorMessage = "Subscription account service is not available. Please restart the application.";
                ShowRetryButton = true;
                IsLoading = false;
            }
            catch (Exception ex)
            {
                // Covers errors outside the inner try, such as property-change handlers that
                // throw. It leaves the retry button on.
                Serilog.Log.Error(ex, "Unexpected error in RetryAutoLoginAsync: {Message}", ex.Message);
                ErrorMessage = "Unexpected error retrying auto-login: " + ex.Message;
                ShowRetryButton = true;
                IsLoading = false;
            }
        }
        /// <summary>
        /// Logs out through the service and then reloads the view. If the service then reports no
        /// current account, the reload goes down the auto-login path in LoadAccountAsync.
        /// </summary>
        [RelayCommand]
        public async Task LogoutAsync()
        {
            if (_subscriptionAccountService == null)
            {
                Serilog.Log.Warning("SubscriptionAccountService is not available.");
                return;
            }
            try
            {
                await _subscriptionAccountService.LogoutAsync();
                Serilog.Log.Information("Subscription account logged out successfully.");
                await LoadAccountAsync();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the view keeps showing the account data it had
                // before.
                Serilog.Log.Error(ex, "Error logging out subscription account");
            }
        }
        /// <summary>
        /// Builds the payment history view model from services resolved by the application's
        /// service provider. A service that isn't registered resolves to null and is passed on as
        /// null.
        /// </summary>
        [RelayCommand]
        private void ViewPaymentHistory()
        {
            try
            {
                // Without the application's own App type or its service provider, the command does
                // nothing and shows no message.
                if (System.Windows.Application.Current is not App app)
                {
                    return;
                }
                var serviceProvider = app.GetServiceProvider();
                if (serviceProvider == null)
                {
                    return;
                }
                var unitOfWork = serviceProvider.GetService(typeof(IUnitOfWork)) as IUnitOfWork;
                var subscriptionAccountService = serviceProvider.GetService(typeof(ISubscriptionAccountService)) as ISubscriptionAccountService;
                var toastService = serviceProvider.GetService(typeof(IToastService)) as IToastService;
                var paymentHistoryViewModel = new PaymentHistoryViewModel(
                    unitOfWork,
                    subscriptionAccountService,
                    toastService);
                var dialog = new PaymentHistoryDialog(paymentHistoryViewModel);

                var app2 = System.Windows.Application.Current;
                // Picks the active window other than the dialog itself as owner, or the main
                // window if none is active. The owner is set only when that window is visible,
                // because WPF doesn't accept a window that hasn't been shown as an owner.
                var activeOwner = app2?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive && w != dialog) 
                                  ?? app2?.MainWindow;
                
                if (activeOwner != null && activeOwner != dialog && activeOwner.IsVisible)
                {
                    dialog.Owner = activeOwner;
                }

                // ShowDialog blocks until the dialog closes, which makes the payment history
                // modal.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error opening payment history dialog");
                System.Windows.MessageBox.Show(
                    $"Error opening payment history: {ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Looks for the main view model in three places in turn: the typed MainWindow's ViewModel
        /// property, the main window's DataContext, and any open MainWindow instance. The first
        /// match wins.
        /// </summary>
        [RelayCommand]
        private void UpgradePlan()
        {
            try
            {
                MainViewModel? mainViewModel = null;
                
                // Try to get from MainWindow first
                var mainWindow = System.Windows.Application.Current?.MainWindow as CBT.Admin.Views.MainWindow;
                if (mainWindow?.ViewModel != null)
                {
                    mainViewModel = mainWindow.ViewModel;
                }
                // Try to get from MainWindow DataContext
                else if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel mainVM)
                {
                    mainViewModel = mainVM;
                }
                // Try to get from any open MainWindow
                else
                {
                    // This fallback covers the case where Application.MainWindow isn't the admin
                    // MainWindow. Only the first instance found is used.
                    var mainWindows = System.Windows.Application.Current?.Windows.OfType<CBT.Admin.Views.MainWindow>();
                    if (mainWindows != null)
                    {
                        var mainWin = mainWindows.FirstOrDefault();
                        if (mainWin?.ViewModel != null)
                        {
                            mainViewModel = mainWin.ViewModel;
                        }
                    }
                }

                // The null-conditional call skips navigation if the command hasn't been created,
                // but the success line is still logged.
                if (mainViewModel != null)
                {
                    // Navigate to Subscription Packages page using the command
                    mainViewModel.NavigateToSubscriptionPackagesCommand?.Execute(null);
                    Serilog.Log.Information("Successfully navigated to Subscription Packages page from Upgrade Plan button");
                }
                else
                {
                    Serilog.Log.Warning("Could not find MainViewModel to navigate to Subscription Packages page");
                    // Shown only when none of the three lookups found a view model.
                    System.Windows.MessageBox.Show(
                        "Could not navigate to Subscription Packages page.\n\n" +
                        "Please try navigating from the menu.",
                        "Navigation Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error navigating to subscription packages");
                System.Windows.MessageBox.Show(
                    $"Error navigating to subscription packages: {ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
