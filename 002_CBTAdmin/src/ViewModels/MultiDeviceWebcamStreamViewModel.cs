/*
 * Builds one stream item per known device so their webcam feeds can be watched together, loading
 * the device list once from the constructor and again on each refresh. Devices come from the
 * monitoring view model's list when one is supplied and non-empty, otherwise from the database.
 * The item collection is rebuilt on the UI thread, and any previous items are disposed first.
 * Items share the single realtime service. Stopping all streams and disposal both act on whatever
 * items exist at that moment.
 */
using System.Collections.ObjectModel;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;

namespace CBT.Admin.ViewModels;

public partial class MultiDeviceWebcamStreamViewModel : ObservableObject, IDisposable
{
    private readonly IAdminRealtimeService _realtimeService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly MonitoringViewModel? _monitoringViewModel;

    [ObservableProperty]
    private ObservableCollection<DeviceStreamItemViewModel> _deviceStreams = new();

    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _statusMessage = "Loading devices...";

    public MultiDeviceWebcamStreamViewModel(
        IAdminRealtimeService realtimeService,
        IUnitOfWork unitOfWork,
        MonitoringViewModel? monitoringViewModel = null)
    {
        _realtimeService = realtimeService;
        _unitOfWork = unitOfWork;
        _monitoringViewModel = monitoringViewModel;
        
        // Started without awaiting, so the view can bind before devices arrive, while IsLoading
        // starts true. Failures are caught and shown in StatusMessage.
        _ = LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading devices...";

            // Try to get devices from monitoring view model first
            List<Device> devices = new();
            
            if (_monitoringViewModel != null)
            {
                // AllDevices is read inside Dispatcher.Invoke, which snapshots the UI-owned
                // collection on the UI thread before any await.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    devices = _monitoringViewModel.AllDevices.ToList();
                });
            }

            // If no devices from monitoring view model, get from database
            if (devices.Count == 0 && _unitOfWork != null)
            {
                var dbDevices = await _unitOfWork.Devices.GetAllAsync();
                devices = dbDevices.ToList();
            }

            // Create device stream view models
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Old items are disposed before the clear so that a refresh does not leave earlier
                // streams holding resources.
                foreach (var stream in DeviceStreams) stream.Dispose();
                DeviceStreams.Clear();
                
                foreach (var device in devices)
                {
                    // Check if device is connected
                    bool isConnected = false;
                    if (_monitoringViewModel != null)
                    {
                        isConnected = _monitoringViewModel.IsDeviceConnected(device);
                    }
                    else
                    {
                        // Fallback: check LastSeen
                        isConnected = device.IsActive && device.LastSeen.HasValue &&
                                     (DateTime.UtcNow - device.LastSeen.Value).TotalMinutes < 2;
                    }

                    var streamVm = new DeviceStreamItemViewModel(_realtimeService, device, isConnected);
                    DeviceStreams.Add(streamVm);
                }

                StatusMessage = $"Monitoring {DeviceStreams.Count} device(s)";
                IsLoading = false;
            });

            Serilog.Log.Information("Loaded {Count} devices for webcam streaming", devices.Count);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error loading devices for webcam streaming");
            // The status is reset on the UI thread so the loading indicator clears even when
            // loading fails.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = $"Error: {ex.Message}";
                IsLoading = false;
            });
        }
    }

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        await LoadDevicesAsync();
    }

    [RelayCommand]
    private async Task StopAllStreamsAsync()
    {
        try
        {
            // Every item is asked to stop at once. WhenAll rethrows one failure after all the
            // stops finish, and that failure is only logged.
            var tasks = DeviceStreams.Select(stream => stream.StopStreamingAsync());
            await Task.WhenAll(tasks);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error stopping all webcam streams");
        }
    }

    public void Dispose()
    {
        foreach (var stream in DeviceStreams)
        {
            stream.Dispose();
        }
        DeviceStreams.Clear();
    }
}
