/*
 * The three accreditation filter choices: All, Pending and Accredited.
 */
namespace CBT.Admin.ViewModels
{
    public enum AccreditationStatusFilter
    {
        All,
        Pending,
        Accredited
    }
}
