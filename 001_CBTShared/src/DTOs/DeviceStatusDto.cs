/*
 * Flattens a Device entity into a status record and adds a connection flag that the entity itself
 * does not hold.
 */
using CBT.Shared.Models;

namespace CBT.Shared.DTOs;

public class DeviceStatusDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string IPAddress { get; set; } = string.Empty;
    public string? SeatNumber { get; set; }
    public int? UserId { get; set; }
    public bool IsActive { get; set; }
    public bool IsConnected { get; set; }
    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// Copies the entity fields one to one and takes IsConnected from the caller; a null device
    /// throws on the first member access.
    /// </summary>
    public static DeviceStatusDto FromDevice(Device device, bool isConnected) => new()
    {
        DeviceId = device.DeviceId,
        MachineName = device.MachineName,
        IPAddress = device.IPAddress,
        SeatNumber = device.SeatNumber,
        UserId = device.UserId,
        IsActive = device.IsActive,
        IsConnected = isConnected,
        LastSeen = device.LastSeen
    };
}
