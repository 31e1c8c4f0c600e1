using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;
using CBT.Admin.Server.Services;
using CBT.Shared.Models;
using CBT.Data.UnitOfWork;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace CBT.Admin.ViewModels;

public partial class MonitoringViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IExamService _examService;
    private readonly CBT.Admin.Services.IAdminRealtimeService? _realtimeService;
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// One slot, so device loads, session loads and the statistics session query run one at a time
    /// against the shared unit of work. Overlapping timer ticks and realtime reloads queue here
    /// instead of running in parallel.
    /// </summary>
    private readonly SemaphoreSlim _dbOperationSemaphore = new SemaphoreSlim(1, 1); // Prevent concurrent database access

    [ObservableProperty]
    private ObservableCollection<Device> _devices = new();

    [ObservableProperty]
    private Device? _selectedDevice;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool? _selectedStatusFilter;

    // Sorting properties
    [ObservableProperty]
    private DeviceSortField _sortField = DeviceSortField.RegisteredAt;

    [ObservableProperty]
    private SortDirection _sortDirection = SortDirection.Descending;

    // Pagination properties
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 10; // Default page size

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalItems;

    [ObservableProperty]
    private ObservableCollection<int> _pageNumbers = new();

    // Summary Statistics
    [ObservableProperty]
    private int _totalDevices;

    [ObservableProperty]
    private int _connectedDevices;

    [ObservableProperty]
    private int _ongoingTests;

    [ObservableProperty]
    private ObservableCollection<ExamSession> _activeSessions = new();

    [ObservableProperty]
    private ExamSession? _selectedSession;

    [ObservableProperty]
    private bool _isAutoRefreshEnabled = true;

    [ObservableProperty]
    private int _refreshInterval = 3; // seconds

    [ObservableProperty]
    private bool _isServerRunning = false; // Track if the embedded server is running

    // Event to notify when connected devices count changes
    public event EventHandler<int>? ConnectedDevicesChanged;

    // Store all devices for filtering
    private ObservableCollection<Device> _allDevices = new();
    
    // Store filtered devices for pagination
    private ObservableCollection<Device> _filteredDevices = new();

    // Public accessor for AllDevices
    public ObservableCollection<Device> AllDevices => _allDevices;

    /// <summary>
    /// realtimeService is optional. Without it there are no realtime reloads, and every send method
    /// returns false.
    /// </summary>
    public MonitoringViewModel(IUnitOfWork unitOfWork, IExamService examService, CBT.Admin.Services.IAdminRealtimeService? realtimeService = null)
    {
        _unitOfWork = unitOfWork;
        _examService = examService;
        _realtimeService = realtimeService;
        
        // Subscribe to device status changes via SignalR
        if (_realtimeService != null)
        {
            // Every status event starts a full reload. Bursts of events run as queued reloads, one
            // after another.
            _realtimeService.DeviceStatusChanged += RealtimeService_DeviceStatusChanged;
        }
    }

    [RelayCommand]
    public async Task LoadDevicesAsync()
    {
        // The semaphore is acquired outside the try, so the finally only releases a slot this call
        // actually holds.
        await _dbOperationSemaphore.WaitAsync();
        try
        {
            // Ensure this runs on the UI thread to avoid context issues
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = true;
            });

            // Clear the change tracker to ensure we get fresh data from the database
            // This is important when other processes (like Server.exe) have updated the database
            if (_unitOfWork != null)
            {
                // Clear any cached data
                if (_unitOfWork is CBT.Data.UnitOfWork.UnitOfWork uow)
                {
                    // Clearing the tracker makes the next query build new entities from the
                    // current rows instead of returning instances already tracked with older
                    // values. This only happens when the unit of work is the concrete UnitOfWork
                    // type.
                    uow.Context.ChangeTracker.Clear();
                }
                
                // Execute the query with a fresh context
                var devicesList = (await _unitOfWork.Devices.GetAllAsync()).ToList();
                
                // Collect the user ids referenced by devices
                var userIds = devicesList
                    .Where(d => d.UserId.HasValue)
                    .Select(d => d.UserId!.Value)
                    .Distinct()
                    .ToList();
                
                // Manually load users if needed
                var users = new Dictionary<int, User>();
                // With no referenced users, the user query is skipped entirely.
                if (userIds.Any())
                {
                    // A second check is needed because the earlier pattern variable is scoped to
                    // its own if.
                    if (_unitOfWork is CBT.Data.UnitOfWork.UnitOfWork uow2)
                    {
                        // With the tracker cleared, the devices above are no longer tracked, so EF
                        // will not link the loaded users to them through navigation fix-up. That
                        // is why users are assigned to devices by hand below.
                        uow2.Context.ChangeTracker.Clear();
                    }
                    
                    foreach (var user in await _unitOfWork.Users.FindAsync(u => userIds.Contains(u.Id)))
                    {
                        // The indexer is used instead of Add, so a repeated id overwrites the
                        // entry instead of throwing.
                        users[user.Id] = user;
                    }
                }
                
                // Debug: Log current UTC time and device LastSeen times in this query context
                var queryEndTime = DateTime.UtcNow;
                
                foreach (var device in devicesList)
                {
                    if (device.LastSeen.HasValue)
                    {
                        var timeDiff = queryEndTime - device.LastSeen.Value;
                        // The 10-second RECENT/OLD label only affects this debug output. The
                        // connection rule elsewhere uses two minutes.
                        var isRecent = timeDiff.TotalSeconds <= 10;
                        System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] DB query at {queryEndTime:yyyy-MM-dd HH:mm:ss.fff} UTC: Device {device.Id} ({device.DeviceId}) - LastSeen={device.LastSeen.Value:yyyy-MM-dd HH:mm:ss.fff} UTC, Kind={device.LastSeen.Value.Kind}, Age={timeDiff.TotalSeconds:F3}s, Status={(isRecent ? "RECENT" : "OLD")}");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] DB query at {queryEndTime:yyyy-MM-dd HH:mm:ss.fff} UTC: Device {device.Id} ({device.DeviceId}) - LastSeen=NULL");
                    }
                }
                
                // Assign users to devices
                foreach (var device in devicesList)
                {
                    if (device.UserId.HasValue)
                    {
                        if (users.TryGetValue(device.UserId.Value, out var user))
                        {
                            // When no matching user was loaded, the device keeps its current User
                            // value.
                            device.User = user;
                        }
                    }
                }
                
                // Update the collection on UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The contents are replaced instead of the instance, so anything holding
                    // AllDevices keeps a valid reference.
                    _allDevices.Clear();
                    foreach (var device in devicesList)
                    {
                        _allDevices.Add(device);
                    }
                });

                // Update summary statistics
                await LoadSummaryStatisticsAsync(useSemaphore: false);

                // Apply filtering and pagination
                Application.Current.Dispatcher.Invoke(() => FilterDevices());
            }
        }
        catch (Exception ex)
        {
            // Log the full exception for debugging
            System.Diagnostics.Debug.WriteLine($"MonitoringViewModel.LoadDevicesAsync error: {ex}");
            System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            System.Diagnostics.Debug.WriteLine($"Inner exception: {ex.InnerException?.Message}");
            
            // This dialog also appears when the load was started by the timer or by a realtime
            // event.
            MessageBox.Show($"Error loading devices: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // IsLoading is reset and the slot released on both success and failure.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = false;
            });
            _dbOperationSemaphore.Release();
        }
    }

    /// <summary>
    /// Counts come from the cached _allDevices, so this must run after LoadDevicesAsync has
    /// refilled it. LoadDevicesAsync already holds the semaphore when it calls this and passes
    /// useSemaphore false, because SemaphoreSlim is not reentrant and a second WaitAsync on the
    /// same one-slot semaphore would wait forever. Every other caller must leave useSemaphore true.
    /// </summary>
    private async Task LoadSummaryStatisticsAsync(bool useSemaphore = true)
    {
        if (_unitOfWork == null)
        {
            System.Diagnostics.Debug.WriteLine("[MonitoringViewModel] LoadSummaryStatisticsAsync: _unitOfWork is null");
            return;
        }

        try
        {
            System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] LoadSummaryStatisticsAsync: Starting, _allDevices.Count = {_allDevices.Count}");
            
            // Use cached _allDevices instead of querying database to avoid timing issues
            // Count total devices from cached collection (already loaded by LoadDevicesAsync)
            var totalDevices = _allDevices.Count;
            System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Using cached device list for statistics: {totalDevices} total devices");
            
            // Calculate connected devices using the same logic as IsDeviceConnected method
            var connectedDevices = 0;
            if (IsServerRunning)
            {
                // DateTime comparison ignores Kind, so this threshold only holds if LastSeen is
                // stored in UTC. The debug log in LoadDevicesAsync prints Kind for that reason.
                var recentThreshold = DateTime.UtcNow.AddMinutes(-2); // 2 minutes heartbeat threshold
                
                // Use cached _allDevices instead of querying database to avoid stale data
                connectedDevices = _allDevices.Count(d =>
                {
                    // Device must be active
                    if (!d.IsActive)
                        return false;
                    
                    // Server must have seen the device recently (within 2 minutes) - matches IsDeviceConnected logic
                    if (d.LastSeen.HasValue)
                    {
                        // The bound is inclusive. At 10:00:00 UTC the threshold is 09:58:00, so a
                        // device last seen at 09:58:00 counts as connected and one seen at
                        // 09:57:59 does not.
                        return d.LastSeen.Value >= recentThreshold;
                    }
                    
                    return false;
                });
            }

            // Count ongoing tests (exam sessions with Status = InProgress)
            var ongoingTests = 0;
            if (useSemaphore)
            {
                await _dbOperationSemaphore.WaitAsync();
            }
            
            try
            {
                System.Diagnostics.Debug.WriteLine("[MonitoringViewModel] Querying ongoing tests from database");
                // This is the only database query in the statistics. It runs under the semaphore
                // unless the caller already holds it.
                var activeSessions = await _unitOfWork.ExamSessions.FindAsync(s => s.Status == ExamSessionStatus.InProgress);
                ongoingTests = activeSessions.Count();
                System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Found {ongoingTests} ongoing tests");
            }
            finally
            {
                if (useSemaphore)
                {
                    _dbOperationSemaphore.Release();
                }
            }

            // Update observable properties on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                TotalDevices = totalDevices;
                // ConnectedDevicesChanged fires only when the count changes, and always on the UI
                // thread because it is raised inside Dispatcher.Invoke.
                var previousConnected = ConnectedDevices;
                ConnectedDevices = connectedDevices;
                // Trigger connected devices changed event for server dashboard when the count changes
                if (previousConnected != connectedDevices)
                {
                    System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Triggering ConnectedDevicesChanged event: {connectedDevices} (previous: {previousConnected})");
                    ConnectedDevicesChanged?.Invoke(this, connectedDevices);
                }
                OngoingTests = ongoingTests;
                System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Statistics updated: TotalDevices={TotalDevices}, ConnectedDevices={ConnectedDevices}, OngoingTests={OngoingTests}");
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the displayed statistics keep their previous values.
            System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] LoadSummaryStatisticsAsync error: {ex.Message}");
            System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Stack trace: {ex.StackTrace}");
        }
    }

    private void FilterDevices()
    {
        var filtered = _allDevices.AsEnumerable();

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Matching is case-insensitive through ToLower, which uses the current culture, on
            // both the search text and the fields.
            var searchLower = SearchText.ToLower();
            filtered = filtered.Where(d =>
                (d.MachineName != null && d.MachineName.ToLower().Contains(searchLower)) ||
                (d.DeviceId != null && d.DeviceId.ToLower().Contains(searchLower)) ||
                (d.IPAddress != null && d.IPAddress.ToLower().Contains(searchLower)) ||
                (d.User != null && d.User.Username.ToLower().Contains(searchLower)) ||
                (d.User != null && d.User.FullName != null && d.User.FullName.ToLower().Contains(searchLower)));
        }

        // Apply status filter
        if (SelectedStatusFilter.HasValue)
        {
            // True keeps only connected devices. False keeps the rest. When the server is stopped
            // the false branch adds no filter, so every device is listed as not connected,
            // matching IsDeviceConnected.
            if (SelectedStatusFilter.Value)
            {
                // Filter for connected devices only (IsActive = true AND heartbeat within 2 minutes AND server running)
                if (IsServerRunning)
                {
                    var recentThreshold = DateTime.UtcNow.AddMinutes(-2); // 2 minutes heartbeat threshold
                    
                    // The filter runs lazily when _filteredDevices is filled below, using the
                    // threshold captured on the line above.
                    filtered = filtered.Where(d =>
                    {
                        // Device must be active
                        if (!d.IsActive)
                            return false;
                        
                        // Server must have seen the device recently (within 2 minutes)
                        if (d.LastSeen.HasValue)
                        {
                            return d.LastSeen.Value >= recentThreshold;
                        }
                        
                        return false;
                    });
                }
                else
                {
                    // When server is stopped, don't show any devices in "Connected" filter
                    filtered = Enumerable.Empty<Device>();
                }
            }
            else
            {
                // Filter for not connected devices (IsActive = false OR no recent heartbeat OR server stopped)
                if (IsServerRunning)
                {
                    var recentThreshold = DateTime.UtcNow.AddMinutes(-2); // 2 minutes heartbeat threshold
                    
                    filtered = filtered.Where(d =>
                    {
                        // Device is not connected if it's inactive
                        if (!d.IsActive)
                            return true;
                        
                        // Device is not connected if it hasn't sent a heartbeat recently
                        if (d.LastSeen.HasValue)
                        {
                            return d.LastSeen.Value < recentThreshold;
                        }
                        
                        // Device is not connected if it has no LastSeen timestamp
                        return true;
                    });
                }
            }
        }

        // Apply sorting
        filtered = SortDirection == SortDirection.Ascending 
            ? ApplySortAscending(filtered)
            : ApplySortDescending(filtered);

        // Update filtered collection for pagination
        if (Application.Current.Dispatcher.CheckAccess())
        {
            // Enumerating the lazy query here reads _allDevices and never _filteredDevices, so
            // clearing first is safe.
            _filteredDevices.Clear();
            foreach (var device in filtered)
            {
                _filteredDevices.Add(device);
            }
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _filteredDevices.Clear();
                foreach (var device in filtered)
                {
                    _filteredDevices.Add(device);
                }
            });
        }

        // Update pagination properties
        var totalItems = _filteredDevices.Count;
        // Example: 23 items at PageSize 10 gives 3 pages. 0 items gives 0, which is raised to 1 so
        // the pager always shows one page. PageSize must be positive.
        var totalPages = (int)Math.Ceiling((double)totalItems / PageSize);
        if (totalPages == 0) totalPages = 1;
        
        // Ensure current page is valid
        var currentPage = CurrentPage;
        // The page is only clamped downward. For example, after a filter leaves 2 pages, page 5
        // becomes page 2.
        if (currentPage > totalPages)
            currentPage = totalPages;
        
        // Update UI properties on the UI thread
        if (Application.Current.Dispatcher.CheckAccess())
        {
            TotalItems = totalItems;
            TotalPages = totalPages;
            // When the page does change, OnCurrentPageChanged repaginates at once, and the calls
            // below repeat it with the same result.
            if (CurrentPage != currentPage)
                CurrentPage = currentPage;
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() => 
            {
                TotalItems = totalItems;
                TotalPages = totalPages;
                if (CurrentPage != currentPage)
                    CurrentPage = currentPage;
            });
        }
        
        // Load paginated data from filtered list
        ApplyPagination();
        
        // Update page numbers for pagination UI
        UpdatePageNumbers();
        // These are computed properties with no generated change notification, so bindings are
        // told about them here.
        OnPropertyChanged(nameof(CanGoToPreviousPage));
        OnPropertyChanged(nameof(CanGoToNextPage));
        OnPropertyChanged(nameof(StartIndex));
        OnPropertyChanged(nameof(EndIndex));
        }

    /// <summary>
    /// Status sorts false before true, so disconnected devices come first in ascending order. A
    /// null LastSeen is treated as DateTime.MinValue, putting never-seen devices first when
    /// ascending and last when descending. OrderBy is stable, so ties keep the order of
    /// _allDevices.
    /// </summary>
    private IEnumerable<Device> ApplySortAscending(IEnumerable<Device> devices)
    {
        return SortField switch
        {
            DeviceSortField.DeviceName => devices.OrderBy(d => d.MachineName ?? string.Empty),
            DeviceSortField.DeviceId => devices.OrderBy(d => d.DeviceId ?? string.Empty),
            DeviceSortField.UserName => devices.OrderBy(d => d.User?.Username ?? string.Empty),
            DeviceSortField.IPAddress => devices.OrderBy(d => d.IPAddress ?? string.Empty),
            DeviceSortField.SeatNumber => devices.OrderBy(d => d.SeatNumber ?? string.Empty),
            DeviceSortField.RegisteredAt => devices.OrderBy(d => d.RegisteredAt),
            DeviceSortField.LastSeen => devices.OrderBy(d => d.LastSeen ?? DateTime.MinValue),
            DeviceSortField.Status => devices.OrderBy(d => IsDeviceConnected(d)),
            _ => devices.OrderBy(d => d.RegisteredAt)
        };
    }

    private IEnumerable<Device> ApplySortDescending(IEnumerable<Device> devices)
    {
        return SortField switch
        {
            DeviceSortField.DeviceName => devices.OrderByDescending(d => d.MachineName ?? string.Empty),
            DeviceSortField.DeviceId => devices.OrderByDescending(d => d.DeviceId ?? string.Empty),
            DeviceSortField.UserName => devices.OrderByDescending(d => d.User?.Username ?? string.Empty),
            DeviceSortField.IPAddress => devices.OrderByDescending(d => d.IPAddress ?? string.Empty),
            DeviceSortField.SeatNumber => devices.OrderByDescending(d => d.SeatNumber ?? string.Empty),
            DeviceSortField.RegisteredAt => devices.OrderByDescending(d => d.RegisteredAt),
            DeviceSortField.LastSeen => devices.OrderByDescending(d => d.LastSeen ?? DateTime.MinValue),
            DeviceSortField.Status => devices.OrderByDescending(d => IsDeviceConnected(d)),
            _ => devices.OrderByDescending(d => d.RegisteredAt)
        };
    }

    /// <summary>
    /// Determines if a device is currently connected based on:
    /// 1. Server is running (required for connections)
    /// 2. Device IsActive property
    /// 3. Recent heartbeat from server (within last 2 minutes)
    /// </summary>
    public bool IsDeviceConnected(Device device)
    {
        // If server is not running, all devices are disconnected
        if (!IsServerRunning)
            return false;
        
        // Device must be active
        if (!device.IsActive)
            return false;
        
        // Device must have recent LastSeen timestamp (within 2 minutes) - this is set by server heartbeat
        if (!device.LastSeen.HasValue)
            return false;
        
        // The same two-minute, active-only, server-running rule is repeated in
        // LoadSummaryStatisticsAsync, FilterDevices and OnIsServerRunningChanged. Change all of
        // them together or the counts and filters will disagree.
        var recentThreshold = DateTime.UtcNow.AddMinutes(-2); // 2 minutes heartbeat threshold
        
        return device.LastSeen.Value >= recentThreshold;
    }

    public async Task<bool> SendCommandToAllDevicesAsync(string command)
    {
        // These send methods report false instead of throwing when no realtime service is
        // connected or the send fails.
        if (_realtimeService == null || !_realtimeService.IsConnected)
        {
            System.Diagnostics.Debug.WriteLine("Cannot send command - SignalR service not connected");
            return false;
        }

        try
        {
            return await _realtimeService.SendCommandToAllDevicesAsync(command);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error sending command to all devices: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends a command to a specific device by DeviceId via SignalR.
    /// </summary>
    public async Task<bool> SendCommandToDeviceAsync(string deviceId, string command)
    {
        if (_realtimeService == null || !_realtimeService.IsConnected)
        {
            System.Diagnostics.Debug.WriteLine($"Cannot send command to device {deviceId} - SignalR service not connected");
            return false;
        }

        try
        {
            return await _realtimeService.SendCommandToDeviceAsync(deviceId, command);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error sending command to device {deviceId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends SubmitExam command for the ongoing exam session of a device via SignalR.
    /// </summary>
    public async Task<bool> SendSubmitExamCommandToDeviceAsync(string deviceId, int sessionId)
    {
        if (_realtimeService == null || !_realtimeService.IsConnected)
        {
            System.Diagnostics.Debug.WriteLine($"Cannot send submit exam command to device {deviceId} - SignalR service not connected");
            return false;
        }

        try
        {
            // The command is addressed by session. deviceId is only used in the log message.
            return await _realtimeService.SubmitOngoingExamAsync(sessionId);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error sending submit exam command to device {deviceId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends LogoutExam command for the ongoing exam session of a device via SignalR.
    /// </summary>
    public async Task<bool> SendLogoutExamCommandToDeviceAsync(string deviceId, int sessionId)
    {
        if (_realtimeService == null || !_realtimeService.IsConnected)
        {
            System.Diagnostics.Debug.WriteLine($"Cannot send logout exam command to device {deviceId} - SignalR service not connected");
            return false;
        }

        try
        {
            return await _realtimeService.LogoutOngoingExamAsync(sessionId);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error sending logout exam command to device {deviceId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends SubmitExam command to all devices running this session (identified by SessionId) via SignalR.
    /// </summary>
    public async Task<bool> SendSubmitExamCommandAsync(int sessionId)
    {
        if (_realtimeService == null || !_realtimeService.IsConnected)
        {
            System.Diagnostics.Debug.WriteLine($"Cannot send submit exam command for session {sessionId} - SignalR service not connected");
            return false;
        }

        try
        {
            return await _realtimeService.SubmitOngoingExamAsync(sessionId);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error sending submit exam command for session {sessionId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends LogoutExam command to all devices running this session (identified by SessionId) via SignalR.
    /// </summary>
    public async Task<bool> SendLogoutExamCommandAsync(int sessionId)
    {
        if (_realtimeService == null || !_realtimeService.IsConnected)
        {
            System.Diagnostics.Debug.WriteLine($"Cannot send logout exam command for session {sessionId} - SignalR service not connected");
            return false;
        }

        try
        {
            return await _realtimeService.LogoutOngoingExamAsync(sessionId);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error sending logout exam command for session {sessionId}: {ex.Message}");
            return false;
        }
    }

    private void ApplyPagination()
    {
        // Example: page 3 with PageSize 10 starts at index 20. With 23 filtered devices, endIndex
        // is clamped to 23, so indices 20 to 22 are shown.
        var startIndex = (CurrentPage - 1) * PageSize;
        var endIndex = Math.Min(startIndex + PageSize, _filteredDevices.Count);

        if (Application.Current.Dispatcher.CheckAccess())
        {
            Devices.Clear();
            for (int i = startIndex; i < endIndex; i++)
            {
                Devices.Add(_filteredDevices[i]);
            }
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Devices.Clear();
                for (int i = startIndex; i < endIndex; i++)
                {
                    Devices.Add(_filteredDevices[i]);
                }
            });
        }
    }

    private void UpdatePageNumbers()
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            UpdatePageNumbersInternal();
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() => UpdatePageNumbersInternal());
        }
    }

    private void UpdatePageNumbersInternal()
    {
        PageNumbers.Clear();
        
        // Page numbers for the pager; -1 stands for an ellipsis. Up to 7 pages are all listed. For
        // 10 pages on page 5 the list is 1, -1, 4, 5, 6, -1, 10. On page 1 it is 1, 2, -1, 10. On
        // page 3 it is 1, 2, 3, 4, -1, 10, with no leading ellipsis because 3 is not greater than
        // 3.
        if (TotalPages <= 7)
        {
            for (int i = 1; i <= TotalPages; i++)
            {
                PageNumbers.Add(i);
            }
        }
        else
        {
            PageNumbers.Add(1);
            if (CurrentPage > 3)
                PageNumbers.Add(-1);
            
            var startPage = Math.Max(2, CurrentPage - 1);
            var endPage = Math.Min(TotalPages - 1, CurrentPage + 1);
            
            for (int i = startPage; i <= endPage; i++)
            {
                PageNumbers.Add(i);
            }
            
            if (CurrentPage < TotalPages - 2)
                PageNumbers.Add(-1);
            
            PageNumbers.Add(TotalPages);
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        SelectedStatusFilter = null;
        CurrentPage = 1;
        FilterDevices();
    }

    [RelayCommand]
    private void GoToPreviousPage()
    {
        if (CanGoToPreviousPage)
        {
            // Changing CurrentPage runs OnCurrentPageChanged, which reloads the visible page.
            CurrentPage--;
        }
    }

    [RelayCommand]
    private void GoToNextPage()
    {
        if (CanGoToNextPage)
        {
            CurrentPage++;
        }
    }

    [RelayCommand]
    private void GoToPage(int pageNumber)
    {
        // This range check rejects the -1 ellipsis entries and out-of-range pages.
        if (pageNumber >= 1 && pageNumber <= TotalPages && pageNumber != CurrentPage)
        {
            CurrentPage = pageNumber;
        }
    }

    // Pagination properties for UI binding
    public bool CanGoToPreviousPage => CurrentPage > 1;
    public bool CanGoToNextPage => CurrentPage < TotalPages;
    public int StartIndex => (CurrentPage - 1) * PageSize + 1;
    /// <summary>
    /// Example: page 3 of 23 items at size 10 shows 21 to 23. With no items, StartIndex is 1 and
    /// EndIndex is 0.
    /// </summary>
    public int EndIndex => Math.Min(CurrentPage * PageSize, TotalItems);

    [RelayCommand]
    public async Task LoadActiveSessionsAsync()
    {
        await _dbOperationSemaphore.WaitAsync();
        try
        {
            if (_examService != null)
            {
                var sessions = await _examService.GetActiveSessionsAsync();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ActiveSessions.Clear();
                    foreach (var session in sessions)
                    {
                        ActiveSessions.Add(session);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Don't show error dialog if this is called from auto-refresh timer
            // Only show error if user explicitly requested it
            if (!IsAutoRefreshEnabled)
            {
                MessageBox.Show($"Error loading sessions: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            _dbOperationSemaphore.Release();
        }
    }

    [RelayCommand]
    private async Task TerminateSessionAsync(ExamSession session)
    {
        if (session == null)
            return;

        var result = MessageBox.Show(
            "Are you sure you want to terminate this exam session?",
            "Confirm Termination",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            // Endpoint removed - session termination no longer supported
            await LoadActiveSessionsAsync();
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDevicesAsync();
        await LoadActiveSessionsAsync();
    }

    public void StartMonitoring()
    {
        if (IsAutoRefreshEnabled)
        {
            StartAutoRefresh();
        }
    }

    private void StartAutoRefresh()
    {
        // Stopping first ensures at most one timer is ticking at a time.
        StopAutoRefresh();
        
        if (IsAutoRefreshEnabled)
        {
            // DispatcherTimer ticks on the UI thread. Because the handler is async, a new tick can
            // start while an earlier refresh is still awaiting; the semaphore serialises them. The
            // interval is read only here, so changing RefreshInterval needs a new timer.
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(RefreshInterval)
            };
            _refreshTimer.Tick += async (s, e) =>
            {
                // The handler is effectively async void. Without this catch, an exception would be
                // rethrown on the dispatcher.
                try
                {
                    // Call LoadDevicesAsync directly - it uses a proper semaphore
                    // This ensures DevicePage data is updated immediately after database changes
                    System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Auto-refresh timer fired at: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                    await LoadDevicesAsync();
                    // Each method takes and releases the semaphore itself, so these calls must
                    // stay sequential and not be nested inside one another.
                    await LoadActiveSessionsAsync();
                    // Also refresh summary statistics (its session query shares the unit of work: take the semaphore)
                    await LoadSummaryStatisticsAsync();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Error in auto-refresh timer: {ex.Message}");
                }
            };
            _refreshTimer.Start();
        }
    }

    private void StopAutoRefresh()
    {
        if (_refreshTimer != null)
        {
            _refreshTimer.Stop();
            // Clearing the field lets the next StartAutoRefresh skip stopping a timer that is
            // already gone.
            _refreshTimer = null;
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // If CurrentPage was not already 1, setting it runs OnCurrentPageChanged and pages the old
        // filtered list first. FilterDevices then rebuilds the list and pages it again, so the
        // final view is correct. If the page was already 1, only FilterDevices runs.
        CurrentPage = 1; // Reset to first page when filtering
        FilterDevices();
    }

    partial void OnSelectedStatusFilterChanged(bool? value)
    {
        CurrentPage = 1; // Reset to first page when filtering
        FilterDevices();
    }

    partial void OnSortFieldChanged(DeviceSortField value)
    {
        CurrentPage = 1; // Reset to first page when sorting
        FilterDevices();
    }

    partial void OnSortDirectionChanged(SortDirection value)
    {
        CurrentPage = 1; // Reset to first page when sorting
        FilterDevices();
    }

    partial void OnCurrentPageChanged(int value)
    {
        ApplyPagination();
        UpdatePageNumbers();
        OnPropertyChanged(nameof(CanGoToPreviousPage));
        OnPropertyChanged(nameof(CanGoToNextPage));
        OnPropertyChanged(nameof(StartIndex));
        OnPropertyChanged(nameof(EndIndex));
    }

    partial void OnPageSizeChanged(int value)
    {
        CurrentPage = 1; // Reset to first page when page size changes
        FilterDevices();
    }

    partial void OnIsAutoRefreshEnabledChanged(bool value)
    {
        if (value)
        {
            StartAutoRefresh();
        }
        else
        {
            StopAutoRefresh();
        }
    }

    partial void OnRefreshIntervalChanged(int value)
    {
        if (IsAutoRefreshEnabled)
        {
            // A restart is needed for the new interval to take effect.
            StartAutoRefresh(); // Restart with new interval
        }
    }

    /// <summary>
    /// Recalculates the counts from the cached list without touching the database, so OngoingTests
    /// is left unchanged. A stopped server forces the connected count to 0.
    /// </summary>
    partial void OnIsServerRunningChanged(bool value)
    {
        // Update statistics and filtered devices when server status changes
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Re-filter devices to update connection status display
            FilterDevices();
            
            // Also update statistics synchronously
            TotalDevices = _allDevices.Count;
            var recentThreshold = DateTime.UtcNow.AddMinutes(-2);
            var previousConnected = ConnectedDevices;
            var connectedDevices = value 
                ? _allDevices.Count(d => d.IsActive && d.LastSeen.HasValue && d.LastSeen.Value >= recentThreshold)
                : 0;
            ConnectedDevices = connectedDevices;
            // Notify the server dashboard when the count changes
            if (previousConnected != connectedDevices)
            {
                ConnectedDevicesChanged?.Invoke(this, connectedDevices);
            }
        });
    }

    // Event handler for SignalR device status changes - reload devices immediately
    private void RealtimeService_DeviceStatusChanged(object? sender, CBT.Shared.DTOs.DeviceStatusDto e)
    {
        // Reload devices immediately when any device status changes (registration, removal, connection changes)
        _ = RefreshDevicesFromRealtimeAsync();
    }

    // Background method to refresh devices from SignalR update (prevents UI freezing)
    private async Task RefreshDevicesFromRealtimeAsync()
    {
        // The call is fire-and-forget from the event handler, so any exception must be caught here
        // or it would go unobserved.
        try
        {
            // LoadDevicesAsync already handles UI thread marshalling internally and has its own semaphore
            await LoadDevicesAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MonitoringViewModel] Error refreshing devices from SignalR: {ex.Message}");
        }
    }
}
