/*
 * Names the device fields that a device list can be sorted by.
 */
namespace CBT.Admin.ViewModels
{
    public enum DeviceSortField
    {
        DeviceName,
        DeviceId,
        UserName,
        IPAddress,
        SeatNumber,
        RegisteredAt,
        LastSeen,
        Status
    }
}
