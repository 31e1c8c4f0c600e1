using CBT.Shared.DTOs;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Interface for admin real-time update service
    /// </summary>
    public interface IAdminRealtimeService
    {
        /// <summary>
        /// Event fired when a device status changes
        /// </summary>
        event EventHandler<DeviceStatusDto> DeviceStatusChanged;
        
        /// <summary>
        /// Gets whether real-time connection is active
        /// </summary>
        bool IsConnected { get; }
        
        /// <summary>
        /// Connects to the SignalR hub
        /// </summary>
        /// <param name="serverUrl">Server URL</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task ConnectAsync(string serverUrl, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Disconnects from the SignalR hub
        /// </summary>
        Task DisconnectAsync(CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Sends command to specific device
        /// </summary>
        /// <param name="deviceId">Target device ID</param>
        /// <param name="command">Command string</param>
        /// <param name="data">Command data</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<bool> SendCommandToDeviceAsync(string deviceId, string command, object? data = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Sends command to all devices
        /// </summary>
        /// <param name="command">Command string</param>
        /// <param name="data">Command data</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<bool> SendCommandToAllDevicesAsync(string command, object? data = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Submits ongoing exam for specific user
        /// </summary>
        Task<bool> SubmitOngoingExamAsync(int sessionId, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Starts webcam streaming for specific device
        /// </summary>
        Task<bool> StartWebcamStreamAsync(string deviceId, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Stops webcam streaming for specific device
        /// </summary>
        Task<bool> StopWebcamStreamAsync(string deviceId, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Logs out user from ongoing exam (returning to dashboard)
        /// </summary>
        Task<bool> LogoutOngoingExamAsync(int sessionId, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Event fired when a webcam frame is received
        /// </summary>
        event EventHandler<(string deviceId, byte[] frameData)>? WebcamFrameReceived;
        
        /// <summary>
        /// Event fired when webcam streaming stops
        /// </summary>
        event EventHandler<string>? WebcamStreamStopped;
    }
}
