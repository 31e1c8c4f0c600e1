/*
 * Subscription plan with price, duration in days, features held as one string, and optional exam
 * and student limits, where the limit checks read null as unlimited.
 */
namespace CBT.Shared.Models;

public class SubscriptionPackage
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public int DurationDays { get; set; }
    public string? Features { get; set; }
    public int? MaxExams { get; set; }
    public int? MaxStudents { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
}
