/*
 * Declares server authentication: login from a LoginRequest, token checks, token creation from id,
 * username and role, and password change.
 */
using CBT.Shared.DTOs;

namespace CBT.Admin.Server.Services;

public interface IAuthenticationService
{
    Task<LoginResponse> AuthenticateAsync(LoginRequest request);
    Task<bool> ValidateTokenAsync(string token);
    string GenerateToken(int userId, string username, string role);
    Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword);
}
