namespace CBT.Admin.ViewModels
{
    public enum AccreditationStatusFilter
    {
        All,
        Pending,
        Accredited
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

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
