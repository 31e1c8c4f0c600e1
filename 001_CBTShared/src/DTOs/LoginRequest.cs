/*
 * Login body in which every field is nullable, covering username and password, registration
 * number, center id, login type and the client's IP address, machine name and device id.
 */
namespace CBT.Shared.DTOs;

public class LoginRequest
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? ClientIp { get; set; }
    public string? MachineName { get; set; }
    public string? LoginType { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? CenterId { get; set; }
    public string? DeviceId { get; set; }
}
