/*
 * Virtual class states; Scheduled is zero and so is the default value.
 */
namespace CBT.Shared.Models;

public enum VirtualClassStatus
{
    Scheduled = 0,
    Active = 1,
    Completed = 2,
    Cancelled = 3
}
