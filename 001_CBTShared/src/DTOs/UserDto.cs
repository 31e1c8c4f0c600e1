/*
 * User fields exposed to clients, without the password hash; the profile picture can come as a URL
 * or inline as Base64, and seat number and class are optional.
 */
using CBT.Shared.Models;

namespace CBT.Shared.DTOs;

public class UserDto
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? RegistrationNumber { get; set; }
    public UserRole Role { get; set; }
    public string? ProfilePictureUrl { get; set; }
    public string? SeatNumber { get; set; }
    public string? ClassName { get; set; }
    public string? ProfilePictureBase64 { get; set; }
}
