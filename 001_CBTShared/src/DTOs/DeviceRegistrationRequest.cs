/*
 * Request body for registering a device; every field is nullable, so a caller may omit any of
 * them.
 */
namespace CBT.Shared.DTOs;

public class DeviceRegistrationRequest
{
    public string? DeviceId { get; set; }
    public string? MachineName { get; set; }
    public string? IPAddress { get; set; }
    public string? SeatNumber { get; set; }
    public int? UserId { get; set; }
}
