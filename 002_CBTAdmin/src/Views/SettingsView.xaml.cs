/*
 * Code-behind for the settings control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
