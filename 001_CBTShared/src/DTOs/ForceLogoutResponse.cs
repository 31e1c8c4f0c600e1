/*
 * Reports success and the ids of the devices that were forced out.
 */
namespace CBT.Shared.DTOs;

public class ForceLogoutResponse
{
    public bool Success { get; set; }
    public List<string> ForcedDeviceIds { get; set; } = new();
}
