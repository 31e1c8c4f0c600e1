/*
 * Pairs an accreditation filter with its label, which ToString returns.
 */
namespace CBT.Admin.ViewModels;

public record AccreditationFilterOption(AccreditationStatusFilter Filter, string DisplayName)
{
    public override string ToString() => DisplayName;
}
