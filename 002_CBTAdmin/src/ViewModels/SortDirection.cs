/*
 * The two orders a sorted list can take.
 */
namespace CBT.Admin.ViewModels
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
