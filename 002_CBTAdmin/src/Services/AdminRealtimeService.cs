/*
 * Keeps one SignalR hub connection for the admin app. It turns the hub's device status, webcam
 * frame and stream-stop messages into .NET events, and sends device and exam-session commands to
 * the hub. ConnectAsync must run first: it builds the hub URL, wires the handlers and the
 * reconnect hook, starts the connection and registers this machine as an admin with the current
 * auth token. Each send method checks that the shared _connection is Connected, invokes one hub
 * method and reports the outcome as true or false instead of throwing. DisconnectAsync, also
 * reached through DisposeAsync, drops the connection so a later ConnectAsync builds a fresh one.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using CBT.Shared.DTOs;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CBT.Admin.Services;

public class AdminRealtimeService : IAdminRealtimeService, IAsyncDisposable
{
    private readonly ILogger<AdminRealtimeService> _logger;
    private readonly IUserContextService _userContext;
    /// <summary>
    /// Null until ConnectAsync runs and again after DisconnectAsync; IsConnected and every send
    /// method treat null as not connected.
    /// </summary>
    private HubConnection? _connection;

    public event EventHandler<DeviceStatusDto>? DeviceStatusChanged;
    public event EventHandler<(string deviceId, byte[] frameData)>? WebcamFrameReceived;
    public event EventHandler<string>? WebcamStreamStopped;

    /// <summary>
    /// The property pattern is false for a null connection and for every state other than
    /// Connected, including Connecting and Reconnecting.
    /// </summary>
    public bool IsConnected => _connection is { State: HubConnectionState.Connected };

    public AdminRealtimeService(ILogger<AdminRealtimeService> logger, IUserContextService userContext)
    {
        _logger = logger;
        _userContext = userContext;
    }

    public async Task ConnectAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var hubUrl = BuildHubUrl(serverUrl);

            // A connection that is connected or still connecting is kept and serverUrl is ignored,
            // so a different URL does not switch hubs until DisconnectAsync runs; any other state
            // is disposed and replaced.
            if (_connection != null)
            {
                if (_connection.State == HubConnectionState.Connected ||
                    _connection.State == HubConnectionState.Connecting)
                {
                    _logger.LogInformation("AdminRealtimeService already connected to {HubUrl}", hubUrl);
                    return;
                }

                await _connection.DisposeAsync();
            }

            _connection = new HubConnectionBuilder()
                .WithUrl(hubUrl)
                .WithAutomaticReconnect()
                .Build();

            // Message names and type arguments must match what the hub sends; subscribers are
            // invoked from the connection's callbacks, not on the thread that called ConnectAsync.
            _connection.On<DeviceStatusDto>("DeviceStatusChanged", status =>
            {
                DeviceStatusChanged?.Invoke(this, status);
            });

            _connection.On<string, byte[]>("ReceiveWebcamFrame", (deviceId, frame) =>
            {
                WebcamFrameReceived?.Invoke(this, (deviceId, frame));
            });

            _connection.On<string>("WebcamStreamStopped", deviceId =>
            {
                WebcamStreamStopped?.Invoke(this, deviceId);
            });

            // This handler only logs, so after a close callers must call ConnectAsync again, which
            // disposes this connection and builds a new one.
            _connection.Closed += async (error) =>
            {
                _logger.LogWarning(error, "AdminRealtimeService SignalR connection closed");
                await Task.CompletedTask;
            };

            // The hub's admin group is per connection: register again on each reconnected connection
            var connection = _connection;
            // The lambda captures the local rather than the field, so it re-registers the
            // connection it was attached to even after _connection is replaced; the token is read
            // at reconnect time.
            connection.Reconnected += _ => connection.InvokeAsync("RegisterAdmin", Environment.MachineName, _userContext.AuthToken);

            await _connection.StartAsync(cancellationToken);

            // Registration needs an open connection, so it follows StartAsync; a failure here or
            // in any earlier step is logged and rethrown.
            await _connection.InvokeAsync("RegisterAdmin", Environment.MachineName, _userContext.AuthToken, cancellationToken);

            _logger.LogInformation("AdminRealtimeService connected to {HubUrl}", hubUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to admin SignalR hub at {ServerUrl}", serverUrl);
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_connection != null)
        {
            try
            {
                // Failures are only logged, and the finally clears the field either way, so the
                // next ConnectAsync always starts from scratch.
                await _connection.StopAsync(cancellationToken);
                await _connection.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while disconnecting admin SignalR connection");
            }
            finally
            {
                _connection = null;
            }
        }
    }

    private static string BuildHubUrl(string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            serverUrl = "http://localhost:8000";
        }

        var builder = new UriBuilder(serverUrl);

        if (builder.Host == "0.0.0.0")
        {
            builder.Host = "localhost";
        }

        // Ensure path ends with '/'
        if (!builder.Path.EndsWith("/"))
        {
            // Without the slash, "/api" plus "examhub" would give "/apiexamhub".
            builder.Path += "/";
        }

        builder.Path += "examhub";

        return builder.Uri.ToString();
    }

    public async Task<bool> SendCommandToDeviceAsync(string deviceId, string command, object? data = null, CancellationToken cancellationToken = default)
    {
        // Check and invoke are not atomic; if the connection drops in between, InvokeAsync throws
        // and the catch returns false.
        if (_connection == null || _connection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Cannot send command: SignalR connection is not established");
            return false;
        }

        try
        {
            // InvokeAsync waits for the hub method to finish, so true means the hub ran the call,
            // not that the device acted on it.
            await _connection.InvokeAsync("SendCommandToDevice", deviceId, command, data, cancellationToken);
            _logger.LogInformation("Command '{Command}' sent to device {DeviceId}", command, deviceId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send command '{Command}' to device {DeviceId}", command, deviceId);
            return false;
        }
    }

    public async Task<bool> SendCommandToAllDevicesAsync(string command, object? data = null, CancellationToken cancellationToken = default)
    {
        if (_connection == null || _connection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Cannot send command: SignalR connection is not established");
            return false;
        }

        try
        {
            await _connection.InvokeAsync("SendCommandToAllDevices", command, data, cancellationToken);
            _logger.LogInformation("Command '{Command}' sent to all devices", command);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send command '{Command}' to all devices", command);
            return false;
        }
    }

    public async Task<bool> SubmitOngoingExamAsync(int sessionId, CancellationToken cancellationToken = default)
    {
        if (_connection == null || _connection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Cannot submit exam: SignalR connection is not established");
            return false;
        }

        try
        {
            await _connection.InvokeAsync("SubmitOngoingExam", sessionId, cancellationToken);
            _logger.LogInformation("Force submit command sent for exam session {SessionId}", sessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send force submit command for exam session {SessionId}", sessionId);
            return false;
        }
    }

    public async Task<bool> LogoutOngoingExamAsync(int sessionId, CancellationToken cancellationToken = default)
    {
        if (_connection == null || _connection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Cannot logout exam: SignalR connection is not established");
            return false;
        }

        try
        {
            await _connection.InvokeAsync("LogoutOngoingExam", sessionId, cancellationToken);
            _logger.LogInformation("Force logout command sent for exam session {SessionId}", sessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send force logout command for exam session {SessionId}", sessionId);
            return false;
        }
    }

    public async Task<bool> StartWebcamStreamAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        if (_connection == null || _connection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Cannot start webcam stream: SignalR connection is not established");
            return false;
        }

        try
        {
            // Starting a stream uses the generic device-command hub method with "StreamWebcam" and
            // no data, while stopping has its own hub method.
            await _connection.InvokeAsync("SendCommandToDevice", deviceId, "StreamWebcam", null, cancellationToken);
            _logger.LogInformation("Start webcam stream command sent to device {DeviceId}", deviceId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send start webcam stream command to device {DeviceId}", deviceId);
            return false;
        }
    }

    public async Task<bool> StopWebcamStreamAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        if (_connection == null || _connection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Cannot stop webcam stream: SignalR connection is not established");
            return false;
        }

        try
        {
            await _connection.InvokeAsync("StopWebcamStream", deviceId, cancellationToken);
            _logger.LogInformation("Stop webcam stream command sent to device {DeviceId}", deviceId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send stop webcam stream command to device {DeviceId}", deviceId);
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // No token is passed, so disposal waits for StopAsync; errors are swallowed inside
        // DisconnectAsync.
        await DisconnectAsync();
    }
}
