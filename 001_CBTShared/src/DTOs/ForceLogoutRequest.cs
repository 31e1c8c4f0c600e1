/*
 * Asks to log a user out of devices, optionally sparing one device id.
 */
namespace CBT.Shared.DTOs;

public class ForceLogoutRequest
{
    public int UserId { get; set; }
    public string? ExcludeDeviceId { get; set; }
}
