/*
 * Local copy of a payment fetched from the subscription server; PaymentId is the server's
 * identifier used to match rows on sync, and SyncedAt holds the time of the last refresh.
 */
namespace CBT.Shared.Models;

public class PaymentHistory
{
    public int Id { get; set; }
    public int PaymentId { get; set; }
    public string PaymentReference { get; set; } = string.Empty;
    public string? GatewayReference { get; set; }
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    public string? PaymentMethod { get; set; }
    public string? PaymentGateway { get; set; }
    public string? Status { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? PlanName { get; set; }
    public string? PlanSlug { get; set; }
    public DateTime SyncedAt { get; set; } = DateTime.UtcNow;
}
