/*
 * Shows one device's webcam stream by taking frames from the realtime service on any thread and
 * displaying them at a fixed rate on the UI thread. The frame event stores only the latest frame
 * under a lock. A 100 ms DispatcherTimer copies that frame, decodes it to a frozen BitmapImage and
 * sets CurrentFrame, so when frames arrive faster than ten a second the older ones are never
 * shown. A stop from either the user or the service halts the timer and clears the frame. Dispose
 * unsubscribes from the service and requests a stop.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;
using Serilog;

namespace CBT.Admin.ViewModels;

/// <summary>
/// ViewModel for webcam streaming window
/// </summary>
public partial class WebcamStreamViewModel : ObservableObject, IDisposable
{
    private readonly IAdminRealtimeService _realtimeService;
    private readonly DispatcherTimer _frameTimer;
    private readonly object _frameLock = new object();
    /// <summary>
    /// Holds the latest undecoded frame and is shared between the event handler and the timer tick.
    /// It is read and written only under _frameLock, and each new frame replaces the previous one.
    /// </summary>
    private byte[]? _lastFrame;

    /// <summary>
    /// Device ID being streamed
    /// </summary>
    [ObservableProperty]
    private string _deviceId = string.Empty;

    /// <summary>
    /// Device name being streamed
    /// </summary>
    [ObservableProperty]
    private string _deviceName = string.Empty;

    /// <summary>
    /// Current video frame as BitmapImage
    /// </summary>
    [ObservableProperty]
    private BitmapImage? _currentFrame;

    /// <summary>
    /// Whether streaming is currently active
    /// </summary>
    [ObservableProperty]
    private bool _isStreaming;

    /// <summary>
    /// Status message to display
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Connecting...";

    /// <summary>
    /// Whether we're currently connecting
    /// </summary>
    [ObservableProperty]
    private bool _isConnecting = true;

    /// <summary>
    /// Must run where Application.Current exists, because the timer is bound to its dispatcher.
    /// When startStreaming is false the timer still runs, but nothing here starts the stream.
    /// </summary>
    public WebcamStreamViewModel(IAdminRealtimeService realtimeService, string deviceId, string deviceName, bool startStreaming = true)
    {
        _realtimeService = realtimeService;
        DeviceId = deviceId;
        DeviceName = deviceName;

        // Subscribe to frame events
        if (_realtimeService != null)
        {
            // These handlers are removed in Dispose. Without that, the service would keep a
            // reference to this view model.
            _realtimeService.WebcamFrameReceived += RealtimeService_WebcamFrameReceived;
            _realtimeService.WebcamStreamStopped += RealtimeService_WebcamStreamStopped;
        }

        // Setup display timer (10 FPS display rate)
        _frameTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100) // ~10 FPS
        };
        _frameTimer.Tick += FrameTimer_Tick;
        // The timer starts at once, so ticks that come before the first frame find _lastFrame null
        // and do nothing.
        _frameTimer.Start();

        // Start streaming
        if (startStreaming)
            _ = StartStreamingAsync();
    }

    private async Task StartStreamingAsync()
    {
        try
        {
            IsConnecting = true;
            StatusMessage = "Starting stream...";

            // Without a live connection no request is sent, and the flags go straight to their
            // idle state.
            if (_realtimeService == null || !_realtimeService.IsConnected)
            {
                StatusMessage = "Not connected to server";
                IsStreaming = false;
                IsConnecting = false;
                return;
            }

            var success = await _realtimeService.StartWebcamStreamAsync(DeviceId);
            if (success)
            {
                IsStreaming = true;
                IsConnecting = false;
                StatusMessage = "Streaming...";
            }
            else
            {
                StatusMessage = "Failed to start stream";
                IsStreaming = false;
                IsConnecting = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error starting webcam stream for device {DeviceId}", DeviceId);
            StatusMessage = $"Error: {ex.Message}";
            IsStreaming = false;
            IsConnecting = false;
        }
    }

    [RelayCommand]
    public async Task StopStreamingAsync()
    {
        try
        {
            // IsStreaming is cleared before the awaited request, so the view shows the stop at
            // once. The request is skipped when disconnected, but the timer and frame are cleared
            // in both cases.
            IsStreaming = false;
            StatusMessage = "Stopping stream...";

            if (_realtimeService != null && _realtimeService.IsConnected)
            {
                await _realtimeService.StopWebcamStreamAsync(DeviceId);
            }

            StatusMessage = "Stream stopped";
            // Once the timer stops, frames stored later are never shown, and this method does not
            // restart it.
            _frameTimer.Stop();
            lock (_frameLock) _lastFrame = null;
            CurrentFrame = null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error stopping webcam stream for device {DeviceId}", DeviceId);
            StatusMessage = $"Error stopping stream: {ex.Message}";
        }
    }

    private void RealtimeService_WebcamFrameReceived(object? sender, (string DeviceId, byte[] FrameData) e)
    {
        // Frames tagged with any other device ID are ignored.
        if (e.DeviceId != DeviceId)
            return;

        // Store frame data - create a copy to avoid threading issues
        var frameData = new byte[e.FrameData.Length];
        // The copy is taken outside the lock to keep the lock short, and it detaches the stored
        // array from the event's caller.
        Array.Copy(e.FrameData, frameData, e.FrameData.Length);
        
        lock (_frameLock)
        {
            _lastFrame = frameData;
        }
    }

    private void FrameTimer_Tick(object? sender, EventArgs e)
    {
        byte[]? frameData = null;
        
        // Get the latest frame
        lock (_frameLock)
        {
            // An empty array counts as no frame, so the current image stays on screen.
            if (_lastFrame != null && _lastFrame.Length > 0)
            {
                // Make a copy to avoid threading issues
                frameData = new byte[_lastFrame.Length];
                // Copying under the lock and decoding outside it keeps decode time from blocking
                // incoming frames. The same frame is decoded again on every tick until a newer one
                // arrives.
                Array.Copy(_lastFrame, frameData, _lastFrame.Length);
            }
        }

        if (frameData != null)
        {
            try
            {
                // Create a new MemoryStream for each frame to avoid closed stream issues
                using (var ms = new MemoryStream(frameData))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = ms;
                    // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                    // right after. Freeze makes the bitmap immutable so it can be used across
                    // threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze(); // Freeze for better performance

                    CurrentFrame = bitmap;
                }
            }
            catch (Exception ex)
            {
                // A frame that fails to decode is logged and skipped, and CurrentFrame keeps the
                // last good image.
                Log.Warning(ex, "Error decoding webcam frame");
            }
        }
    }

    private void RealtimeService_WebcamStreamStopped(object? sender, string deviceId)
    {
        if (deviceId != DeviceId)
            return;

        // Bound properties and the dispatcher timer are changed on the UI dispatcher because this
        // event may be raised on another thread. Invoke blocks the caller until the changes are
        // done.
        Application.Current.Dispatcher.Invoke(() =>
        {
            IsStreaming = false;
            StatusMessage = "Stream stopped by client";
            _frameTimer.Stop();
            lock (_frameLock) _lastFrame = null;
            CurrentFrame = null;
        });
    }

    public void Dispose()
    {
        // The stop request is not awaited, so its outcome appears only in the log and in
        // StatusMessage.
        _frameTimer?.Stop();
        if (_realtimeService != null)
        {
            _realtimeService.WebcamFrameReceived -= RealtimeService_WebcamFrameReceived;
            _realtimeService.WebcamStreamStopped -= RealtimeService_WebcamStreamStopped;
        }

        // Stop streaming when disposed
        _ = StopStreamingAsync();
    }
}
