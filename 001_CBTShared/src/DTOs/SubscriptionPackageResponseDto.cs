/*
 * Envelope with a success flag, an optional message and an optional list of packages.
 */
namespace CBT.Shared.DTOs;

public class SubscriptionPackageResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<SubscriptionPackageDto>? Data { get; set; }
}
