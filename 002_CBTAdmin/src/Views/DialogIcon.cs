/*
 * Names the three icons a dialog can show: info, warning and error.
 */
namespace CBT.Admin.Views
{
    public enum DialogIcon
    {
        Info,
        Warning,
        Error
    }
}
