using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net; // REQUIRED for IPAddress/Dns
using System.Net.Sockets; // REQUIRED for AddressFamily
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CBT.Admin.ViewModels
{
        public partial class DashboardViewModel : ObservableObject
    {
        // ════════════════════════════════════════════════════════════════════════
        // NAVIGATION HELPERS — decouple from hardcoded MainWindow content type
        // so reskinning the title bar tabs won't silently break dashboard navigation.
        // ════════════════════════════════════════════════════════════════════════

        private static MainViewModel? GetMainViewModel()
        {
            // Returns null when there is no application, no main window, or a DataContext of
            // another type. Every navigation command then does nothing.
            return Application.Current?.MainWindow?.DataContext as MainViewModel;
        }

        private static async Task ExecuteAsyncCommand(IAsyncRelayCommand command)
        {
            // A null command, or one whose CanExecute is false, is silently skipped.
            if (command != null && command.CanExecute(null))
                await command.ExecuteAsync(null);
        }

        private static void ExecuteCommand(IRelayCommand command)
        {
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }

        #region Dependencies

        private readonly IUnitOfWork _unitOfWork;
        private readonly IAdminRealtimeService? _realtimeService;
        private readonly SemaphoreSlim _dbOperationSemaphore = new(1, 1);
        private readonly Dictionary<string, DeviceStatusDto> _deviceStatusMap = new();
        private readonly ISubscriptionAccountService? _subscriptionAccountService;
        private readonly ISystemSettingsService? _systemSettingsService;
        private readonly ISettingsChangedService? _settingsChangedService;

        #endregion

        #region Observable Properties

        #region Test Management Stats
        [ObservableProperty]
        private int _testTotal;

        [ObservableProperty]
        private int _testLicensed;

        [ObservableProperty]
        private int _testPending;

        [ObservableProperty]
        private int _testOngoing;

        [ObservableProperty]
        private int _testSubmitted;

        [ObservableProperty]
        private int _testBatchCount;
        #endregion

        #region Candidate Management Stats
        [ObservableProperty]
        private int _candidateTotal;

        [ObservableProperty]
        private int _candidateClassCount;
        #endregion

        #region Client Devices Stats
        [ObservableProperty]
        private int _deviceTotal;

        [ObservableProperty]
        private int _deviceConnected;

        [ObservableProperty]
        private int _deviceOngoingTest;
        #endregion

        #region Settings
        [ObservableProperty]
        private string _settingsName = "TelteDor CBT";

        [ObservableProperty]
        private string _settingsPcName = string.Empty;

        [ObservableProperty]
        private string _settingsCentreId = "N/A";

        [ObservableProperty]
        private string _settingsIpAddress = "N/A";

        [ObservableProperty]
        private string _settingsRefreshInterval = "30 sec";
        #endregion

        #region Licensed Account
        [ObservableProperty]
        private string _licensedAccountName = "N/A";

        [ObservableProperty]
        private string _licensedAccountEmail = "N/A";

        [ObservableProperty]
        private string _licensedAccountPlanName = "N/A";

        [ObservableProperty]
        private string _licensedAccountStatus = "N/A";
        #endregion

        #region Overall Stats
        [ObservableProperty]
        private int _totalExams;

        [ObservableProperty]
        private int _totalStudents;

        [ObservableProperty]
        private int _activeExams;

        [ObservableProperty]
        private int _completedExams;
        #endregion

        #region UI State
        [ObservableProperty]
        private bool _isLoading;
        #endregion

        #endregion

        #region Timer
        private DispatcherTimer? _refreshTimer;
        private CancellationTokenSource? _autoRefreshCts;
        private int _refreshIntervalSeconds = 30;
        #endregion

        #region Constructor
        public DashboardViewModel(
            IUnitOfWork unitOfWork,
            IAdminRealtimeService? realtimeService = null,
            ISubscriptionAccountService? subscriptionAccountService = null,
            ISystemSettingsService? systemSettingsService = null,
            ISettingsChangedService? settingsChangedService = null)
        {
            _unitOfWork = unitOfWork;
            _realtimeService = realtimeService;
            _subscriptionAccountService = subscriptionAccountService;
            _systemSettingsService = systemSettingsService;
            _settingsChangedService = settingsChangedService;

            // Subscribe to refresh interval changes
            if (_settingsChangedService != null)
                _settingsChangedService.RefreshIntervalChanged += SettingsChangedService_RefreshIntervalChanged;

            // Set computer name and IP
            SettingsPcName = Environment.MachineName;
            // This runs a synchronous DNS lookup while the view model is being built. It takes the
            // first IPv4 address in the order the resolver returns them.
            SettingsIpAddress = GetLocalIPAddress();

            // Initialize with zero values
            TestTotal = 0;
            TestLicensed = 0;
            TestPending = 0;
            TestOngoing = 0;
            TestSubmitted = 0;
            TestBatchCount = 0;

            CandidateTotal = 0;
            CandidateClassCount = 0;

            DeviceTotal = 0;
            DeviceConnected = 0;
            DeviceOngoingTest = 0;

            TotalExams = 0;
            TotalStudents = 0;
            ActiveExams = 0;
            CompletedExams = 0;

            LicensedAccountName = "N/A";
            LicensedAccountEmail = "N/A";
            LicensedAccountPlanName = "N/A";
            LicensedAccountStatus = "N/A";

            // Load refresh interval and start auto-refresh
            _ = LoadRefreshIntervalAsync();

            // Subscribe to realtime device status changes
            if (_realtimeService is not null)
            {
                _realtimeService.DeviceStatusChanged += RealtimeService_DeviceStatusChanged;
            }

            // Data loads on-demand when user first clicks Dashboard in the navbar
        }
        #endregion

        #region Auto-Refresh

        private async Task LoadRefreshIntervalAsync()
        {
            try
            {
                if (_systemSettingsService != null)
                {
                    // A missing value comes back as the default of 30. A null is also mapped to 30
                    // below. A stored 0 or a negative value turns auto-refresh off.
                    var interval = await _systemSettingsService.GetSettingAsync<int?>("RefreshInterval", 30, "Server");
                    _refreshIntervalSeconds = interval ?? 30;
                    SettingsRefreshInterval = $"{_refreshIntervalSeconds} sec";
                    StartAutoRefresh();
                }
                else
                {
                    StartAutoRefresh();
                }
            }
            catch (Exception)
            {
                // Any failure still starts refresh, using whatever interval is already set, 30 by
                // default.
                StartAutoRefresh();
            }
        }

        /// <summary>
        /// The incoming value is used as given. A value of 0 or less stops auto-refresh through
        /// StartAutoRefresh.
        /// </summary>
        private void SettingsChangedService_RefreshIntervalChanged(object? sender, int newInterval)
        {
            _refreshIntervalSeconds = newInterval;
            SettingsRefreshInterval = $"{_refreshIntervalSeconds} sec";
            StartAutoRefresh();
        }



        /// <summary>
        /// Starts auto-refresh that calls MainViewModel.SyncDataCommand —
        /// the same path used by the Sync button.
        /// Runs an async delay loop on the UI dispatcher (MainWindow and the pages belong to it) instead of a DispatcherTimer.
        /// </summary>
        private void StartAutoRefresh()
        {
            // Cancel the previous loop first, so only one loop is ever running. Calling this
            // again, on start or on an interval change, replaces the loop and restarts the
            // countdown.
            StopAutoRefresh();
            // A zero or negative interval turns auto-refresh off. _autoRefreshCts stays null, so
            // EnsureAutoRefreshRunning calls back in here and returns here again.
            if (_refreshIntervalSeconds <= 0) return;

            _autoRefreshCts = new CancellationTokenSource();
            var token = _autoRefreshCts.Token;

            // The loop runs on the UI dispatcher, so each await resumes on the UI thread and the
            // sync or reload touches view-bound state from there. If Application.Current is null
            // no loop starts, but _autoRefreshCts is still set, so EnsureAutoRefreshRunning will
            // not try again.
            Application.Current?.Dispatcher.InvokeAsync(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The interval is read when each wait starts. Cancelling the token ends
                        // the wait with TaskCanceledException, which the catch below turns into
                        // leaving the loop.
                        await Task.Delay(TimeSpan.FromSeconds(_refreshIntervalSeconds), token);
                        // The token can be cancelled after the delay finishes but before the
                        // refresh runs. This check stops a refresh from running after a stop.
                        if (token.IsCancellationRequested) break;

                        var mainVM = GetMainViewModel();
                        if (mainVM?.SyncDataCommand != null)
                        {
                            // Only one path runs per tick. If SyncDataCommand exists but
                            // CanExecute returns false, the tick does nothing and the fallback
                            // below is not used.
                            await ExecuteAsyncCommand(mainVM.SyncDataCommand);
                            continue;
                        }

                        // Fallback: direct dashboard reload when MainWindow unavailable
                        await LoadDashboardDataAsync();
                    }
                    catch (TaskCanceledException)
                    {
                        // Any other exception is swallowed and the loop waits another full
                        // interval before trying again.
                        break;
                    }
                    catch (Exception)
                    {
                        // Continue on error
                    }
                }
            });
        }

        private void StopAutoRefresh()
        {
            if (_autoRefreshCts != null)
            {
                // The loop holds only the token it captured, so cancelling here ends it at its
                // next check or await.
                _autoRefreshCts.Cancel();
                _autoRefreshCts.Dispose();
                _autoRefreshCts = null;
            }

            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer = null;
            }
        }

        /// <summary>
        /// Gets the first IPv4 address of this machine, or the loopback address.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    // IPv6 addresses are skipped. If no IPv4 address is found, or the lookup
                    // throws, the loopback address is shown.
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch
            {
                // Fallback
            }

            return "127.0.0.1";
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Ensures auto-refresh is running. Called when Dashboard is shown.
        /// </summary>
        public void EnsureAutoRefreshRunning()
        {
            // Only restart if not already running
            if (_autoRefreshCts == null)
            {
                StartAutoRefresh();
            }
        }

        #endregion

        #region Realtime Event Handlers
        /// <summary>
        /// Writes go through the dispatcher, so the map is only changed on the UI thread, the same
        /// thread LoadDashboardDataAsync clears and rebuilds it on. Invoke blocks the thread that
        /// raised the event until the write is done.
        /// </summary>
        private void RealtimeService_DeviceStatusChanged(object? sender, DeviceStatusDto e)
        {
            // Update device status map from realtime event
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The latest event for a DeviceId replaces the earlier one. The counters are not
                // recalculated here.
                _deviceStatusMap[e.DeviceId] = e;
                // Device stats will be refreshed on next timer cycle
            });
        }

        private async Task RefreshDashboardAsync()
        {
            try
            {
                await LoadDashboardDataAsync();
            }
            catch (Exception)
            {
                // Ignore errors in realtime refresh
            }
        }
        #endregion

        #region Commands

        [RelayCommand]
        private async Task OpenTestManagementAsync()
        {
            var mainVM = GetMainViewModel();
            if (mainVM?.NavigateToTestManageCommand != null)
                await ExecuteAsyncCommand(mainVM.NavigateToTestManageCommand);
        }

        [RelayCommand]
        private void OpenSettingsServer()
        {
            var mainVM = GetMainViewModel();
            ExecuteCommand(mainVM?.NavigateToSettingsServerCommand);
        }

        [RelayCommand]
        private async Task OpenCandidateManagementAsync()
        {
            var mainVM = GetMainViewModel();
            if (mainVM?.NavigateToUserManagementCommand != null)
                await ExecuteAsyncCommand(mainVM.NavigateToUserManagementCommand);
        }

        [RelayCommand]
        private void OpenLicensedAccount()
        {
            var mainVM = GetMainViewModel();
            // The subscription page is preferred, and the general settings page is used when that
            // command is null.
            ExecuteCommand(mainVM?.NavigateToSubscriptionAccountCommand ?? mainVM?.NavigateToSettingsCommand);
        }

        [RelayCommand]
        private async Task OpenClientDevicesAsync()
        {
            var mainVM = GetMainViewModel();
            if (mainVM?.NavigateToMonitoringCommand != null)
                await ExecuteAsyncCommand(mainVM.NavigateToMonitoringCommand);
        }

        [RelayCommand]
        private void OpenVirtualClass()
        {
            var mainVM = GetMainViewModel();
            ExecuteCommand(mainVM?.NavigateToVirtualClassManageCommand);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Creates a default center for the server with unique code
        /// </summary>
        private async Task CreateDefaultCenterAsync()
        {
            if (_unitOfWork == null)
            {
                return;
            }

            try
            {
                // Generate unique center code
                var centerCode = GenerateCenterCode();

                // Check if code already exists (just by code, not name)
                var codeExists = await _unitOfWork.Centers.FirstOrDefaultAsync(c => c.Code == centerCode);

                // If code exists, generate a new one
                var attempts = 0;
                // Up to 11 codes are checked in all, the first plus 10 retries. If every one is
                // already taken, no center is created and nothing is reported.
                while (codeExists != null && attempts < 10)
                {
                    centerCode = GenerateCenterCode();
                    codeExists = await _unitOfWork.Centers.FirstOrDefaultAsync(c => c.Code == centerCode);
                    attempts++;
                }

                // If still exists after 10 attempts, don't create a center
                if (codeExists != null)
                {
                    return;
                }

                // Use a consistent default name to avoid duplication
                var centerName = "Default Center";

                // Create new center
                var newCenter = new Center
                {
                    Name = centerName,
                    Code = centerCode,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                };

                await _unitOfWork.Centers.AddAsync(newCenter);
                await _unitOfWork.SaveChangesAsync();
            }
            catch (Exception)
            {
                // Don't crash the dashboard
            }
        }

        /// <summary>
        /// Generates a unique 6-character center code from machine name and timestamp
        /// </summary>
        private string GenerateCenterCode()
        {
            // The code is the first 6 hex digits, uppercased, of the SHA-256 hash of the machine
            // name plus the current UTC ticks. For example, hash bytes starting 3A 7F 0C give
            // "3A7F0C".
            var machineName = Environment.MachineName;
            var timestamp = DateTime.UtcNow.Ticks.ToString();
            var combined = machineName + timestamp;

            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combined));

            // Convert to hex and take first 6 characters
            var hex = BitConverter.ToString(hashBytes).Replace("-", "");
            // A SHA-256 hex string is always 64 letters or digits, so the filter and the padding
            // below leave these 6 characters unchanged.
            var code = hex.Substring(0, Math.Min(6, hex.Length)).ToUpperInvariant();

            // Ensure it's exactly 6 characters and only alphanumeric
            code = new string(code.Where(char.IsLetterOrDigit).Take(6).ToArray());
            while (code.Length < 6)
            {
                code += "0"; // Pad with zeros if needed
            }

            return code.Substring(0, 6);
        }

        /// <summary>
        /// Loads all dashboard data
        /// </summary>
        [RelayCommand]
        public async Task LoadDashboardDataAsync()
        {
            // A call made while a load is running returns at once instead of queueing another
            // load. The semaphore still serialises callers that get past this check before
            // IsLoading is set.
            if (IsLoading)
            {
                return;
            }

            // Wait for any other database operations to complete
            await _dbOperationSemaphore.WaitAsync();

            try
            {
                IsLoading = true;

                // Load data using the repository pattern with proper scoping
                if (_unitOfWork != null)
                {
                    // GetAllAsync always reloads from DB — no need to clear or detach

                    // Test Management Stats
                    var exams = (await _unitOfWork.Exams.GetAllAsync()).ToList();
                    var candidates = (await _unitOfWork.Users.FindAsync(u => u.Role == UserRole.Candidate)).ToList();
                    var activeSessions = (await _unitOfWork.ExamSessions.FindAsync(s => s.Status == ExamSessionStatus.InProgress)).ToList();
                    var completedSessions = (await _unitOfWork.ExamSessions.FindAsync(s => s.Status == ExamSessionStatus.Completed || s.Status == ExamSessionStatus.Submitted || s.Status == ExamSessionStatus.Graded)).ToList();
                    var devices = (await _unitOfWork.Devices.GetAllAsync()).ToList();
                    var centers = (await _unitOfWork.Centers.GetAllAsync()).ToList();
                    var systemSettings = (await _unitOfWork.SystemSettings.GetAllAsync()).ToList();
                    var examSchedules = (await _unitOfWork.ExamSchedules.GetAllAsync()).ToList();

                    // Get center
                    var center = centers.FirstOrDefault(c => c.IsActive)
                                   ?? centers.FirstOrDefault();

                    if (center == null)
                    {
                        // Create a default center if none exists
                        await CreateDefaultCenterAsync();
                        centers = (await _unitOfWork.Centers.GetAllAsync()).ToList();
                        center = centers.FirstOrDefault();
                    }

                    var finalCenterCode = center?.Code ?? "N/A";


                    // Update UI on main thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Test Management Stats
                        TestTotal = exams.Count;

                        // Licensed - exams that are active (licensed to use)
                        TestLicensed = exams.Count(e => e.IsActive);

                        // Pending - exams that are not active (not yet completed/activated)
                        TestPending = exams.Count(e => !e.IsActive);

                        // Ongoing - active exam sessions
                        TestOngoing = activeSessions.Count;

                        // Submitted - completed exam sessions
                        TestSubmitted = completedSessions.Count;

                        // Batch - exam schedules/batches
                        TestBatchCount = examSchedules.Count(s => s.IsActive);

                        // Candidate Stats
                        CandidateTotal = candidates.Count;

                        // Class - unique classes from candidates
                        CandidateClassCount = candidates
                            .Where(c => !string.IsNullOrWhiteSpace(c.ClassName))
                            .Select(c => c.ClassName)
                            .Distinct()
                            .Count();

                        // Device Stats
                        DeviceTotal = devices.Count;

                        // Connected - devices that are registered AND server is actually running
                        // Ground truth: if server is stopped, NO devices can possibly be connected
                        bool serverIsRunning = false;
                        // If no MainViewModel can be found, the server is treated as stopped and
                        // zero devices count as connected.
                        try
                        {
                            var adminMainVM = Application.Current?.MainWindow?.DataContext as CBT.Admin.ViewModels.MainViewModel;
                            if (adminMainVM != null)
                                serverIsRunning = adminMainVM.IsServerRunning;
                        }
                        catch { serverIsRunning = false; }

                        var now = DateTime.UtcNow;
                        // A device counts as connected only if it was last seen within the past 2
                        // minutes. For example, with now at 10:05:00 UTC, a LastSeen of 10:03:00
                        // counts and 10:02:59 does not. LastSeen is compared against UtcNow, so it
                        // has to be stored in UTC.
                        var recentThreshold = now.AddMinutes(-2);

                        int connectedDevices;
                        if (!serverIsRunning)
                        {
                            connectedDevices = 0; // No server = no possible connections
                        }
                        else
                        {
                            // Server is running: count devices seen within 2 min (active heartbeat).
                            // Do NOT include devices that are assigned to running sessions —
                            // they may have disconnected and will be unassigned by cleanup services.
                            connectedDevices = devices.Count(d =>
                                d.IsActive && d.LastSeen.HasValue && d.LastSeen.Value >= recentThreshold);
                        }

                        // Build device status map using same serverIsRunning logic
                        _deviceStatusMap.Clear();
                        foreach (var device in devices)
                        {
                            // This uses the same test as connectedDevices, so the map and the
                            // counter always agree.
                            bool isConnected = serverIsRunning && device.IsActive &&
                                device.LastSeen.HasValue && device.LastSeen.Value >= recentThreshold;

                            _deviceStatusMap[device.DeviceId] = DeviceStatusDto.FromDevice(device, isConnected);
                        }

                        DeviceConnected = connectedDevices;

                        // Ongoing - devices running active exam sessions (not devices assigned to any session)
                        DeviceOngoingTest = activeSessions.Count;

                        // Settings
                        // Load Server Name from SystemSettings
                        var systemNameSetting = systemSettings.FirstOrDefault(s => s.SettingKey == "SystemName" && s.Category == "Server");
                        if (systemNameSetting != null && !string.IsNullOrWhiteSpace(systemNameSetting.SettingValue))
                        {
                            SettingsName = systemNameSetting.SettingValue;
                        }
                        // Keep default "TelteDor CBT" if not set

                        SettingsCentreId = finalCenterCode;
                        // SettingsPcName already set in constructor
                        // SettingsIpAddress already set in constructor

                        // Load Refresh Interval from SystemSettings
                        var refreshIntervalSetting = systemSettings.FirstOrDefault(s => s.SettingKey == "RefreshInterval" && s.Category == "Server");
                        // Only the label changes here. The refresh loop's interval changes only
                        // through LoadRefreshIntervalAsync or the change event. A non-numeric
                        // value leaves the label as it was.
                        if (refreshIntervalSetting != null && !string.IsNullOrWhiteSpace(refreshIntervalSetting.SettingValue))
                        {
                            if (int.TryParse(refreshIntervalSetting.SettingValue, out var intervalSeconds))
                            {
                                SettingsRefreshInterval = $"{intervalSeconds} sec";
                            }
                        }
                        // Keep default "30 sec" if not set

                        // Overall Stats
                        TotalExams = TestTotal;
                        TotalStudents = CandidateTotal;
                        ActiveExams = TestOngoing; // Same as TestOngoing
                        CompletedExams = TestSubmitted; // Same as TestSubmitted
                    });

                    // Load Subscription Account data and update Quick Actions
                    await LoadSubscriptionAccountDataAsync();
                }
            }
            catch (Exception ex)
            {
                // Show the error to the user
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show($"Error loading dashboard data: {ex.Message}\n\nCheck debug output for details.",
                        "Dashboard Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
            finally
            {
                // Runs on both success and failure, so IsLoading never stays stuck on, and every
                // WaitAsync above gets exactly one Release.
                IsLoading = false;
                _dbOperationSemaphore.Release();
            }
        }

        /// <summary>
        /// Loads subscription account data independently; resilient to failures.
        /// </summary>
        private async Task LoadSubscriptionAccountDataAsync()
        {
            try
            {
                if (_subscriptionAccountService == null)
                    return;

                var account = await _subscriptionAccountService.GetCurrentAccountAsync();

                // A null account leaves the previous account values on screen rather than
                // resetting them to "N/A".
                if (account == null)
                    return;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Blank or whitespace fields are shown as "N/A", the same as when no account
                    // is loaded.
                    LicensedAccountName = !string.IsNullOrWhiteSpace(account.Name) ? account.Name : "N/A";
                    LicensedAccountEmail = !string.IsNullOrWhiteSpace(account.Email) ? account.Email : "N/A";
                    LicensedAccountPlanName = !string.IsNullOrWhiteSpace(account.PlanName) ? account.PlanName : "N/A";
                    LicensedAccountStatus = !string.IsNullOrWhiteSpace(account.Status) ? account.Status : "N/A";

                });
            }
            catch (Exception)
            {
                // Non-critical — dashboard continues to display other data normally.
            }
        }

        #endregion
    }
}
