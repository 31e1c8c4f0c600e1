/*
 * Empty view model: inherits property-change notification from ObservableObject but declares no
 * state of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels
{
    public class ContentViewModel : ObservableObject
    {
        public ContentViewModel()
        {
        }
    }
}
