/*
 * Code-behind for an SMS settings control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views
{
    public partial class SettingsSMSView : UserControl
    {
        public SettingsSMSView()
        {
            InitializeComponent();
        }
    }
}
