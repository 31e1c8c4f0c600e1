/*
 * Carries a device's identifier, machine name, optional seat number and optional last-seen time in
 * UTC.
 */
namespace CBT.Shared.DTOs;

public class ActiveSessionInfoDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string? SeatNumber { get; set; }
    public DateTime? LastSeenUtc { get; set; }
}
