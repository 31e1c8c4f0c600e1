/*
 * Declares an observable view model with no state or behavior beyond ObservableObject's change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels;

public class SettingsHelpViewModel : ObservableObject
{
    public SettingsHelpViewModel()
    {
    }
}
