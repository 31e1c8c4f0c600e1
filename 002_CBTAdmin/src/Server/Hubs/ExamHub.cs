/*
 * Links exam devices, student clients and admin dashboards over SignalR. Connections join
 * "Students" through RegisterClient or RegisterDevice, and "Admins" through RegisterAdmin.
 * RegisterAdmin also sets a per-connection IsAdmin flag, so it must succeed on the same connection
 * before any method that calls RequireAdmin. RegisterDevice records connection-to-device pairs in
 * the connection manager, which per-device commands and the disconnect handler read back.
 */
using System.Text;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using CBT.Admin.Server.Services;

namespace CBT.Admin.Server.Hubs;

public class ExamHub : Hub
{
    private readonly ILogger<ExamHub> _logger;
    private readonly IDeviceService _deviceService;
    private readonly DeviceConnectionManager _connectionManager;
    private readonly IAuthenticationService _authenticationService;

    public ExamHub(
        ILogger<ExamHub> logger, 
        IDeviceService deviceService,
        DeviceConnectionManager connectionManager,
        IAuthenticationService authenticationService)
    {
        _logger = logger;
        _deviceService = deviceService;
        _connectionManager = connectionManager;
        _authenticationService = authenticationService;
    }

    public override async Task OnConnectedAsync()
    {
        _logger.LogInformation("Client connected: " + Context.ConnectionId);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        _logger.LogInformation("Client disconnected: " + Context.ConnectionId);
        
        // RemoveMapping returns the device this connection served. The device is marked
        // disconnected, and its webcam-stop and status notices are sent, only when no other
        // connection remains for it. A device that drops one of two connections therefore stays
        // connected.
        var deviceId = _connectionManager.RemoveMapping(Context.ConnectionId);
        if (!string.IsNullOrWhiteSpace(deviceId) && _connectionManager.GetConnectionIds(deviceId).Count == 0)
        {
            await _deviceService.MarkDeviceDisconnectedAsync(deviceId);
            await Clients.Group("Admins").SendAsync("WebcamStreamStopped", deviceId);
            var device = await _deviceService.GetDeviceByDeviceIdAsync(deviceId);
            if (device != null)
            {
                await NotifyAdminsDeviceStatusAsync(device, false);
            }
        }

        await base.OnDisconnectedAsync(exception);
    }

    public async Task RegisterClient(string studentId, string machineName)
    {
        _logger.LogInformation("Student " + studentId + " registered from " + machineName);
        // Joining Students lets BroadcastMessage and SendCommandToAllDevices reach this
        // connection. StudentConnected goes to every other connection, admins included.
        await Groups.AddToGroupAsync(Context.ConnectionId, "Students");
        await Clients.Others.SendAsync("StudentConnected", studentId, machineName);
    }

    public async Task SubmitAnswer(SubmitAnswerRequest request)
    {
        _logger.LogInformation("Answer submitted for session " + request.ExamSessionId);
        await Clients.Group("Admins").SendAsync("AnswerSubmitted", request);
    }

    public Task RequestExam(int examId, int studentId)
    {
        _logger.LogInformation("Student " + studentId + " requested exam " + examId);
        return Task.CompletedTask;
    }

    public async Task<DeviceStatusDto> RegisterDevice(DeviceRegistrationRequest request)
    {
        var machineName = request.MachineName ?? string.Empty;

        var ipAddress = !string.IsNullOrWhiteSpace(request.IPAddress)
            ? request.IPAddress
            : Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "0.0.0.0";

        var device = await _deviceService.RegisterOrUpdateDeviceAsync(
            request.DeviceId,
            machineName,
            ipAddress,
            request.SeatNumber,
            request.UserId);

        // The map is keyed by the DeviceId returned from the service, and per-device commands and
        // the disconnect handler look it up.
        _connectionManager.MapDevice(Context.ConnectionId, device.DeviceId);
        await Groups.AddToGroupAsync(Context.ConnectionId, "Students");
        await NotifyAdminsDeviceStatusAsync(device, true);

        return DeviceStatusDto.FromDevice(device, true);
    }

    /// <summary>
    /// Unlike HeartBeat below, which only relays a session id and time, this stores the last-seen
    /// time and then pushes the device's status to Admins as connected.
    /// </summary>
    public async Task SendHeartbeat(string deviceId)
    {
        await _deviceService.UpdateDeviceLastSeenAsync(deviceId);
        var device = await _deviceService.GetDeviceByDeviceIdAsync(deviceId);
        if (device != null)
        {
            await NotifyAdminsDeviceStatusAsync(device, true);
        }
    }

    public async Task HeartBeat(int sessionId)
    {
        await Clients.Group("Admins").SendAsync("ClientHeartbeat", sessionId, DateTime.UtcNow);
    }

