/*
 * Code-behind for the test settings view, which only loads its markup.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views;

public partial class TestSettingsView : UserControl
{
    public TestSettingsView()
    {
        InitializeComponent();
    }
}
