using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CBT.Admin.Services;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace CBT.Admin.ViewModels;

/// <summary>
/// One device's tile in the multi-device webcam stream window
/// </summary>
public partial class DeviceStreamItemViewModel : ObservableObject, IDisposable
{
    private readonly IAdminRealtimeService? _realtimeService;
    private readonly DispatcherTimer _frameTimer;
    private readonly object _frameLock = new object();
    private byte[]? _lastFrame;

    [ObservableProperty]
    private string _deviceId = string.Empty;

    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private BitmapImage? _currentFrame;

    [ObservableProperty]
    private bool _isStreaming;

    [ObservableProperty]
    private string _statusMessage = "Not connected";

    public DeviceStreamItemViewModel(IAdminRealtimeService realtimeService, Device device, bool isConnected)
    {
        _realtimeService = realtimeService;
        DeviceId = device.DeviceId ?? string.Empty;
        DeviceName = device.MachineName ?? "Unknown Device";
        IsConnected = isConnected;

        if (_realtimeService != null)
        {
            _realtimeService.WebcamFrameReceived += RealtimeService_WebcamFrameReceived;
            _realtimeService.WebcamStreamStopped += RealtimeService_WebcamStreamStopped;
        }

        // Display the latest frame at ~10 FPS
        _frameTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _frameTimer.Tick += FrameTimer_Tick;
        _frameTimer.Start();

        if (IsConnected)
        {
            _ = StartStreamingAsync();
        }
    }

    private async Task StartStreamingAsync()
    {
        try
        {
            StatusMessage = "Starting stream...";
            if (_realtimeService == null || !_realtimeService.IsConnected)
            {
                StatusMessage = "Not connected to server";
                return;
            }

            IsStreaming = await _realtimeService.StartWebcamStreamAsync(DeviceId);
            StatusMessage = IsStreaming ? "Streaming..." : "Failed to start stream";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error starting webcam stream for device {DeviceId}", DeviceId);
            StatusMessage = $"Error: {ex.Message}";
            IsStreaming = false;
        }
    }

    [RelayCommand]
    public async Task StopStreamingAsync()
    {
        try
        {
            if (IsStreaming && _realtimeService != null && _realtimeService.IsConnected)
            {
                await _realtimeService.StopWebcamStreamAsync(DeviceId);
            }
            IsStreaming = false;
            StatusMessage = "Stream stopped";
            CurrentFrame = null;
            lock (_frameLock)
            {
                _lastFrame = null;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error stopping webcam stream for device {DeviceId}", DeviceId);
            StatusMessage = $"Error stopping stream: {ex.Message}";
        }
    }

    private void RealtimeService_WebcamFrameReceived(object? sender, (string DeviceId, byte[] FrameData) e)
    {
        if (e.DeviceId != DeviceId || e.FrameData == null)
            return;

        var frameData = (byte[])e.FrameData.Clone();
        lock (_frameLock)
        {
            _lastFrame = frameData;
        }
    }

    private void FrameTimer_Tick(object? sender, EventArgs e)
    {
        byte[]? frameData;
        lock (_frameLock)
        {
            frameData = _lastFrame;
            _lastFrame = null;
        }

        if (frameData == null || frameData.Length == 0)
            return;

        try
        {
            using var ms = new MemoryStream(frameData);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            CurrentFrame = bitmap;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error decoding webcam frame for device {DeviceId}", DeviceId);
        }
    }

    private void RealtimeService_WebcamStreamStopped(object? sender, string deviceId)
    {
        if (deviceId != DeviceId)
            return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            IsStreaming = false;
            StatusMessage = "Stream stopped by client";
            CurrentFrame = null;
        });
    }

    public void Dispose()
    {
        _frameTimer.Stop();
        if (_realtimeService != null)
        {
            _realtimeService.WebcamFrameReceived -= RealtimeService_WebcamFrameReceived;
            _realtimeService.WebcamStreamStopped -= RealtimeService_WebcamStreamStopped;
        }

        _ = StopStreamingAsync();
    }
}
