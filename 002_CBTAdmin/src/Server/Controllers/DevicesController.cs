/*
 * Serves HTTP endpoints for exam devices: registration, heartbeats, and forcing a user off their
 * other devices. Registration and heartbeat check the input and pass it to the device service.
 * Force-logout chains three parts: the device service marks the user's other devices disconnected,
 * the connection manager maps each device id to live SignalR connection ids, and the ExamHub
 * context pushes a logout to those connections and a status update to the Admins group. Any
 * exception becomes a 500 with success false.
 */
using CBT.Admin.Server.Hubs;
using CBT.Admin.Server.Services;
using CBT.Shared.DTOs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.SignalR;

namespace CBT.Admin.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class DevicesController : ControllerBase
{
    private readonly IDeviceService _deviceService;
    private readonly ILogger<DevicesController> _logger;
    /// <summary>
    /// ExamHub fills this connection map when a device registers over SignalR. Here it is only read
    /// and pruned.
    /// </summary>
    private readonly DeviceConnectionManager _connectionManager;
    /// <summary>
    /// Lets the controller push hub messages outside a hub call, to single connections or to the
    /// Admins group.
    /// </summary>
    private readonly IHubContext<ExamHub> _hubContext;

    public DevicesController(
        IDeviceService deviceService, 
        ILogger<DevicesController> logger,
        DeviceConnectionManager connectionManager,
        IHubContext<ExamHub> hubContext)
    {
        _deviceService = deviceService;
        _logger = logger;
        _connectionManager = connectionManager;
        _hubContext = hubContext;
    }

    [HttpPost("register")]
    public async Task<ActionResult> RegisterDevice([FromBody] DeviceRegistrationRequest request)
    {
        try
        {
            _logger.LogInformation("Device registration request received: DeviceId={DeviceId}, MachineName={MachineName}, IPAddress={IPAddress}, UserId={UserId}",
                request.DeviceId, request.MachineName, request.IPAddress, request.UserId);

            // Only DeviceId is required. A missing machine name becomes empty text, and a blank IP
            // is taken from the request headers or the connection.
            if (string.IsNullOrWhiteSpace(request.DeviceId))
            {
                _logger.LogWarning("Device registration rejected: DeviceId is empty");
                return BadRequest(new { success = false, message = "DeviceId is required" });
            }

            var machineName = request.MachineName ?? string.Empty;

            var ipAddress = string.IsNullOrWhiteSpace(request.IPAddress)
                ? GetClientIpAddress()
                : request.IPAddress;

            _logger.LogInformation("Processing device registration: DeviceId={DeviceId}, MachineName={MachineName}, IPAddress={IPAddress}, SeatNumber={SeatNumber}, UserId={UserId}",
                request.DeviceId, machineName, ipAddress, request.SeatNumber, request.UserId);

            var device = await _deviceService.RegisterOrUpdateDeviceAsync(
                request.DeviceId,
                machineName,
                ipAddress,
                request.SeatNumber,
                request.UserId);

            _logger.LogInformation("Device registration successful: DeviceId={DeviceId}, DB Id={DbId}", device.DeviceId, device.Id);

            return Ok(new { success = true, deviceId = device.DeviceId, id = device.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error registering device: {Message}", ex.Message);
            // Unlike the other endpoints, this one puts the exception message in the response
            // body.
            return StatusCode(500, new { success = false, message = $"An error occurred while registering device: {ex.Message}" });
        }
    }

    [HttpPost("force-logout")]
    public async Task<ActionResult> ForceLogout([FromBody] ForceLogoutRequest request)
    {
        try
        {
            // Validate request
            if (request == null || request.UserId <= 0)
            {
                return BadRequest(new { success = false, message = "Invalid user information provided." });
            }

            // Find all devices registered to the same user and mark as disconnected
            var forcedDeviceIds = await _deviceService.ForceLogoutDevicesForUserAsync(request.UserId, request.ExcludeDeviceId);

            // Notify these devices via SignalR to log out
            foreach (var deviceId in forcedDeviceIds)
            {
                // A device can hold several connections, so each one gets the message. An empty
                // list is only logged, and the admin notice below is still sent.
                var connectionIds = _connectionManager.GetConnectionIds(deviceId);
                if (connectionIds.Count == 0)
                {
                    _logger.LogInformation("No active SignalR connections found for forced device {DeviceId}", deviceId);
                }

                foreach (var connectionId in connectionIds)
                {
                    // The message goes out before RemoveMapping, while the connection id is still
                    // tied to this device in the manager.
                    await _hubContext.Clients.Client(connectionId).SendAsync("ForcedLogout", "This account has been signed in on another device. You have been logged out here.");
                    _connectionManager.RemoveMapping(connectionId);
                }

                // Notify admin dashboard
                var device = await _deviceService.GetDeviceByDeviceIdAsync(deviceId);
                // Admins see the device as not connected, which matches what the service just
                // recorded. A device the lookup cannot find is skipped.
                if (device != null)
                {
                    await _hubContext.Clients.Group("Admins")
                        .SendAsync("DeviceStatusChanged", DeviceStatusDto.FromDevice(device, false));
                }
            }

            // If the service returns no ids, the loop sends nothing and the response still reports
            // success with an empty list.
            return Ok(new ForceLogoutResponse
            {
                Success = true,
                ForcedDeviceIds = forcedDeviceIds.ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error forcing logout for user {UserId}", request.UserId);
            return StatusCode(500, new { success = false, message = "An error occurred while forcing logout on other devices." });
        }
    }

    [HttpPost("heartbeat")]
    public async Task<ActionResult> Heartbeat([FromBody] DeviceHeartbeatRequest request)
    {
        try
        {
            // The heartbeat only refreshes the last-seen time. Unlike the hub's SendHeartbeat, it
            // notifies no admins.
            if (string.IsNullOrWhiteSpace(request.DeviceId))
            {
                return BadRequest(new { success = false, message = "DeviceId is required" });
            }

            await _deviceService.UpdateDeviceLastSeenAsync(request.DeviceId);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing device heartbeat");
            return StatusCode(500, new { success = false, message = "An error occurred while processing heartbeat" });
        }
    }

    /// <summary>
    /// Picks the client IP in this order: X-Forwarded-For, then X-Real-IP, then the socket's remote
    /// address, then the loopback literal. A forwarded list such as "clientA, proxyB" is cut to its
    /// first entry, "clientA", which is the originating client under that header's convention.
    /// </summary>
    private string GetClientIpAddress()
    {
        var forwardedFor = Request.Headers["X-Forwarded-For"].FirstOrDefault();
        var realIp = Request.Headers["X-Real-IP"].FirstOrDefault();

        var ip = forwardedFor ?? realIp ?? HttpContext.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";

        if (ip.Contains(','))
        {
            ip = ip.Split(',')[0].Trim();
        }

        return ip;
    }
}
