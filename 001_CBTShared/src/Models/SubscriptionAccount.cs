/*
 * Subscription account as stored locally and as deserialized from the cloud login response; Status
 * defaults to active, and the limit checks treat a status of expired or a past EndDate as expired.
 */
namespace CBT.Shared.Models;

public class SubscriptionAccount
{
    public int Id { get; set; }
    public string? AccountId { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public int PlanId { get; set; }
    public string? PlanName { get; set; }
    public string Status { get; set; } = "active";
    public DateTime? EndDate { get; set; }
    public string? InstitutionName { get; set; }
    public string? InstitutionAddress { get; set; }
    public string? CenterLevel { get; set; }
    public DateTime? UserRegistrationDate { get; set; }
    public decimal? LastPaymentAmount { get; set; }
    public DateTime? LastPaymentDate { get; set; }
    public DateTime? NextBillingDate { get; set; }
    public string? PaymentMethod { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedAt { get; set; }
}
