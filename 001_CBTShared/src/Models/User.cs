/*
 * User account of any role, with password hash, names, contact details, registration number,
 * class, seat, optional center, an active flag on by default, profile picture URL, and last-login,
 * creation and change times.
 */
namespace CBT.Shared.Models;

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? RegistrationNumber { get; set; }
    public string? Phone { get; set; }
    public string? ClassName { get; set; }
    public string? SeatNumber { get; set; }
    /// <summary>
    /// The candidate limit check counts users whose role is Student.
    /// </summary>
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public int? CenterId { get; set; }
    public string? ProfilePictureUrl { get; set; }
    public DateTime? LastLogin { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedAt { get; set; }
}
