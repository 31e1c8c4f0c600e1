/*
 * Subscription states numbered from 1; a default zero matches no named state.
 */
namespace CBT.Shared.Models;

public enum SubscriptionStatus
{
    Active = 1,
    Expired = 2,
    Cancelled = 3
}
