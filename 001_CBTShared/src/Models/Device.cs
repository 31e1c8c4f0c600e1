/*
 * Registered client machine with a string DeviceId alongside the numeric Id, IP address, optional
 * seat and assigned user, an active flag, and registration, last-seen and change times.
 */
namespace CBT.Shared.Models;

public class Device
{
    public int Id { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string IPAddress { get; set; } = string.Empty;
    public string? SeatNumber { get; set; }
    public int? UserId { get; set; }
    public bool IsActive { get; set; }
    public DateTime RegisteredAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeen { get; set; }
    public DateTime? ModifiedAt { get; set; }

    public User? User { get; set; }
}