    /// <summary>
    /// The role check runs only after ValidateTokenAsync accepts the token, because ||
    /// short-circuits. The token is then Base64-decoded as UTF-8, and its third-from-last
    /// colon-separated field is parsed as a UserRole. Any role except Student passes. A field that
    /// is not a role name makes Enum.Parse throw.
    /// </summary>
    public async Task RegisterAdmin(string adminId, string token)
    {
        // Only a signed-in staff member's login token makes this connection an admin
        if (!await _authenticationService.ValidateTokenAsync(token) ||
            Enum.Parse<UserRole>(Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split(':')[^3]) == UserRole.Student)
        {
            throw new HubException("Admin sign-in is required.");
        }

        // Context.Items belongs to this connection only, so a reconnect must call RegisterAdmin
        // again.
        Context.Items["IsAdmin"] = true;
        await Groups.AddToGroupAsync(Context.ConnectionId, "Admins");
        _logger.LogInformation("Admin " + adminId + " registered");
    }

    public async Task BroadcastMessage(string message)
    {
        RequireAdmin();
        await Clients.Group("Students").SendAsync("ReceiveMessage", message);
    }

    // Admin can terminate exam for all students
    public async Task TerminateExam(int sessionId)
    {
        RequireAdmin();
        // This goes to every connection, not one group. Only the session id in the payload names
        // which exam is meant, and the same applies to the broadcasts below.
        await Clients.All.SendAsync("ExamTerminated", sessionId);
    }

    // Admin sends time warning
    public async Task SendTimeWarning(int sessionId, int remainingMinutes)
    {
        RequireAdmin();
        await Clients.All.SendAsync("TimeWarning", sessionId, remainingMinutes);
    }

    // Admin sends command to specific device
    public async Task SendCommandToDevice(string deviceId, string command, object? data = null)
    {
        RequireAdmin();
        _logger.LogInformation("Admin sending command '" + command + "' to device " + deviceId);
        
        // If the manager holds no connections for the device, the loop sends nothing and the
        // caller gets no error.
        var connectionIds = _connectionManager.GetConnectionIds(deviceId);
        foreach (var connectionId in connectionIds)
        {
            await Clients.Client(connectionId).SendAsync("ReceiveCommand", command, data);
        }
    }

    // Admin sends command to all devices
    public async Task SendCommandToAllDevices(string command, object? data = null)
    {
        RequireAdmin();
        _logger.LogInformation("Admin sending command '" + command + "' to all devices");
        await Clients.Group("Students").SendAsync("ReceiveCommand", command, data);
    }

    // Admin forces submit for an ongoing exam
    public async Task SubmitOngoingExam(int sessionId)
    {
        RequireAdmin();
        _logger.LogInformation($"Admin forcing submit for exam session {sessionId}");
        await Clients.All.SendAsync("ForceSubmitExam", sessionId);
    }

    // Admin forces logout for user (without submitting answers)
    public async Task LogoutOngoingExam(int sessionId)
    {
        RequireAdmin();
        _logger.LogInformation($"Admin forcing logout for exam session {sessionId}");
        await Clients.All.SendAsync("ForceLogoutExam", sessionId);
    }

    /// <summary>
    /// No admin registration is required here. Null or empty frames are dropped, and all others are
    /// relayed unchanged to Admins with the device id.
    /// </summary>
    public async Task SendWebcamFrame(string deviceId, byte[] frame)
    {
        if (frame == null || frame.Length == 0)
        {
            return;
        }

        // Frames are not logged to avoid flooding the console
        await Clients.Group("Admins").SendAsync("ReceiveWebcamFrame", deviceId, frame);
    }

    public async Task StopWebcamStream(string deviceId)
    {
        RequireAdmin();
        _logger.LogInformation("Admin requesting to stop webcam stream for device " + deviceId);
        
        var connectionIds = _connectionManager.GetConnectionIds(deviceId);
        foreach (var connectionId in connectionIds)
        {
            await Clients.Client(connectionId).SendAsync("ReceiveCommand", "StopStreamWebcam", null);
        }
    }

    private void RequireAdmin()
    {
        // Only the key's presence is tested. The resulting HubException reaches the calling client
        // as an error.
        if (!Context.Items.ContainsKey("IsAdmin"))
        {
            throw new HubException("Admin sign-in is required.");
        }
    }

    /// <summary>
    /// Every DeviceStatusChanged sent from this hub goes through here, so it always carries the
    /// same DeviceStatusDto shape.
    /// </summary>
    private Task NotifyAdminsDeviceStatusAsync(Device device, bool isConnected)
    {
        var payload = DeviceStatusDto.FromDevice(device, isConnected);
        return Clients.Group("Admins").SendAsync("DeviceStatusChanged", payload);
    }
}
