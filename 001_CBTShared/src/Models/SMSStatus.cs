/*
 * SMS delivery states; Pending is zero and so is the default value.
 */
namespace CBT.Shared.Models;

public enum SMSStatus
{
    Pending = 0,
    Sent = 1,
    Failed = 2,
    Delivered = 3
}
