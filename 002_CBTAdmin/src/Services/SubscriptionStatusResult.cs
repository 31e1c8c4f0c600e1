/*
 * Carries one subscription account with its worked-out state: a display message and colour,
 * active, expired and grace-period flags, whether content can be created or managed, and day
 * counts on either side of expiry.
 */
using CBT.Shared.Models;

namespace CBT.Admin.Services;

/// <summary>
/// Subscription status as worked out by SubscriptionStatusService
/// </summary>
public class SubscriptionStatusResult
{
    public SubscriptionAccount? Account { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string StatusColor { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsExpired { get; set; }
    public bool IsInGracePeriod { get; set; }
    public bool CanCreateContent { get; set; }
    public bool CanManageContent { get; set; }
    public int DaysUntilExpiration { get; set; }
    public int DaysExpired { get; set; }
}
