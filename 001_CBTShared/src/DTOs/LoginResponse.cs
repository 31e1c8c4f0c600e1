/*
 * Login outcome with a message, an optional token and user, and optional details of an active
 * device session.
 */
namespace CBT.Shared.DTOs;

public class LoginResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Token { get; set; }
    public UserDto? User { get; set; }
    public ActiveSessionInfoDto? ActiveSession { get; set; }
}
