/*
 * Request body carrying only an optional device identifier for a heartbeat.
 */
namespace CBT.Shared.DTOs;

public class DeviceHeartbeatRequest
{
    public string? DeviceId { get; set; }
}
