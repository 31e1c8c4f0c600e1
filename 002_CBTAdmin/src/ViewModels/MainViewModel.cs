/*
 * Main-window view model for the admin app: it holds one instance of each page view model and
 * switches CurrentViewModel, CurrentPageTitle and ActivePage among them when a Navigate command
 * runs, loading data first for some pages. It also starts and stops the embedded server host, but
 * only after a subscription check passes. After the host starts or stops it reconnects or
 * disconnects the realtime hub, resets device connection flags, reloads devices and publishes the
 * new client count. ConnectedClients is the shared state: it is fed by MonitoringViewModel's event
 * and by reloads, and it is always copied into DashboardViewModel.DeviceConnected. Subscription
 * status is read on demand from the application's service provider to drive the warning banner
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Server;
using CBT.Admin.Services;
using CBT.Admin.Server.Services;
using System.Windows;
using Microsoft.Extensions.Configuration;

namespace CBT.Admin.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Nullable host: every start and stop path checks it and falls back to a "Database
        /// connection required" toast when it is null.
        /// </summary>
        private readonly ServerHost? _serverHost;
        private readonly DashboardViewModel _dashboardViewModel;
        private readonly ExamManagementViewModel _examManagementViewModel;
        private readonly UserManagementViewModel _userManagementViewModel;
        private readonly StaffManagementViewModel _staffManagementViewModel;
        private readonly MonitoringViewModel _monitoringViewModel;
        private readonly SettingsViewModel _settingsViewModel;
        private readonly ContentViewModel _contentViewModel;
        private readonly TestManageViewModel _testManageViewModel;
        private readonly TestResultViewModel _testResultViewModel;
        private readonly TestSettingsViewModel _testSettingsViewModel;
        private readonly ScorecardManageViewModel _scorecardManageViewModel;
        private readonly ScorecardResultViewModel _scorecardResultViewModel;
        private readonly ScorecardSettingsViewModel _scorecardSettingsViewModel;
        private readonly VirtualClassManageViewModel _virtualClassManageViewModel;
        private readonly SubscriptionPackagesViewModel _subscriptionPackagesViewModel;
        private readonly SubscriptionAccountViewModel _subscriptionAccountViewModel;
        private readonly SettingsServerViewModel _settingsServerViewModel;
        private readonly SettingsSMSViewModel _settingsSMSViewModel;
        private readonly SettingsHelpViewModel _settingsHelpViewModel;
        /// <summary>
        /// Realtime hub client, connected after a successful start (or at construction if the host
        /// is already running) and disconnected on stop, always using the address from
        /// NormalizeHubUrl.
        /// </summary>
        private readonly IAdminRealtimeService _realtimeService;
        /// <summary>
        /// Used on both start and stop to reset every device's connection flag before the
        /// monitoring list is reloaded.
        /// </summary>
        private readonly IDeviceService _deviceService;
        private readonly IToastService _toastService;
        /// <summary>
        /// Raw address from configuration, fixed at construction; NormalizeHubUrl derives both the
        /// displayed ServerUrl and the hub address from it.
        /// </summary>
        private readonly string _serverBaseUrl;

        /// <summary>
        /// Page currently shown; each Navigate command assigns one of the page view model fields
        /// here, and the generated property raises a change notification on each assignment.
        /// </summary>
        [ObservableProperty]
        private ObservableObject? _currentViewModel;

        /// <summary>
        /// Mirrors the host's state as of the constructor or the last start or stop;
        /// ToggleServerAsync reads the host directly instead of this flag.
        /// </summary>
        [ObservableProperty]
        private bool _isServerRunning;

        /// <summary>
        /// Holds "Stopped" or "Running" and is set together with IsServerRunning in the start and
        /// stop paths.
        /// </summary>
        [ObservableProperty]
        private string _serverStatus = "Stopped";

        /// <summary>
        /// This default is replaced in the constructor by the normalized configured address.
        /// </summary>
        [ObservableProperty]
        private string _serverUrl = "http://localhost:8000";

        /// <summary>
        /// Assigning this runs OnConnectedClientsChanged, which copies the value to the dashboard.
        /// </summary>
        [ObservableProperty]
        private int _connectedClients = 0;

        // Subscription Warning Properties
        [ObservableProperty]
        private bool _showSubscriptionWarning;

        /// <summary>
        /// Copied verbatim from the subscription status in LoadSubscriptionStatusAsync.
        /// </summary>
        [ObservableProperty]
        private string _subscriptionStatusMessage = string.Empty;

        /// <summary>
        /// Colour string taken from the subscription status; this gray hex value applies until the
        /// first successful load.
        /// </summary>
        [ObservableProperty]
        private string _subscriptionStatusColor = "#6B7280";

        /// <summary>
        /// True only in the expired branch of LoadSubscriptionStatusAsync; every other branch
        /// clears it.
        /// </summary>
        [ObservableProperty]
        private bool _isSubscriptionExpired;

        /// <summary>
        /// Breadcrumb-style title; each Navigate command sets it together with ActivePage.
        /// </summary>
        [ObservableProperty]
        private string _currentPageTitle = "Home / Dashboard";

        /// <summary>
        /// Key of the selected page, matching the suffix of the Navigate command that set it, e.g.
        /// "TestResult" for NavigateToTestResultAsync.
        /// </summary>
        [ObservableProperty]
        private string _activePage = "Dashboard";

        /// <summary>
        /// Order matters here: _serverBaseUrl is stored before ServerUrl is computed from it, and
        /// the host state is read before it is pushed into monitoring. The count event is
        /// subscribed to before the initial count is read. The subscription load and the hub
        /// connect are started without awaiting, so the constructor returns before either finishes.
        /// </summary>
        public MainViewModel(
            ServerHost serverHost,
            DashboardViewModel dashboardViewModel,
            ExamManagementViewModel examManagementViewModel,
            UserManagementViewModel userManagementViewModel,
            StaffManagementViewModel staffManagementViewModel,
            MonitoringViewModel monitoringViewModel,
            SettingsViewModel settingsViewModel,
            ContentViewModel contentViewModel,
            TestManageViewModel testManageViewModel,
            TestResultViewModel testResultViewModel,
            TestSettingsViewModel testSettingsViewModel,
            ScorecardManageViewModel scorecardManageViewModel,
            ScorecardResultViewModel scorecardResultViewModel,
            ScorecardSettingsViewModel scorecardSettingsViewModel,
            VirtualClassManageViewModel virtualClassManageViewModel,
            SubscriptionPackagesViewModel subscriptionPackagesViewModel,
            SubscriptionAccountViewModel subscriptionAccountViewModel,
            SettingsServerViewModel settingsServerViewModel,
            SettingsSMSViewModel settingsSMSViewModel,
            SettingsHelpViewModel settingsHelpViewModel,
            IDeviceService deviceService,
            IAdminRealtimeService realtimeService,
            IConfiguration configuration,
            IToastService toastService)
        {
            // ServerHost can be null if database connection is not available
            _serverHost = serverHost;
            _dashboardViewModel = dashboardViewModel;
            _examManagementViewModel = examManagementViewModel;
            _userManagementViewModel = userManagementViewModel;
            _staffManagementViewModel = staffManagementViewModel;
            _monitoringViewModel = monitoringViewModel;
            _settingsViewModel = settingsViewModel;
            _contentViewModel = contentViewModel;
            _testManageViewModel = testManageViewModel;
            _testResultViewModel = testResultViewModel;
            _testSettingsViewModel = testSettingsViewModel;
            _scorecardManageViewModel = scorecardManageViewModel;
            _scorecardResultViewModel = scorecardResultViewModel;
            _scorecardSettingsViewModel = scorecardSettingsViewModel;
            _virtualClassManageViewModel = virtualClassManageViewModel;
            _subscriptionPackagesViewModel = subscriptionPackagesViewModel;
            _subscriptionAccountViewModel = subscriptionAccountViewModel;
            _settingsServerViewModel = settingsServerViewModel;
            _settingsSMSViewModel = settingsSMSViewModel;
            _settingsHelpViewModel = settingsHelpViewModel;
            _deviceService = deviceService;
            _realtimeService = realtimeService;
            _toastService = toastService;
            // A missing key falls back to the default address; an empty or whitespace value is not
            // null, so it passes through here and is replaced later by NormalizeHubUrl.
            _serverBaseUrl = configuration["ServerSettings:Url"] ?? "http://localhost:8000";
            ServerUrl = NormalizeHubUrl();

            // Set initial view
            CurrentViewModel = dashboardViewModel;

            // Update server status from the host
            if (_serverHost != null)
            {
                // With no host the flag keeps its default of false, so monitoring is told the
                // server is stopped and no hub connection is attempted.
                IsServerRunning = _serverHost.IsRunning;
            }

            // Sync monitoring state with actual server state
            _monitoringViewModel.IsServerRunning = IsServerRunning;

            // Update connected clients count from MonitoringViewModel
            _monitoringViewModel.ConnectedDevicesChanged += (s, count) =>
            {
                // Setting ConnectedClients already updates the dashboard through
                // OnConnectedClientsChanged, so the next line writes the same value again.
                ConnectedClients = count;
                _dashboardViewModel.DeviceConnected = count;
            };
            // Read after subscribing, so a count raised by the event is not lost before the
            // initial value is taken.
            ConnectedClients = _monitoringViewModel.ConnectedDevices;
            _dashboardViewModel.DeviceConnected = ConnectedClients;

            // Load subscription status
            _ = LoadSubscriptionStatusAsync();

            // Initialize realtime connection (will connect when server starts)
            // Only connect if server is running
            if (IsServerRunning)
            {
                // The returned task is discarded, so a failed connect is not observed or reported
                // here.
                _ = _realtimeService.ConnectAsync(NormalizeHubUrl());
            }
        }

        /// <summary>
        /// Two phases run in order. First a subscription gate: an expired or restricted status, a
        /// missing status service, or any exception resets the state to stopped, shows a toast and
        /// a dialog, and returns. Only then is the host started, followed by the hub connect, the
        /// device reset and the monitoring reload.
        /// </summary>
        [RelayCommand]
        private async Task StartServerAsync()
        {
            // Check subscription status before allowing server start
            try
            {
                // The status service is resolved from the application's service provider each time
                // the command runs, not injected, so a null result is possible and is handled in
                // the else branch.
                var subscriptionValidationService = (Application.Current as App)?.GetServiceProvider()
                    ?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
                
                if (subscriptionValidationService != null)
                {
                    // Start is refused if the status is expired or if CanCreateContent is false,
                    // even when the subscription has not expired.
                    var status = await subscriptionValidationService.GetSubscriptionStatusAsync();
                    
                    // Check if subscription has expired
                    if (status.IsExpired || !status.CanCreateContent)
                    {
                        // Reset server state to stopped since it should not start with invalid subscription
                        IsServerRunning = false;
                        ServerStatus = "Stopped";
                        
                        // Used for pluralization: 1 gives "expired 1 day ago", and 3 gives
                        // "expired 3 days ago".
                        var daysExpired = status.DaysExpired;
                        var message = status.IsExpired 
                            ? $"Your subscription has expired {daysExpired} day{(daysExpired == 1 ? "" : "s")} ago. Please renew your subscription to start the server.\n\nPlease renew your subscription on the Subscription Account page."
                            : "Your subscription does not allow starting the server. Please renew your subscription.\n\nPlease renew your subscription on the Subscription Account page.";
                        
                        // Show toast notification
                        _toastService?.ShowError(
                            status.IsExpired ? "Subscription Expired" : "Subscription Required",
                            duration: 5);
                        
                        // Show blocking dialog
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Dispatcher.Invoke runs the dialog synchronously on the UI thread, so
                            // the command does not return until the dialog is closed.
                            ModernDialogService.ShowWarning("Subscription Required", message, "OK");
                        });
                        
                        return; // Exit early - don't start the server
                    }
                }
                else
                {
                    // Service not available - block server start as safety measure
                    // This prevents server from starting if subscription check fails
                    IsServerRunning = false;
                    ServerStatus = "Stopped";
                    
                    // A missing status service is treated like a failed check, so the server never
                    // starts without a status.
                    Serilog.Log.Warning("SubscriptionStatusService is not available - blocking server start as safety measure");
                    var message = "Subscription status service is not available. Cannot start server.\n\nPlease restart the application.";
                    _toastService?.ShowError("Service Error", duration: 5);
                    
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModernDialogService.ShowError("Service Error", message, "OK");
                    });
                    
                    return; // Exit early - don't start the server
                }
            }
            catch (Exception ex)
            {
                // Error checking subscription - block server start as safety measure
                // This prevents server from starting if subscription check fails
                IsServerRunning = false;
                ServerStatus = "Stopped";
                
                // Any exception from resolving the service or fetching the status also blocks the
                // start.
                Serilog.Log.Error(ex, "Error checking subscription status - blocking server start");
                var message = "Error checking subscription status. Cannot start server.\n\nPlease restart the application.";
                _toastService?.ShowError("Subscription Check Error", duration: 5);
                
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ModernDialogService.ShowError("Subscription Check Error", message, "OK");
                });
                
                return; // Exit early - don't start the server
            }

            // Proceed with server start if subscription is valid
            try
            {
                // When there is no host, the subscription check still runs first, and only then is
                // this informational toast shown.
                if (_serverHost != null)
                {
                    await _serverHost.StartAsync();
                    // Give it a moment for the task to actually start
                    await Task.Delay(50);
                    // The host is checked again after the short delay; if it is not running, the
                    // method returns before any hub or device work is done.
                    if (_serverHost.IsRunning)
                    {
                IsServerRunning = true;
                ServerStatus = "Running";
                    }
                    else
                    {
                        IsServerRunning = false;
                        ServerStatus = "Stopped";
                        // The state has already been reset to stopped, so the UI and the host
                        // agree.
                        _toastService.ShowError("Server failed to start properly.", duration: 5);
                        return;
                    }

                    // Reconnect signalr hub
                    var startFailed = false;
                    // Each post-start step has its own try, so a failed hub connect does not skip
                    // the device reset. A failure only sets startFailed, which suppresses the
                    // success toast; the server stays marked as running.
                    try { await _realtimeService.ConnectAsync(NormalizeHubUrl()); } catch (Exception signalRex) { startFailed = true; _toastService.ShowError($"Server started, but realtime updates are not connected: {signalRex.Message}", duration: 5); }

                    // Connect to shared DB and reset connection flags
                    try { await _deviceService.ResetAllConnectionsAsync(); } catch (Exception dbResetEx) { startFailed = true; _toastService.ShowError($"Server started, but device connection states were not reset: {dbResetEx.Message}", duration: 5); }

                    // Update monitoring UI state
                    _monitoringViewModel.IsServerRunning = true;

                    // Reload devices to reflect actual state after reset
                    await _monitoringViewModel.LoadDevicesAsync();
                    
                    // Counts are taken after the reload so they reflect the flags that were just
                    // reset.
                    ConnectedClients = _monitoringViewModel.ConnectedDevices;
                    _dashboardViewModel.DeviceConnected = ConnectedClients;
                    
                    // Show success toast when every step succeeded
                    if (!startFailed)
                        _toastService.ShowSuccess("Server started successfully!", duration: 3);
                }
                else
                {
                    // Reached only when the subscription check passed but no host exists.
                    _toastService.ShowInfo("Server functionality not available. Database connection required.", duration: 3);
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from StartAsync and from the unguarded steps such as
                // LoadDevicesAsync, and marks the server stopped.
                IsServerRunning = false;
                ServerStatus = "Stopped";
                Serilog.Log.Error(ex, "Failed to start server");
                _toastService.ShowError($"Failed to start server: {ex.Message}", duration: 5);
            }
        }

        /// <summary>
        /// Mirrors the start sequence in reverse: stop the host, mark it stopped, disconnect the
        /// hub, reset device flags, then reload monitoring and publish the count. No subscription
        /// check is done before stopping.
        /// </summary>
        [RelayCommand]
        private async Task StopServerAsync()
        {
            try
            {
                if (_serverHost != null)
                {
                    await _serverHost.StopAsync();
                    // Give it a moment for the task to actually stop
                    await Task.Delay(50);
                    // The state is set to stopped unconditionally after the delay; the IsRunning
                    // check below only writes a log entry.
                    IsServerRunning = false;
                    ServerStatus = "Stopped";
                    // Double-check the server state
                    if (_serverHost.IsRunning)
                    {
                        Serilog.Log.Warning("Server stop completed but _serverHost.IsRunning is still true");
                }
                else
                {
                        Serilog.Log.Information("Server stopped successfully. _serverHost.IsRunning={IsRunning}", _serverHost.IsRunning);
                    }
                    
                    // Disconnect from SignalR first
                    try
                    {
                        // Errors here are ignored, so the device reset still runs even if the hub
                        // disconnect fails.
                        await _realtimeService.DisconnectAsync();
                    }
                    catch (Exception)
                    {
                    }

                    // Mark all devices as disconnected
                    var stopFailed = false;
                    try
                    {
                        // Runs after the hub disconnect, so devices are marked disconnected once
                        // realtime updates have stopped.
                        await _deviceService.ResetAllConnectionsAsync();
                    }
                    catch (Exception dbResetEx)
                    {
                        stopFailed = true;
                        _toastService.ShowError($"Server stopped, but devices were not marked disconnected: {dbResetEx.Message}", duration: 5);
                    }

                    // Update monitoring UI state
                    _monitoringViewModel.IsServerRunning = false;

                    // Reload devices to reflect actual state after reset
                    await _monitoringViewModel.LoadDevicesAsync();
                    
                    // Uses the reloaded list; after the reset this would normally be zero unless
                    // devices were updated again in between.
                    ConnectedClients = _monitoringViewModel.ConnectedDevices;
                    _dashboardViewModel.DeviceConnected = ConnectedClients;
                    
                    // Show success toast when every step succeeded
                    if (!stopFailed)
                        _toastService.ShowInfo("Server stopped successfully!", duration: 3);
                }
                else
                {
                    // With no host, stop shows a warning toast, while start shows an info toast.
                    _toastService.ShowWarning("Server functionality not available. Database connection required.", duration: 4);
                }
            }
            catch (Exception ex)
            {
                // This catch leaves IsServerRunning and ServerStatus as they were when the
                // exception was thrown.
                _toastService.ShowError($"Failed to stop server: {ex.Message}", duration: 5);
            }
        }

        /// <summary>
        /// Each refresh is awaited in sequence, so the first exception skips every later step and
        /// shows a single error toast. Pages listed after the failing step keep their old data.
        /// </summary>
        [RelayCommand]
        private async Task SyncDataAsync()
        {
            try
            {
                _toastService.ShowInfo("Syncing application data...", 3);

                // Refresh dashboard
                await _dashboardViewModel.LoadDashboardDataAsync();

                // Refresh test management and results
                await _testManageViewModel.LoadTestsAsync();
                await _testResultViewModel.LoadResultsAsync();

                // Refresh users and staff
                await _userManagementViewModel.LoadUsersAsync();
                await _staffManagementViewModel.LoadStaffAsync();

                // Refresh monitoring and visualization
                await _monitoringViewModel.LoadDevicesAsync();
                await _monitoringViewModel.LoadActiveSessionsAsync();
                // Taken after both monitoring reloads so the header and the dashboard show the
                // refreshed count.
                ConnectedClients = _monitoringViewModel.ConnectedDevices;
                _dashboardViewModel.DeviceConnected = ConnectedClients;

                // Refresh subscription packages and account details
                await _subscriptionPackagesViewModel.SyncPackagesAsync();
                await _subscriptionAccountViewModel.LoadAccountAsync();
                // Runs after the account reload so the banner reflects the freshly loaded account.
                await LoadSubscriptionStatusAsync();

                // Refresh settings
                var loadServerMethod = typeof(SettingsServerViewModel).GetMethod("LoadServerSettingsAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // The settings loaders are non-public instance methods found by name through
                // reflection. If a name is not found, the null-conditional skips that step; if the
                // invoke returns a Task, it is awaited.
                if (loadServerMethod?.Invoke(_settingsServerViewModel, null) is Task loadServer) await loadServer;
                
                var loadSMSMethod = typeof(SettingsSMSViewModel).GetMethod("LoadSettingsAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Same pattern for the SMS settings loader, which takes no arguments.
                if (loadSMSMethod?.Invoke(_settingsSMSViewModel, null) is Task loadSMS) await loadSMS;

                _toastService.ShowSuccess("Application data synchronized successfully.", 3);
            }
            catch (Exception ex)
            {
                _toastService.ShowError($"Error synchronizing data: {ex.Message}", 5);
            }
        }

        /// <summary>
        /// Only swaps the page; the dashboard data is not reloaded here. The await of a completed
        /// task just satisfies the async signature.
        /// </summary>
        [RelayCommand]
        private async Task NavigateToDashboardAsync()
        {
            CurrentViewModel = _dashboardViewModel;
            CurrentPageTitle = "Home / Dashboard";
            ActivePage = "Dashboard";
            await Task.CompletedTask;
        }

        /// <summary>
        /// Pages that are switched to without a load call keep whatever data they already hold.
        /// </summary>
        [RelayCommand]
        private void NavigateToExamManagement()
        {
            CurrentViewModel = _examManagementViewModel;
            CurrentPageTitle = "Exam Management";
            ActivePage = "ExamManagement";
        }

        [RelayCommand]
        private async Task NavigateToUserManagementAsync()
        {
            // The page is switched first and then loaded, so it appears before its list is filled.
            CurrentViewModel = _userManagementViewModel;
            CurrentPageTitle = "Candidate / Manage";
            ActivePage = "UserManagement";
            if (_userManagementViewModel != null)
        {
                await _userManagementViewModel.LoadUsersAsync();
            }
        }

        [RelayCommand]
        private async Task NavigateToStaffManagementAsync()
        {
            CurrentViewModel = _staffManagementViewModel;
            CurrentPageTitle = "Staff / Manage";
            ActivePage = "StaffManagement";
            if (_staffManagementViewModel != null)
            {
                await _staffManagementViewModel.LoadStaffAsync();
            }
        }

        [RelayCommand]
        private async Task NavigateToMonitoringAsync()
        {
            CurrentViewModel = _monitoringViewModel;
            CurrentPageTitle = "Client Device / Manage";
            ActivePage = "Monitoring";
            // Start monitoring when navigating to monitoring view
            if (_monitoringViewModel != null)
            {
                // Auto-refresh is enabled and monitoring is started on every visit; nothing in
                // this class turns it off when another page is selected.
                _monitoringViewModel.IsAutoRefreshEnabled = true;
                _monitoringViewModel.StartMonitoring();
                
                // Refresh data immediately
                await _monitoringViewModel.LoadDevicesAsync();
                // Runs after StartMonitoring so the page is filled immediately instead of waiting
                // for the first automatic refresh.
                await _monitoringViewModel.LoadActiveSessionsAsync();
            }
        }

        [RelayCommand]
        private void NavigateToSettings()
        {
            CurrentViewModel = _settingsViewModel;
            CurrentPageTitle = "Settings";
            ActivePage = "Settings";
        }

        [RelayCommand]
        private void NavigateToContent()
        {
            CurrentViewModel = _contentViewModel;
            CurrentPageTitle = "Content / Manage";
            ActivePage = "Content";
        }

        [RelayCommand]
        private async Task NavigateToTestManageAsync()
        {
            CurrentViewModel = _testManageViewModel;
            CurrentPageTitle = "Test / Manage";
            ActivePage = "TestManage";
            if (_testManageViewModel != null)
            {
                await _testManageViewModel.LoadTestsAsync();
            }
        }

        [RelayCommand]
        private async Task NavigateToTestResultAsync()
        {
            CurrentViewModel = _testResultViewModel;
            CurrentPageTitle = "Test / Result";
            ActivePage = "TestResult";
            if (_testResultViewModel != null)
            {
                await _testResultViewModel.LoadResultsAsync();
            }
        }

        [RelayCommand]
        private void NavigateToTestSettings()
        {
            CurrentViewModel = _testSettingsViewModel;
            CurrentPageTitle = "Test / Settings";
            ActivePage = "TestSettings";
        }

        [RelayCommand]
        private void NavigateToScorecardManage()
        {
            CurrentViewModel = _scorecardManageViewModel;
            CurrentPageTitle = "Scorecard / Manage";
            ActivePage = "ScorecardManage";
        }

        [RelayCommand]
        private void NavigateToScorecardResult()
        {
            CurrentViewModel = _scorecardResultViewModel;
            CurrentPageTitle = "Scorecard / Result";
            ActivePage = "ScorecardResult";
        }

        [RelayCommand]
        private void NavigateToScorecardSettings()
        {
            CurrentViewModel = _scorecardSettingsViewModel;
            CurrentPageTitle = "Scorecard / Settings";
            ActivePage = "ScorecardSettings";
        }

        [RelayCommand]
        private void NavigateToVirtualClassManage()
        {
            CurrentViewModel = _virtualClassManageViewModel;
            CurrentPageTitle = "Virtual Class / Manage";
            ActivePage = "VirtualClassManage";
        }

        [RelayCommand]
        private void NavigateToSubscriptionPackages()
        {
            CurrentViewModel = _subscriptionPackagesViewModel;
            CurrentPageTitle = "Subscription / Packages";
            ActivePage = "SubscriptionPackages";
        }

        [RelayCommand]
        public async Task NavigateToSubscriptionAccountAsync()
        {
            CurrentViewModel = _subscriptionAccountViewModel;
            CurrentPageTitle = "Subscription / Account";
            ActivePage = "SubscriptionAccount";
            // Public, unlike the other Navigate commands, so code outside this class can switch to
            // the account page directly.
            await Task.CompletedTask;
        }

        [RelayCommand]
        private void NavigateToSettingsServer()
        {
            CurrentViewModel = _settingsServerViewModel;
            CurrentPageTitle = "Settings / Server";
            ActivePage = "SettingsServer";
        }

        [RelayCommand]
        private void NavigateToSettingsSMS()
        {
            CurrentViewModel = _settingsSMSViewModel;
            CurrentPageTitle = "Settings / SMS";
            ActivePage = "SettingsSMS";
        }

        [RelayCommand]
        private void NavigateToSettingsHelp()
        {
            CurrentViewModel = _settingsHelpViewModel;
            CurrentPageTitle = "Settings / Help";
            ActivePage = "SettingsHelp";
        }

        // Load subscription status
        public async Task LoadSubscriptionStatusAsync()
        {
            // Called without awaiting from the constructor and awaited from SyncDataAsync. If the
            // service is missing or anything throws, the banner properties keep their previous
            // values.
            try
            {
                // Resolved at call time from the application's service provider, the same way as
                // in StartServerAsync.
                var subscriptionValidationService = (Application.Current as App)?.GetServiceProvider()
                    ?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
                
                if (subscriptionValidationService != null)
                {
                    var status = await subscriptionValidationService.GetSubscriptionStatusAsync();
                    
                    // Invoke applies the property updates synchronously on the UI thread, whatever
                    // thread the await resumes on.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Update subscription status properties
                        SubscriptionStatusMessage = status.StatusMessage;
                        // The trial check below matches a "Free Trial" message, a message
                        // containing "Unlimited", one specific account email, or a "Free Trial"
                        // plan name, each compared case-insensitively.
                        SubscriptionStatusColor = status.StatusColor;
                        
                        // Determine if account is a trial/unlimited account - these should NEVER show warnings
                        var isTrialAccount = status.StatusMessage?.Equals("Free Trial", StringComparison.OrdinalIgnoreCase) == true
                                          || status.StatusMessage?.Contains("Unlimited", StringComparison.OrdinalIgnoreCase) == true
                                          || (status.Account != null && 
                                              (status.Account.Email?.Equals("trial@teltedorcbt.local", StringComparison.OrdinalIgnoreCase) == true
                                               || status.Account.PlanName?.Equals("Free Trial", StringComparison.OrdinalIgnoreCase) == true));
                        
                        // CRITICAL: Always hide warning for trial/unlimited accounts FIRST - no conditions
                        if (isTrialAccount || status.DaysUntilExpiration >= int.MaxValue - 1)
                        {
                            // The branches are tested in order: trial or unlimited first, then
                            // expired, then 0 to 7 days left, then everything else. A
                            // DaysUntilExpiration of int.MaxValue - 1 or more counts as unlimited,
                            // so no banner is shown even if IsExpired is set.
                            ShowSubscriptionWarning = false;
                            IsSubscriptionExpired = false;
                            Serilog.Log.Debug("Trial/Unlimited account detected - Hiding warning banner. Message: {Message}, DaysUntilExpiration: {Days}, Email: {Email}, PlanName: {PlanName}", 
                                status.StatusMessage, status.DaysUntilExpiration, status.Account?.Email, status.Account?.PlanName);
                        }
                        else if (status.IsExpired)
                        {
                            // Show warning ONLY for truly expired accounts (not trial accounts)
                            ShowSubscriptionWarning = true;
                            // Reached only for accounts that are not trial or unlimited and are
                            // flagged expired.
                            IsSubscriptionExpired = true;
                            Serilog.Log.Debug("Expired account - Showing warning banner. Message: {Message}, DaysExpired: {DaysExpired}", 
                                status.StatusMessage, status.DaysExpired);
                        }
                        else if (status.DaysUntilExpiration >= 0 && status.DaysUntilExpiration <= 7)
                        {
                            // Show warning ONLY for accounts expiring soon (not trial accounts)
                            ShowSubscriptionWarning = true;
                            // For example, 5 days left shows the banner without the expired flag,
                            // and 0 days left still lands here unless IsExpired is set.
                            IsSubscriptionExpired = false;
                            Serilog.Log.Debug("Account expiring soon - Showing warning banner. Message: {Message}, DaysUntilExpiration: {Days}", 
                                status.StatusMessage, status.DaysUntilExpiration);
                        }
                        else
                        {
                            // Hide warning for active accounts that are not expiring soon
                            ShowSubscriptionWarning = false;
                            // Covers 8 or more days left, and also negative values that are not
                            // flagged expired.
                            IsSubscriptionExpired = false;
                            Serilog.Log.Debug("Active account (not expiring soon) - Hiding warning banner. Message: {Message}, DaysUntilExpiration: {Days}, IsActive: {IsActive}", 
                                status.StatusMessage, status.DaysUntilExpiration, status.IsActive);
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decides from the host's own IsRunning rather than the IsServerRunning property. A null
        /// host counts as stopped, so the start path runs, including the subscription check, before
        /// the info toast.
        /// </summary>
        [RelayCommand]
        private async Task ToggleServerAsync()
        {
            var actualServerState = _serverHost?.IsRunning ?? false;

            if (actualServerState)
                {
                Serilog.Log.Information("ToggleServer: Server is running, stopping... (_serverHost.IsRunning={ActualState})", actualServerState);
                    await StopServerAsync();
                    }
                else
                    {
                Serilog.Log.Information("ToggleServer: Server is stopped, starting... (_serverHost.IsRunning={ActualState})", actualServerState);
                await StartServerAsync();
            }
        }

        private string NormalizeHubUrl()
        {
            if (string.IsNullOrWhiteSpace(_serverBaseUrl))
            {
                return "http://localhost:8000";
            }

            if (_serverBaseUrl.Contains("0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                return _serverBaseUrl.Replace("0.0.0.0", "localhost", StringComparison.OrdinalIgnoreCase);
            }

            return _serverBaseUrl;
        }

        /// <summary>
        /// Generated hook that runs on each change of ConnectedClients, keeping the dashboard's
        /// device count equal to the header count wherever the change comes from.
        /// </summary>
        partial void OnConnectedClientsChanged(int value)
        {
            _dashboardViewModel.DeviceConnected = value;
        }
    }
}
