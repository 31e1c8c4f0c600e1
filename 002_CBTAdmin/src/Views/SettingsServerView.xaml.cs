/*
 * Loads the server settings control's XAML and subscribes a handler to its Loaded event, which
 * runs each time it enters the visual tree.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views
{
    public partial class SettingsServerView : UserControl
    {
        public SettingsServerView()
        {
            InitializeComponent();
            Loaded += SettingsServerView_Loaded;
        }

        private void SettingsServerView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }
    }
}
