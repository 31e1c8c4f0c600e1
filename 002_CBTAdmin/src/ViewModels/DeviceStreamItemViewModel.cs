using CBT.Admin.Services;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels;

/// <summary>
/// One device's tile in the multi-device webcam stream window: the single-device stream, started when the device is connected
/// </summary>
public partial class DeviceStreamItemViewModel : WebcamStreamViewModel
{
    [ObservableProperty]
    private bool _isConnected;

    public DeviceStreamItemViewModel(IAdminRealtimeService realtimeService, Device device, bool isConnected)
        : base(realtimeService, device.DeviceId, device.MachineName, startStreaming: isConnected)
    {
        IsConnected = isConnected;
        if (!isConnected)
            StatusMessage = "Not connected";
    }
}
