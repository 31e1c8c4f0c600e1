/*
 * Starts the admin desktop application. It shows a splash window with progress, sets up file
 * logging with fallback folders, loads the required appsettings.json and checks PostgreSQL with
 * rounds of retries, where the user chooses to retry or exit. It then applies migrations and
 * registers every service, view model and window in a container kept in _serviceProvider. Before
 * opening the login window it makes sure a subscription account row exists, using a timed
 * auto-login. A handler on the login view model's LoginSuccessful event stores the user, opens the
 * main window, starts expiration monitoring and closes the login window, while ShutdownMode is
 * switched so closing the login window does not end the process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CBT.Data;
using CBT.Data.UnitOfWork;
using CBT.Admin.Services;
using CBT.Admin.ViewModels;
using CBT.Admin.Views;
using CBT.Admin.Server;
using CBT.Admin.Server.Services;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace CBT.Admin;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until BuildServiceProvider runs near the end of OnStartup, and stays null if startup
    /// throws before that point; GetServiceProvider and the login handler both read it.
    /// </summary>
    private IServiceProvider? _serviceProvider;

    /// <summary>
    /// Because this is async void, WPF does not wait for it: at each await, control goes back to
    /// the dispatcher and the remaining steps resume later on the UI thread. Exceptions inside the
    /// big try block are handled by its catch, which shuts the application down with exit code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Runs the base startup first, which raises the Startup event, before any of the custom
        // initialization below.
        base.OnStartup(e);

        // Show splash window IMMEDIATELY - before any initialization
        var splashWindow = new Views.SplashWindow();
        // The splash is created before logging, configuration or the database so the user sees
        // progress at once; this same instance is passed to the connection helper and is closed on
        // every exit path below.
        splashWindow.Show();
        
        // Update progress as we go
        splashWindow.UpdateProgress(5, "Starting application...");
        
        // Small delay to ensure splash is visible
        await Task.Delay(100);

        // Add exception handling FIRST - right from the start
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            // Only reports the failure; an AppDomain unhandled exception still ends the process,
            // so the splash fade-out is merely started here and not awaited.
            MessageBox.Show(
                $"Fatal Error: {((Exception)args.ExceptionObject).Message}\n\n{((Exception)args.ExceptionObject).StackTrace}", 
                "Application Error", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
            splashWindow?.CloseWithFadeOutAsync();
        };
        
        // Also add dispatcher exception handler
        this.DispatcherUnhandledException += (s, args) =>
        {
            // Setting Handled to true keeps UI-thread exceptions from terminating the application,
            // so startup can carry on with the splash still open.
            MessageBox.Show(
                $"Error: {args.Exception.Message}\n\n{args.Exception.StackTrace}", 
                "Application Error", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
            // Don't close splash here - let it continue
            args.Handled = true;
        };

        // Everything from logging setup through showing the login window sits in this try; any
        // exception not caught by an inner block falls to the catch at the end, which writes an
        // error file, shows a message and shuts down with code 1.
        try
        {
            splashWindow.UpdateProgress(10, "Initializing logging...");
            
            // Initialize Serilog - use LocalAppData so logs are always visible (C:\Users\<User>\AppData\Local\...)
            string logFilePath;
            try
            {
                // The first choice for logs is a folder under the user's LocalApplicationData; if
                // finding or creating it throws, the temp folder is tried next, then a logs folder
                // beside the executable.
                var localAppData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelteDor", "CBT Admin", "logs");
                if (!System.IO.Directory.Exists(localAppData))
                    System.IO.Directory.CreateDirectory(localAppData);
                logFilePath = System.IO.Path.Combine(localAppData, "admin-app-.log");
            }
            catch
            {
                // Fallback to temp if LocalAppData fails
                try
                {
                    // Second tier, reached only when the LocalApplicationData path could not be
                    // built or created.
                    var tempLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelteDor-CBT-Admin-logs");
                    if (!System.IO.Directory.Exists(tempLogPath))
                        System.IO.Directory.CreateDirectory(tempLogPath);
                    logFilePath = System.IO.Path.Combine(tempLogPath, "admin-app-.log");
                }
                catch
                {
                    // Last resort: use application directory
                    var appLogPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                    if (!System.IO.Directory.Exists(appLogPath))
                    {
                        // Here a failed folder creation is swallowed, so logFilePath is still
                        // assigned and Serilog is configured even if the folder does not exist.
                        try { System.IO.Directory.CreateDirectory(appLogPath); } catch { }
                    }
                    // The trailing dash matters: with daily rolling, Serilog inserts the date
                    // after it, giving names like admin-app-yyyyMMdd.log.
                    logFilePath = System.IO.Path.Combine(appLogPath, "admin-app-.log");
                }
            }
            
            // Configure Serilog
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    path: logFilePath,
                    rollingInterval: Serilog.RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB max per file
                    rollOnFileSizeLimit: false,
                    shared: false,
                    retainedFileCountLimit: 31) // Keep 31 days of logs
                .CreateLogger();
            
            // The logger above keeps Information and higher, starts a new file each day and keeps
            // 31 files. Because rollOnFileSizeLimit is false, once a day's file reaches 1 GB
            // further events are dropped until the next day's file.
            Log.Information("Logging initialized. Log file: {LogFilePath}", logFilePath);
        
            // appsettings.json is not optional, so a missing file throws here and lands in the
            // outer catch; reloadOnChange lets IConfiguration consumers see edits made while the
            // app runs.
            splashWindow.UpdateProgress(20, "Loading configuration...");
            // Load configuration
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            // Nothing connects yet at this step; the services registered next only describe how to
            // build objects once the container exists.
            splashWindow.UpdateProgress(30, "Connecting to database...");
            // Setup DI - with error handling
            var services = new ServiceCollection();

            // Configuration
            services.AddSingleton<IConfiguration>(configuration);

            // Logging
            services.AddLogging(builder =>
            {
                // Routes ILogger<T> from Microsoft.Extensions.Logging into Serilog, which is why
                // Log.Logger has to be configured above before any service logs through ILogger.
                builder.AddSerilog();
            });

            // Database
            var connectionString = configuration.GetConnectionString("DefaultConnection");
            // Transient lifetime means each resolution of CbtDbContext gives a new context, so
            // every IUnitOfWork built below owns its own. connectionString is whatever the
            // DefaultConnection entry holds and is not checked here.
            services.AddDbContext<CbtDbContext>(options =>
                options.UseNpgsql(connectionString)
                      .EnableSensitiveDataLogging(false), // Disable for production
                ServiceLifetime.Transient); // Create new instance per operation - prevents concurrent access issues

            // Test database connection before continuing
            splashWindow.UpdateProgress(40, "Connecting to database...");
            // First automatic round: 3 attempts with 2 seconds between failures, and isRetry false
            // so the splash shows "Connecting" rather than retry counters.
            var (connectionSuccess, lastErrorMessage, lastErrorDetails) = await TestDatabaseConnectionWithRetryAsync(splashWindow, connectionString!, 3, 2, false);

            // On failure the user gets at most two manual retry rounds of 3 attempts each: error
            // screen, retry, error screen, retry, then a final error, a message box and shutdown.
            if (!connectionSuccess)
            {
                Log.Error("Database connection failed after all retry attempts. Error: " + lastErrorMessage);

                // The details text starts with the connection string after MaskConnectionString,
                // so a Password value is shown as *** on the splash.
                var connectionErrorDetails = "Connection String: " + MaskConnectionString(connectionString) + "\n\n";
                if (!string.IsNullOrWhiteSpace(lastErrorMessage))
                    connectionErrorDetails += "Error: " + lastErrorMessage + "\n\n";
                connectionErrorDetails += "Possible causes:\n• PostgreSQL service is not running\n• Database credentials are incorrect\n• Firewall is blocking the connection\n• Network connectivity issues\n• Database server is not accessible\n\n";
                if (!string.IsNullOrWhiteSpace(lastErrorDetails))
                    connectionErrorDetails += "Technical Details:\n" + lastErrorDetails;

                // The error stays on the splash window; the loop below waits until one of its
                // Retry or Exit events fires.
                splashWindow.ShowError("Failed to connect to the database. Please check your database connection and try again.", connectionErrorDetails, 3, 3);

                // Wait for the user to choose retry or exit
                bool retryRequested = false;
                bool exitRequested = false;
                // These lambdas capture the two local flags and stay attached, so the same
                // handlers also serve the second wait after the flags are reset further down.
                splashWindow.RetryRequested += (s, args) => retryRequested = true;
                splashWindow.ExitRequested += (s, args) => exitRequested = true;

                // Polling with an awaited 100 ms delay yields the UI thread between checks, so the
                // splash stays responsive and its buttons can raise the events that end this loop.
                while (!retryRequested && !exitRequested)
                {
                    await Task.Delay(100);
                }

                if (exitRequested)
                {
                    Log.Information("User chose to exit application due to database connection failure.");
                    await splashWindow.CloseWithFadeOutAsync();
                    // Exit code 1 marks a failed start; the return is needed because OnStartup
                    // would otherwise go on to migrations with no database.
                    Shutdown(1);
                    return;
                }

                splashWindow.HideError();
                splashWindow.UpdateProgress(40, "Retrying database connection...");
                // isRetry true makes the helper also call UpdateRetryAttempt, so the splash shows
                // "Attempt n of 3" counters for this round.
                var retryResult = await TestDatabaseConnectionWithRetryAsync(splashWindow, connectionString!, 3, 2, true);
                connectionSuccess = retryResult.success;
                // The last error is replaced only on failure; on success the values are not used
                // again.
                if (!retryResult.success)
                {
                    lastErrorMessage = retryResult.errorMessage;
                    lastErrorDetails = retryResult.errorDetails;
                }

                if (!connectionSuccess)
                {
                    var retryErrorDetails = "Connection String: " + MaskConnectionString(connectionString) + "\n\n";
                    if (!string.IsNullOrWhiteSpace(lastErrorMessage))
                        retryErrorDetails += "Error: " + lastErrorMessage + "\n\n";
                    retryErrorDetails += "Retry failed. Please check:\n• PostgreSQL service is running\n• Database credentials in appsettings.json\n• Firewall settings\n• Network connectivity\n\n";
                    if (!string.IsNullOrWhiteSpace(lastErrorDetails))
                        retryErrorDetails += "Technical Details:\n" + lastErrorDetails;

                    // Second error screen; any further failure after this point is treated as
                    // final.
                    splashWindow.ShowError("Retry failed. Database connection is still unavailable. Please check your database settings.", retryErrorDetails, 0, 3);

                    // Reset so the wait below needs a fresh button click; the handlers attached
                    // earlier set these same locals again.
                    retryRequested = false;
                    exitRequested = false;

                    while (!retryRequested && !exitRequested)
                    {
                        await Task.Delay(100);
                    }

                    if (exitRequested)
                    {
                        Log.Information("User chose to exit application after retry failure.");
                        await splashWindow.CloseWithFadeOutAsync();
                        Shutdown(1);
                        return;
                    }

                    splashWindow.HideError();
                    // Last round. If it also fails there is no retry option, only the message box
                    // and shutdown below.
                    var finalResult = await TestDatabaseConnectionWithRetryAsync(splashWindow, connectionString!, 3, 2, true);
                    connectionSuccess = finalResult.success;
                    if (!finalResult.success)
                    {
                        lastErrorMessage = finalResult.errorMessage;
                        lastErrorDetails = finalResult.errorDetails;
                    }

                    if (!connectionSuccess)
                    {
                        Log.Error("Database connection failed after manual retries. Error: " + lastErrorMessage);

                        var finalErrorDetails = "Connection String: " + MaskConnectionString(connectionString) + "\n\n";
                        if (!string.IsNullOrWhiteSpace(lastErrorMessage))
                            finalErrorDetails += "Error: " + lastErrorMessage + "\n\n";
                        finalErrorDetails += "All retry attempts failed. Please check your database configuration.\n\n";
                        if (!string.IsNullOrWhiteSpace(lastErrorDetails))
                            finalErrorDetails += "Technical Details:\n" + lastErrorDetails;

                        splashWindow.ShowError("Unable to connect to database. Application cannot continue without database access. Please check your database configuration and restart the application.", finalErrorDetails, 0, 3);
                        // A one-second pause lets the final error render on the splash before the
                        // modal message box blocks the UI thread.
                        await Task.Delay(1000);

                        MessageBox.Show(
                            "Database connection failed.\n\nThe application cannot continue without database access.\n\nPlease ensure:\n• PostgreSQL is installed and running\n• Database credentials in appsettings.json are correct\n• No firewall is blocking the connection\n\nCheck the application logs for more details.",
                            "Database Connection Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        await splashWindow.CloseWithFadeOutAsync();
                        Shutdown(1);
                        return;
                    }
                }
            }

            // Apply database migrations
            splashWindow.UpdateProgress(45, "Applying database migrations...");
            try
            {
                // A separate context is built straight from options because the container does not
                // exist yet; the using declaration disposes it when the try block ends.
                using var migrationContext = new CbtDbContext(new DbContextOptionsBuilder<CbtDbContext>()
                    .UseNpgsql(connectionString)
                    .Options);
                // Migrate applies any pending EF Core migrations and creates the database if it is
                // missing, so the schema matches the model before any service queries it.
                migrationContext.Database.Migrate();
                Log.Information("Database migrations applied successfully");
                splashWindow.UpdateProgress(50, "Database migrations completed");
            }
            catch (Exception ex)
            {
                // A migration failure is only logged; startup continues, so later queries may fail
                // if the schema is behind.
                Log.Error(ex, "Failed to apply database migrations: {Message}", ex.Message);
                splashWindow.UpdateProgress(50, "Database migrations warning...");
            }

            splashWindow.UpdateProgress(60, "Initializing services...");

            // Server services
            services.AddTransient<IAuthenticationService, AuthenticationService>();
            // Transient, so every consumer that resolves these gets its own instance.
            services.AddTransient<IExamService, ExamService>();
            services.AddTransient<IDeviceService, DeviceService>();

            // Application services
            services.AddSingleton<IUserContextService, UserContextService>();
            // Singletons share one instance across the whole app, so state such as toasts and
            // realtime connections is common to every view model that receives them.
            services.AddSingleton<IToastService, ToastService>();
            services.AddSingleton<IAdminRealtimeService, AdminRealtimeService>();

            // This first account-service registration is removed further down before the container
            // is built, so only the later registration is ever used.
            services.AddSingleton<ISubscriptionAccountService>(sp => new SubscriptionAccountService(
                null,
                sp.GetRequiredService<IConfiguration>(),
                null,
                sp,
                null));

            // Repository Pattern - Transient per operation
            // Service Layer must create separate UnitOfWork instances for concurrent operations
            // Each UnitOfWork instance has its own DbContext to prevent concurrent access issues
            services.AddTransient<IUnitOfWork>(sp =>
            {
                // Because CbtDbContext is transient, this call creates a new context for each
                // IUnitOfWork that is resolved.
                var context = sp.GetRequiredService<CbtDbContext>();
                // Resolve candidate limit validator if available (optional)
                CBT.Shared.Services.ICandidateLimitValidator? candidateLimitValidator = 
                    sp.GetService<CBT.Admin.Services.ISubscriptionAccountService>() as CBT.Shared.Services.ICandidateLimitValidator;
                // Create audit log service instance for UnitOfWork
                var auditLogServiceForUnitOfWork = new CBT.Admin.Services.AuditLogService(null, sp);
                // GetService returns null when nothing is registered, and the as cast gives null
                // when the account service does not implement ICandidateLimitValidator; in either
                // case UnitOfWork gets null. Each unit of work also gets its own AuditLogService.
                return new UnitOfWork(context, candidateLimitValidator, auditLogServiceForUnitOfWork);
            });

            // Services (new architecture - Admin uses its own services)
            // Audit Log Service - Transient
            services.AddTransient<CBT.Shared.Services.IAuditLogService>(sp => new CBT.Admin.Services.AuditLogService(null, sp));
            
            // Subscription Status Service - Singleton (shared status across app)
            // This is kept as a singleton for status checks, but uses UnitOfWork for data access
            services.AddSingleton<ISubscriptionStatusService>(sp => new SubscriptionStatusService(
                sp.GetService<IUnitOfWork>(),
                sp));
            
            // Subscription Expiration Monitor Service - Singleton (monitors subscription expiration)
            services.AddSingleton<ISubscriptionExpirationMonitorService>(sp => new SubscriptionExpirationMonitorService(
                sp.GetRequiredService<ISubscriptionStatusService>(),
                sp.GetService<IUnitOfWork>(),
                sp.GetService<IToastService>()));
            
            // System Settings Service
            services.AddTransient<ISystemSettingsService>(sp => new SystemSettingsService(null, sp));
            
            // Settings Changed Service - Singleton (event-driven refresh coordination)
            services.AddSingleton<ISettingsChangedService, SettingsChangedService>();

            // Add all remaining services using pure dependency injection
            // Remove existing registration if it exists
            var existingSubscriptionAccountServiceDescriptor = services.FirstOrDefault(s => s.ServiceType == typeof(ISubscriptionAccountService));
            // Looks up the earlier ISubscriptionAccountService descriptor and removes it, so the
            // singleton added next, which also receives an IAuditLogService, is the one the
            // container builds.
            if (existingSubscriptionAccountServiceDescriptor != null)
            {
                services.Remove(existingSubscriptionAccountServiceDescriptor);
            }
            // Subscription Account Service - Singleton (persistent state)
            services.AddSingleton<ISubscriptionAccountService>(sp => new SubscriptionAccountService(
                null,
                sp.GetRequiredService<IConfiguration>(),
                null,
                sp,
                sp.GetService<CBT.Shared.Services.IAuditLogService>()));
        
            // A singleton factory that resolves a transient IUnitOfWork keeps that one unit of
            // work, and its DbContext, for the life of the app; the same holds for every singleton
            // below that takes IUnitOfWork.
            services.AddSingleton<ISubscriptionPackageSyncService>(sp => new SubscriptionPackageSyncService(
                sp.GetService<IUnitOfWork>(),
                sp.GetRequiredService<IConfiguration>(),
                null,
                sp.GetService<ILogger<SubscriptionPackageSyncService>>()));
            
            // UrlConfigurationService is registered by its concrete type, which is how
            // UpdateService's factory below resolves it.
            services.AddSingleton<UrlConfigurationService>(sp => new UrlConfigurationService(
                sp.GetRequiredService<IConfiguration>()));
            
            // These file, template and backup services depend only on configuration and the shared
            // toast service.
            services.AddSingleton<IFileDistributionService>(sp => new FileDistributionService(
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<IToastService>()));
            
            services.AddSingleton<ITemplateService>(sp => new TemplateService(
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<IToastService>()));
            
            services.AddSingleton<IDatabaseBackupService>(sp => new DatabaseBackupService(
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<IToastService>()));
            
            services.AddSingleton<IDatabaseCleanupService>(sp => new DatabaseCleanupService(
                sp.GetService<IUnitOfWork>(),
                sp.GetRequiredService<IToastService>()));
            
            // Uses the concrete UrlConfigurationService singleton registered above, so both share
            // one instance.
            services.AddSingleton<IUpdateService>(sp => new UpdateService(
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<IToastService>(),
                sp.GetRequiredService<UrlConfigurationService>()));

            // Server
            var serverUrl = configuration["ServerSettings:Url"] ?? "http://0.0.0.0:8000";
            // Falls back to port 8000 on all interfaces when ServerSettings:Url is absent. The
            // host is created only when something first resolves it; this method never does.
            services.AddSingleton(sp => new ServerHost(serverUrl, connectionString!));

            // ViewModels
            services.AddSingleton<LoginViewModel>();
            // View models are singletons, so navigating back to a page reuses the same instance
            // and its loaded state.
            services.AddSingleton<MainViewModel>();
            // GetRequiredService throws if the dependency is missing, while GetService hands the
            // constructor null; the mix shows which dependencies each view model can run without.
            services.AddSingleton<DashboardViewModel>(sp => new DashboardViewModel(
                sp.GetRequiredService<IUnitOfWork>(),
                sp.GetRequiredService<IAdminRealtimeService>(),
                sp.GetService<ISubscriptionAccountService>(),
                sp.GetService<ISystemSettingsService>(),
                sp.GetService<ISettingsChangedService>()));
            services.AddSingleton<ExamManagementViewModel>(sp => new ExamManagementViewModel(
                sp.GetRequiredService<IUnitOfWork>(),
                sp.GetService<IToastService>(),
                sp.GetService<IUserContextService>()));
            // Like the other view models given IUnitOfWork, this one keeps a single unit of work
            // for the app's lifetime because it is a singleton.
            services.AddSingleton<UserManagementViewModel>(sp => new UserManagementViewModel(
                sp.GetRequiredService<IUnitOfWork>()));
            services.AddSingleton<StaffManagementViewModel>(sp => new StaffManagementViewModel(
                sp.GetRequiredService<IUnitOfWork>(),
                sp.GetService<IUserContextService>()));
            services.AddSingleton<MonitoringViewModel>(sp => new MonitoringViewModel(
                sp.GetRequiredService<IUnitOfWork>(),
                sp.GetRequiredService<IExamService>(),
                sp.GetRequiredService<IAdminRealtimeService>()));
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<ContentViewModel>();
            services.AddSingleton<TestManageViewModel>(sp => new TestManageViewModel(
                sp.GetRequiredService<IUnitOfWork>(),
                sp.GetService<IToastService>(),
                sp.GetService<IUserContextService>()));
            // Both dependencies come through GetService, so this view model may receive null for
            // either.
            services.AddSingleton<TestResultViewModel>(sp => new TestResultViewModel(
                sp.GetService<IUnitOfWork>(),
                sp.GetService<IToastService>()));
            services.AddSingleton<TestSettingsViewModel>();
            
            // Scorecard ViewModels
            services.AddSingleton<ScorecardManageViewModel>();
            services.AddSingleton<ScorecardResultViewModel>();
            services.AddSingleton<ScorecardSettingsViewModel>();
            
            // Virtual Class ViewModels
            services.AddSingleton<VirtualClassManageViewModel>();
            
            services.AddSingleton<SubscriptionPackagesViewModel>(sp => new SubscriptionPackagesViewModel(
                sp.GetRequiredService<IUnitOfWork>(),
                sp.GetRequiredService<ISubscriptionPackageSyncService>(),
                sp.GetService<IToastService>(),
                sp.GetService<ISubscriptionAccountService>()));
            services.AddSingleton<SubscriptionAccountViewModel>(sp => new SubscriptionAccountViewModel(
                sp.GetService<IUnitOfWork>(),
                sp.GetService<ISubscriptionAccountService>()));
            // Transient, unlike the other view models, so each SubscriptionLoginRequiredWindow
            // gets a fresh view model.
            services.AddTransient<SubscriptionLoginRequiredViewModel>(sp => new SubscriptionLoginRequiredViewModel(
                sp.GetService<ISubscriptionAccountService>()));
            services.AddSingleton<SettingsServerViewModel>(sp => new SettingsServerViewModel(
                sp.GetRequiredService<IUnitOfWork>(),
                sp.GetService<ISubscriptionAccountService>(),
                sp.GetService<ISystemSettingsService>(),
                sp.GetService<ISettingsChangedService>(),
                sp.GetService<IToastService>(),
                sp.GetService<IUserContextService>()));
            services.AddSingleton<SettingsSMSViewModel>(sp => new SettingsSMSViewModel(
                sp.GetService<ISystemSettingsService>(),
                sp.GetService<IToastService>(),
                sp.GetService<IUserContextService>()));
            services.AddSingleton<SettingsHelpViewModel>();

            // Windows
            services.AddTransient<LoginWindow>();
            services.AddTransient<MainWindow>();
            // Windows are transient: each resolution creates a new window, which matters because a
            // closed WPF window cannot be shown again.
            services.AddTransient<SubscriptionLoginRequiredWindow>(sp => new SubscriptionLoginRequiredWindow(
                sp.GetRequiredService<SubscriptionLoginRequiredViewModel>()));

            splashWindow.UpdateProgress(80, "Building service container...");
            // All registrations must be done before this call; services added to the collection
            // afterwards would not be seen by this provider.
            _serviceProvider = services.BuildServiceProvider();

            Log.Information("CBT Admin Application started");
            
            // Initialize remaining services quickly
            splashWindow.UpdateProgress(90, "Initializing application...");
            
            // Check subscription account status
            splashWindow.UpdateProgress(92, "Checking subscription account...");
            // The subscription check is non-critical: the catch at the end only logs a warning,
            // and startup continues either way.
            try
            {
                var subscriptionAccountService = _serviceProvider.GetRequiredService<ISubscriptionAccountService>();
                var unitOfWork = _serviceProvider.GetRequiredService<IUnitOfWork>();
                // Reads the account table through a unit of work resolved from the container; an
                // empty or null result starts the auto-login path.
                var accounts = await unitOfWork.SubscriptionAccounts.GetAllAsync();
                
                if (accounts == null || !accounts.Any())
                {
                    Log.Information("Subscription account table is empty. Attempting auto-login (non-blocking)...");
                    splashWindow.UpdateProgress(94, "Initializing subscription account...");
                    
                    bool autoLoginSuccess = false;
                    try
                    {
                        // Attempt auto-login with 45 second timeout
                        // Create a task that will call AutoLoginIfEmptyAsync
                        var autoLoginTask = subscriptionAccountService.AutoLoginIfEmptyAsync();
                        // WhenAny races the auto-login against a 45-second delay but does not
                        // cancel the login, so on timeout it may still finish in the background.
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(45));
                        
                        // Wait for either auto-login to complete or timeout
                        var completedTask = await Task.WhenAny(autoLoginTask, timeoutTask);
                        
                        // If the login task finished first, awaiting it again yields its result at
                        // once, or rethrows its exception into the catch below.
                        if (completedTask == autoLoginTask)
                        {
                            // Auto-login completed within timeout
                            autoLoginSuccess = await autoLoginTask;
                        }
                        else
                        {
                            // Timeout occurred - log warning but continue
                            Log.Warning("Auto-login timed out after 45 seconds. Checking if local trial account was created...");
                            
                            // Even on timeout, check if account was created (AutoLoginIfEmptyAsync might still be running)
                            var accountsAfterTimeout = await unitOfWork.SubscriptionAccounts.GetAllAsync();
                            // After a timeout, success is judged only by whether the table now has
                            // a row, since the still-running login may already have written one.
                            autoLoginSuccess = accountsAfterTimeout != null && accountsAfterTimeout.Any();
                            
                            if (autoLoginSuccess)
                            {
                                Log.Information("Subscription account was created despite timeout.");
                            }
                            else
                            {
                                Log.Warning("No subscription account found after timeout. Will attempt to create local trial account on first access.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Even after an exception the table is checked again, because the account
                        // may have been saved before the failure.
                        Log.Error(ex, "Error during auto-login attempt: {Message}", ex.Message);
                        
                        // Check whether the account was created before the error
                        var accountsAfterError = await unitOfWork.SubscriptionAccounts.GetAllAsync();
                        autoLoginSuccess = accountsAfterError != null && accountsAfterError.Any();
                        
                        if (autoLoginSuccess)
                        {
                            Log.Information("Subscription account exists despite auto-login error.");
                        }
                        else
                        {
                            Log.Warning("No subscription account found after error. Will be created on next access.");
                        }
                    }
                    
                    // Second chance: if no row exists yet, auto-login is called once more after a
                    // 2-second pause; whatever happens, startup continues.
                    if (!autoLoginSuccess)
                    {
                        Log.Warning("Auto-login did not complete successfully. Checking if local trial account exists...");
                        var accountsCheck = await unitOfWork.SubscriptionAccounts.GetAllAsync();
                        if (accountsCheck == null || !accountsCheck.Any())
                        {
                            Log.Warning("No subscription account found after auto-login failure. Attempting direct local trial account creation...");
                            
                            // Try one more time to create local trial account directly (without server login fallback)
                            // This ensures the account gets created even if login fails
                            try
                            {
                                // Give it one more attempt
                                await Task.Delay(2000); // Wait 2 seconds
                                // This repeats the same AutoLoginIfEmptyAsync call without a
                                // timeout, so startup waits as long as this call takes.
                                var retrySuccess = await subscriptionAccountService.AutoLoginIfEmptyAsync();
                                
                                if (retrySuccess)
                                {
                                    Log.Information("Local trial account created successfully on retry.");
                                }
                                else
                                {
                                    // Even if retry returns false, check one more time if account was created
                                    var finalCheck = await unitOfWork.SubscriptionAccounts.GetAllAsync();
                                    // A false return is double-checked against the table, since
                                    // the result and the stored state can differ.
                                    if (finalCheck == null || !finalCheck.Any())
                                    {
                                        Log.Error("Failed to create local trial account after retry. Account will need to be created manually or via API login.");
                                    }
                                    else
                                    {
                                        Log.Information("Local trial account was created despite retry returning false.");
                                    }
                                }
                            }
                            catch (Exception retryEx)
                            {
                                Log.Error(retryEx, "Error attempting direct local trial account creation: {Message}", retryEx.Message);
                            }
                        }
                        else
                        {
                            Log.Information("Subscription account exists despite auto-login failure.");
                        }
                        
                        // Continue anyway - login will handle account setup or account will be created on first access
                        Log.Warning("Auto-login did not complete successfully. Application will continue - subscription account should be available.");
                    }
                    else
                    {
                        Log.Information("Auto-login successful. Subscription account initialized.");
                    }
                }
                else
                {
                    Log.Information("Subscription account already exists. Skipping auto-login.");
                }
            }
            catch (Exception ex)
            {
                // Covers failures such as the container or the first table read throwing; the app
                // still goes on to the login window.
                Log.Warning(ex, "Non-critical error checking subscription account status: {Message}. Application will continue.", ex.Message);
                // Continue anyway - not critical for startup
            }

            // Set shutdown mode to explicit BEFORE showing login window
            // This prevents premature shutdown when login window closes
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            
            // At this point ShutdownMode is OnExplicitShutdown, so the closing splash and later
            // the closing login window cannot end the application on their own.
            splashWindow.UpdateProgress(96, "Preparing login interface...");
            
            // LoginViewModel is a singleton, so if the window's DataContext is not set, this
            // resolved instance is the one subscribed to as a fallback.
            var loginViewModel = _serviceProvider.GetRequiredService<LoginViewModel>();
            // A new LoginWindow from the container; only the instance captured here is closed
            // after a successful login.
            var loginWindow = _serviceProvider.GetRequiredService<LoginWindow>();

        // Subscribe on the view model the login window actually uses
        (loginWindow.DataContext as LoginViewModel ?? loginViewModel).LoginSuccessful += (user, token) =>
        {
            // Stores the user, then switches windows on the UI thread: the main window is shown
            // first, shutdown mode is restored, and only then is the login window closed, so the
            // app always has an open window.
            try
            {
                Log.Information("LoginSuccessful event received for user: {Username}", user.Username);
                
                // Store user (token will be used to make API calls to Server)
                var userContext = _serviceProvider.GetRequiredService<IUserContextService>();
                // The user and token are stored before MainWindow is resolved, so the main window
                // and the view models it pulls in can read the signed-in user.
                userContext.SetUser(user, token);

                Log.Information("User context stored, creating MainWindow...");
                
                // Invoke runs the block on the UI thread and waits for it; if the event is already
                // raised on the UI thread, the block runs inline.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        Log.Information("Creating MainWindow instance...");
                        // Create and show main window FIRST, then close login
                        var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
                        
                        Log.Information("MainWindow instance created, showing window...");
                        // Showing the main window before closing the login window means there is
                        // always an open window when shutdown mode changes.
                        mainWindow.Show();
                        // Sets Application.MainWindow so WPF treats this as the app's main window.
                        MainWindow = mainWindow;
                        
                        Log.Information("MainWindow.Show() called successfully");
                        
                        // Start subscription expiration monitoring
                        try
                        {
                            var expirationMonitor = _serviceProvider.GetService<ISubscriptionExpirationMonitorService>();
                            // Expiration monitoring starts only after a successful login; a
                            // missing registration yields null and the call is skipped.
                            expirationMonitor?.Start();
                            Log.Information("Subscription expiration monitor service started");
                        }
                        catch (Exception monitorEx)
                        {
                            Log.Warning(monitorEx, "Failed to start subscription expiration monitor service");
                            // Non-critical, continue
                        }
                        
                        // Change shutdown mode back to normal AFTER main window is shown
                        this.ShutdownMode = ShutdownMode.OnLastWindowClose;
                        
                        Log.Information("ShutdownMode changed to OnLastWindowClose");
                        
                        // Now close login window LAST
                        try
                        {
                            // With OnLastWindowClose now active and the main window open, closing
                            // the login window does not end the process.
                            Log.Information("Closing login window...");
                            loginWindow.Close();
                            Log.Information("Login window closed");
                        }
                        catch (Exception closeEx)
                        {
                            // If Close throws, a second attempt is queued at Background priority
                            // so it runs after pending UI work, and any failure there is ignored.
                            Log.Error(closeEx, "Error closing login window");
                            // Try to close it from the UI thread
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try { loginWindow.Close(); } catch { }
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors while building or showing the main window are reported here; the
                        // login window stays open, so the user is not left without a window.
                        Log.Error(ex, "Error in UI thread when opening MainWindow");
                        MessageBox.Show(
                            $"Error opening main application: {ex.Message}\n\nStack: {ex.StackTrace}", 
                            "Error", 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures outside the UI block, such as resolving IUserContextService;
                // exceptions inside Invoke are already handled by the inner catch.
                Log.Error(ex, "Error opening main window after login");
                MessageBox.Show($"Error opening main application: {ex.Message}\n\nInner: {ex.InnerException?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };

            splashWindow.UpdateProgress(98, "Finalizing initialization...");
            // A short pause so "Finalizing" and then "Ready!" are visible before the splash fades.
            await Task.Delay(300);

            // Close splash window and show login window
            splashWindow.UpdateProgress(100, "Ready!");
            // The splash fade is awaited before the login window appears, so the two windows never
            // show together.
            await splashWindow.CloseWithFadeOutAsync();
            
            // Show is non-modal, so OnStartup ends here; the app keeps running because
            // ShutdownMode is still OnExplicitShutdown.
            loginWindow.Show();
        }
        catch (Exception ex)
        {
            // Close splash window if it's still open
            try
            {
                // Closing the splash may itself fail, for example if it is already closed; that
                // error is ignored so the report below still runs.
                await splashWindow.CloseWithFadeOutAsync();
            }
            catch { }
            
            // Also log to console and show message box with full details
            var errorDetails = $"Startup Error: {ex.Message}\n\nStack: {ex.StackTrace}\n\nInner: {ex.InnerException?.Message}";
            
            // Always try to save to temp directory
            try
            {
                // The startup error file in the temp folder is overwritten on each failed start,
                // and its path is added to the message shown to the user.
                var tempLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelteDor-CBT-Admin-startup-error.log");
                System.IO.File.WriteAllText(tempLogPath, errorDetails);
                errorDetails += $"\n\nError log saved to: {tempLogPath}";
            }
            catch
            {
                // Fallback: try to save to the local application data directory
                try
                {
                    // Used only if writing to the temp folder throws; if this also fails, the
                    // message box still shows the details without a saved path.
                    var appDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelteDor", "CBT Admin");
                    if (!System.IO.Directory.Exists(appDir))
                        System.IO.Directory.CreateDirectory(appDir);
                    var appLogPath = System.IO.Path.Combine(appDir, "startup-error.log");
                    System.IO.File.WriteAllText(appLogPath, errorDetails);
                    errorDetails += $"\n\nError log saved to: {appLogPath}";
                }
                catch { }
            }
            
            // Console output is seen only when a console is attached, so the message box is the
            // user-visible report.
            Console.WriteLine(errorDetails);
            MessageBox.Show(errorDetails, "Startup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            
            // Shutdown gracefully
            Shutdown(1);
        }
    }

    /// <summary>
    /// Gets the service provider for dependency injection.
    /// Used by Views to resolve services without passing through view models.
    /// </summary>
    /// <returns>The service provider instance.</returns>
    public IServiceProvider? GetServiceProvider()
    {
        // Returns null if called before startup has built the container or after startup failed.
        return _serviceProvider;
    }

    /// <summary>
    /// Tests database connection with retry logic.
    /// </summary>
    /// <param name="splashWindow">Splash window to update with retry status.</param>
    /// <param name="connectionString">Database connection string (from appsettings.json)</param>
    /// <param name="maxRetries">Maximum number of retry attempts (default: 3)</param>
    /// <param name="delaySeconds">Delay in seconds between retries (default: 2)</param>
    /// <param name="isRetry">Whether this is a retry attempt (affects messaging)</param>
    /// <returns>Tuple containing (success, errorMessage, errorDetails) - success is true if connection succeeds, false otherwise</returns>
    private async Task<(bool success, string? errorMessage, string? errorDetails)> TestDatabaseConnectionWithRetryAsync(
        CBT.Admin.Views.SplashWindow splashWindow, 
        string connectionString, 
        int maxRetries = 3, 
        int delaySeconds = 2,
        bool isRetry = false)
    {
        // Holds the latest attempt's error so the caller can show the final failure's message and
        // details.
        string? lastErrorMessage = null;
        string? lastErrorDetails = null;
        
        // Attempts are numbered from 1; a maxRetries below 1 skips the loop and returns (false,
        // null, null).
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                if (isRetry)
                {
                    splashWindow.UpdateProgress(40, $"Retrying database connection... (Attempt {attempt} of {maxRetries})");
                    splashWindow.UpdateRetryAttempt(attempt, maxRetries);
                }
                else
                {
                    splashWindow.UpdateProgress(40, $"Connecting to database... (Attempt {attempt} of {maxRetries})");
                }
                Log.Information($"Testing database connection (Attempt {attempt} of {maxRetries})...");
                
                // Create a lightweight context for testing (not using DI for this)
                var options = new DbContextOptionsBuilder<CbtDbContext>()
                    .UseNpgsql(connectionString)
                    .Options;

                // A fresh context per attempt, disposed when the iteration's try block ends, so a
                // failed connection never carries over to the next attempt.
                using var testContext = new CbtDbContext(options);
                
                // Test the connection by checking if we can query the database
                bool canConnect = await testContext.Database.CanConnectAsync();
                
                // CanConnectAsync returns false instead of throwing for some failures; turning
                // that into an exception sends both cases through the same catch and retry path.
                if (canConnect)
                {
                    Log.Information($"Database connection successful on attempt {attempt}");
                    splashWindow.UpdateProgress(42, "Database connection established");
                    // Clears any error panel left from an earlier round once the connection works.
                    splashWindow.HideError();
                    return (true, null, null); // Connection successful, no error
                }
                else
                {
                    Log.Warning($"Database connection failed on attempt {attempt} - CanConnectAsync returned false");
                    throw new Exception("Database connection test returned false - database may not be accessible");
                }
            }
            catch (Exception ex)
            {
                // Capture error details for this attempt
                lastErrorMessage = ex.Message;
                // The details text gives the exception type, message and stack trace of this
                // attempt only; earlier attempts are replaced.
                var errorDetails = $"Error Type: {ex.GetType().Name}\n" +
                                 $"Error Message: {ex.Message}\n" +
                                 $"Stack Trace: {ex.StackTrace}";
                lastErrorDetails = errorDetails;
                
                Log.Warning(ex, $"Database connection attempt {attempt} of {maxRetries} failed: {ex.Message}");
                
                // The last attempt returns without waiting; with 3 attempts and 2 seconds, delays
                // follow attempts 1 and 2 only, about 4 seconds of waiting in total.
                if (attempt == maxRetries)
                {
                    // Last attempt failed
                    Log.Error($"Database connection failed after {maxRetries} attempts. Last error: {ex.Message}");
                    return (false, lastErrorMessage, lastErrorDetails);
                }
                
                // Wait before retrying
                splashWindow.UpdateProgress(40, $"Connection failed. Retrying in {delaySeconds} seconds... (Attempt {attempt} of {maxRetries})");
                // The delay runs only between failed attempts; a success returns at once from
                // inside the try.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            }
        }
        
        // No attempt succeeded
        return (false, lastErrorMessage, lastErrorDetails);
    }

    /// <summary>
    /// Masks sensitive information in connection strings (e.g., passwords) for safe logging and display.
    /// </summary>
    /// <param name="connectionString">The connection string to mask.</param>
    /// <returns>Masked connection string with password replaced by ***.</returns>
    private string MaskConnectionString(string? connectionString)
    {
        // Null or whitespace gives "Not configured". Otherwise any case of "Password=" and its
        // value up to the next semicolon becomes "Password=***", e.g.
        // "Host=db;Password=abc;Port=5432" becomes "Host=db;Password=***;Port=5432".
        if (string.IsNullOrWhiteSpace(connectionString))
            return "Not configured";
        
        // Mask password in connection string
        return System.Text.RegularExpressions.Regex.Replace(
            connectionString,
            @"Password=([^;]+)",
            "Password=***",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Called when the application is exiting.
    /// Flushes and closes the log.
    /// </summary>
    /// <param name="e">Exit event arguments containing the exit code.</param>
    protected override void OnExit(ExitEventArgs e)
    {
        // The exit line is logged before CloseAndFlush, which writes out any buffered events and
        // resets Log.Logger to a silent logger, so later Log calls are discarded.
        Log.Information("CBT Admin Application exiting");
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
