/*
 * An observable view model with no state or behaviour of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels;

public class SettingsViewModel : ObservableObject
{
    public SettingsViewModel()
    {
    }
}
