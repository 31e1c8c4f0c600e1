/*
 * Package as listed to clients; unlike the SubscriptionPackage entity, features are a list of
 * strings, and duration and limits may be absent.
 */
namespace CBT.Shared.DTOs;

public class SubscriptionPackageDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public int? DurationDays { get; set; }
    public List<string>? Features { get; set; }
    public int? ExamLimit { get; set; }
    public int? CandidateMax { get; set; }
}
