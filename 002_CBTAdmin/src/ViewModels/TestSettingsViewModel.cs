/*
 * Declares an observable view model for test settings that holds no state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels
{
    public class TestSettingsViewModel : ObservableObject
    {
    }
}
