/*
 * Signs users in by one of several login types, issues and checks HMAC-signed bearer tokens, and
 * changes passwords. AuthenticateAsync picks a user lookup by LoginType and rejects missing or
 * inactive users. It then stamps LastLogin, saves, and builds a token with GenerateToken. For
 * local logins it also asks IDeviceService whether another recently seen device is in use, so the
 * caller can offer a session transfer. Tokens are signed through Sign with one static random key,
 * and ValidateTokenAsync recomputes that signature before loading the user. Password checks hash
 * the input and compare it with the stored hash.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CBT.Data.UnitOfWork;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using Microsoft.Extensions.Logging;

namespace CBT.Admin.Server.Services;

public class AuthenticationService : IAuthenticationService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<AuthenticationService> _logger;
    private readonly IDeviceService _deviceService;
    /// <summary>
    /// Generated once per process when the class is first used. Any token signed before a restart,
    /// or by another server process, fails ValidateTokenAsync because the key differs.
    /// </summary>
    private static readonly byte[] TokenKey = RandomNumberGenerator.GetBytes(32);

    public AuthenticationService(IUnitOfWork unitOfWork, ILogger<AuthenticationService> logger, IDeviceService deviceService)
    {
        _unitOfWork = unitOfWork;
        _logger = logger;
        _deviceService = deviceService;
    }

    /// <summary>
    /// Returns a failed LoginResponse rather than throwing for unknown users, wrong passwords,
    /// inactive accounts and any exception. LoginType is matched by exact, case-sensitive string
    /// comparison.
    /// </summary>
    public async Task<LoginResponse> AuthenticateAsync(LoginRequest request)
    {
        try
        {
            User? user = null;

            // A local login with a blank registration number skips this branch and falls through
            // to the username/password branch below. The same holds for an online login without a
            // CenterId and a virtual login without a registration number.
            if ((request.LoginType == "local") && !string.IsNullOrWhiteSpace(request.RegistrationNumber))
            {
                // Local login with registration number - find user by registration number
                user = await _unitOfWork.Users.FirstOrDefaultAsync(
                    u => u.RegistrationNumber == request.RegistrationNumber && u.Role == UserRole.User);
            }
            else if ((request.LoginType == "online") && !string.IsNullOrWhiteSpace(request.RegistrationNumber) && !string.IsNullOrWhiteSpace(request.CenterId))
            {
                // Online login with center ID - find user by registration number and center ID
                user = await _unitOfWork.Users.FirstOrDefaultAsync(
                    u => u.RegistrationNumber == request.RegistrationNumber && u.Role == UserRole.User);

                // If user found, verify center ID matches
                if (user != null)
                {
                    // The request's CenterId is compared with the assigned center's Code, not its
                    // numeric id. A user with no center, or whose center row is missing, is
                    // treated as not found and gets the online failure message below.
                    if (user.CenterId.HasValue)
                    {
                        var assignedCenter = await _unitOfWork.Centers.GetByIdAsync(user.CenterId.Value);
                        if (assignedCenter == null || assignedCenter.Code != request.CenterId)
                        {
                            user = null; // Center ID doesn't match
                        }
                    }
                    else
                    {
                        // User doesn't have a center assigned, but center ID was provided
                        user = null;
                    }
                }
            }
            else if (request.LoginType == "virtual" && !string.IsNullOrWhiteSpace(request.RegistrationNumber))
            {
                // Virtual logins use the same lookup as local ones; they differ only in skipping
                // the active-session check further down.
                user = await _unitOfWork.Users.FirstOrDefaultAsync(
                    u => u.RegistrationNumber == request.RegistrationNumber && u.Role == UserRole.User);
            }
            else
            {
                // Fallback to username/password for other login types
                user = await _unitOfWork.Users.FirstOrDefaultAsync(
                    u => u.Username == request.Username);

                // Verify password for fallback
                if (user != null && !VerifyPassword(request.Password, user.PasswordHash))
                {
                    // A wrong password returns here, before the inactive check and its warning
                    // log. An unknown username leaves user null and is reported by the check below
                    // with the same message.
                    return new LoginResponse
                    {
                        Success = false,
                        Message = "Invalid username or password"
                    };
                }
            }

            // Inactive accounts get the same message as unknown ones. The message follows
            // LoginType: local and virtual name the registration number, online adds the center
            // ID, and every other type gets username or password.
            if (user == null || !user.IsActive)
            {
                _logger.LogWarning("Login failed for login type: {LoginType}", request.LoginType);
                return new LoginResponse
                {
                    Success = false,
                    Message = request.LoginType == "local" || request.LoginType == "virtual"
                        ? "Invalid registration number"
                        : request.LoginType == "online"
                            ? "Invalid center ID or registration number"
                            : "Invalid username or password"
                };
            }

            // Update last login
            user.LastLogin = DateTime.UtcNow;
            user.ModifiedAt = DateTime.UtcNow;
            _unitOfWork.Users.Update(user);
            // The login time is persisted before the token is built, so a later failure in the
            // device check does not undo it.
            await _unitOfWork.SaveChangesAsync();

            // Generate token
            var token = GenerateToken(user.Id, user.Username, user.Role.ToString());

            _logger.LogInformation("User {Username} (Registration: {RegistrationNumber}) logged in successfully via {LoginType} from {ClientIp}",
                user.Username, user.RegistrationNumber, request.LoginType, request.ClientIp);

            // Check for active session on another device (only for local login type)
            ActiveSessionInfoDto? activeSession = null;

            // The role test matters for a local login that fell through to the username/password
            // branch, which can return a non-User account. The registration-number lookups already
            // filter on UserRole.User.
            if (request.LoginType == "local" && user.Role == UserRole.User)
            {
                try
                {
                    // Passing the requesting DeviceId excludes the device the user is logging in
                    // from. Only another device seen within the DeviceService window is reported.
                    var activeDevice = await _deviceService.GetActiveDeviceForUserAsync(user.Id, request.DeviceId);

                    if (activeDevice != null)
                    {
                        activeSession = new ActiveSessionInfoDto
                        {
                            DeviceId = activeDevice.DeviceId,
                            MachineName = activeDevice.MachineName,
                            SeatNumber = activeDevice.SeatNumber,
                            LastSeenUtc = activeDevice.LastSeen
                        };

                        _logger.LogInformation(
                            "Active session detected for user {UserId} on device {DeviceId}. Prompting for transfer.",
                            user.Id, activeDevice.DeviceId);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; the login still succeeds, with ActiveSession
                    // left null.
                    _logger.LogWarning(ex, "Failed to evaluate active device session for user {UserId}", user.Id);
                }
            }

            return new LoginResponse
            {
                Success = true,
                Message = "Login successful",
                Token = token,
                User = new UserDto
                {
                    Id = user.Id,
                    Username = user.Username,
                    FullName = user.FullName,
                    Email = user.Email,
                    RegistrationNumber = user.RegistrationNumber,
                    Role = user.Role,
                    ProfilePictureUrl = user.ProfilePictureUrl,
                    SeatNumber = user.SeatNumber,
                    ClassName = user.ClassName,
                    ProfilePictureBase64 = GetProfilePictureBase64(user.ProfilePictureUrl)
                },
                ActiveSession = activeSession
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during authentication");
            // Return more specific error message
            var errorMessage = "An error occurred during login";
            // Only one level of InnerException is inspected; without one, the outer exception is
            // used for both sides of each check.
            var innerEx = ex.InnerException ?? ex;

            // The checks run in order and Contains is case-sensitive, so connection or database
            // wording wins over column wording. For example, an inner message "column u.SeatNumber
            // does not exist" with neither word yields the schema message.
            if (ex.Message.Contains("connection") || ex.Message.Contains("database") ||
                innerEx.Message.Contains("connection") || innerEx.Message.Contains("database"))
            {
                errorMessage = "Cannot connect to database. Please check your connection settings.";
            }
            else if (ex.Message.Contains("column") || ex.Message.Contains("does not exist") ||
                     innerEx.Message.Contains("column") || innerEx.Message.Contains("does not exist"))
            {
                errorMessage = "Database schema error. The database may need to be updated. Please run the migration script.";
            }
            else if (ex.Message.Contains("PostgreSQL") || innerEx.Message.Contains("PostgreSQL"))
            {
                // Only the first line of a multi-line provider message is returned to the client.
                errorMessage = $"Database error: {innerEx.Message.Split('\n')[0]}";
            }
            else
            {
                errorMessage = $"Error: {innerEx.Message.Split('\n')[0]}";
            }

            return new LoginResponse
            {
                Success = false,
                Message = errorMessage
            };
        }
    }

    /// <summary>
    /// Returns false for malformed Base64, a missing or mismatched signature, a non-numeric leading
    /// id, or a user that is missing or inactive.
    /// </summary>
    public async Task<bool> ValidateTokenAsync(string token)
    {
        try
        {
            // The user info must carry this server's signature and name an active user
            var tokenData = Encoding.UTF8.GetString(Convert.FromBase64String(token));
            // The signature is taken after the last colon because the hex signature contains none,
            // while the username may; the user id is read from the first field. For
            // "5:ann:User:638000000000000000:AB12…" the signed part is everything before the final
            // colon.
            var signatureStart = tokenData.LastIndexOf(':');
            // Comparison is ordinal, so the signature must be in the upper-case hex that
            // Convert.ToHexString produces.
            if (signatureStart < 0 || tokenData[(signatureStart + 1)..] != Sign(tokenData[..signatureStart])) return false;
            // int.Parse on a non-numeric first field throws FormatException, which the catch below
            // turns into false.
            var user = await _unitOfWork.Users.GetByIdAsync(int.Parse(tokenData.Split(':')[0]));
            return user != null && user.IsActive;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The token carries the id, username, role and current UTC ticks, colon-separated, followed by
    /// the signature. Two tokens for the same user therefore differ by their ticks.
    /// </summary>
    public string GenerateToken(int userId, string username, string role)
    {
        // Base64 encoded user info, signed with a key that lives as long as this server process
        var tokenData = $"{userId}:{username}:{role}:{DateTime.UtcNow.Ticks}";
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenData + ":" + Sign(tokenData)));
    }

    /// <summary>
    /// HMAC-SHA256 yields 32 bytes, which become 64 upper-case hex characters.
    /// </summary>
    private static string Sign(string tokenData) =>
        Convert.ToHexString(HMACSHA256.HashData(TokenKey, Encoding.UTF8.GetBytes(tokenData)));

    /// <summary>
    /// Returns false without saving when the user is missing or the current password does not
    /// match. The new password is hashed as given, with no further checks.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword)
    {
        var user = await _unitOfWork.Users.GetByIdAsync(userId);
        if (user == null) return false;

        if (!VerifyPassword(currentPassword, user.PasswordHash))
        {
            return false;
        }

        user.PasswordHash = HashPassword(newPassword);
        _unitOfWork.Users.Update(user);
        await _unitOfWork.SaveChangesAsync();

        return true;
    }

    /// <summary>
    /// Recomputes the hash of the supplied password and compares the strings exactly, so it matches
    /// only hashes made by HashPassword.
    /// </summary>
    private bool VerifyPassword(string password, string hash)
    {
        var passwordHash = HashPassword(password);
        return passwordHash == hash;
    }

    /// <summary>
    /// Takes SHA-256 of the UTF-8 bytes and Base64-encodes it into a 44-character string. The same
    /// password always gives the same string, which VerifyPassword relies on.
    /// </summary>
    private string HashPassword(string password)
    {
        using var sha256 = SHA256.Create();
        var hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
        return Convert.ToBase64String(hashedBytes);
    }

    /// <summary>
    /// Reads the file at path from the server's own disk and returns its bytes as Base64. A blank
    /// path, a missing file or a read error gives null, and a read error is also logged.
    /// </summary>
    private string? GetProfilePictureBase64(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (!System.IO.File.Exists(path)) return null;

            var bytes = System.IO.File.ReadAllBytes(path);
            return Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read profile picture at path {Path}", path);
            return null;
        }
    }
}
