/*
 * Names date ranges as enum values, from all time to a custom range.
 */
namespace CBT.Admin.ViewModels
{
    public enum DateRangeType
    {
        AllTime,
        Today,
        Last7Days,
        Last30Days,
        ThisMonth,
        Custom
    }
}
