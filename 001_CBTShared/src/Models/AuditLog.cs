/*
 * Audit entry with event type, severity and message; the count fields record a limit check
 * (current, optional maximum, attempted) with the user, role, subscription account and plan
 * involved.
 */
namespace CBT.Shared.Models;

public class AuditLog
{
    public int Id { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int? UserId { get; set; }
    public string? UserRole { get; set; }
    public int? SubscriptionAccountId { get; set; }
    public int? SubscriptionPlanId { get; set; }
    public int CurrentCount { get; set; }
    public int? MaxCount { get; set; }
    public int AttemptedCount { get; set; }
    public string? AdditionalData { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
