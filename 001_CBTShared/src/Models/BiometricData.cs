/*
 * A user's biometric record of a given type, held as a string, active by default, with creation
 * and change times.
 */
namespace CBT.Shared.Models;

public class BiometricData
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public BiometricType Type { get; set; }
    public string BiometricDataEncrypted { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedAt { get; set; }
}
