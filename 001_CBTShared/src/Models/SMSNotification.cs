/*
 * An SMS message to a recipient and phone number, with status, creation time, optional sent time
 * and provider name.
 */
namespace CBT.Shared.Models;

public class SMSNotification
{
    public int Id { get; set; }
    public int RecipientId { get; set; }
    public string RecipientPhone { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public SMSStatus Status { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? SentAt { get; set; }
    public string? Provider { get; set; }
}
