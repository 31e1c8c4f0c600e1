/*
 * Exam center with a name, a code, an active flag that is on by default, and a creation time.
 */
namespace CBT.Shared.Models;

public class Center
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
