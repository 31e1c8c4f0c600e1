/*
 * Observable view model with only an empty parameterless constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels;

public partial class VirtualClassManageViewModel : ObservableObject
{
    public VirtualClassManageViewModel()
    {
    }
}
