/*
 * Code-behind for the test result view, limited to loading its markup.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views;

public partial class TestResultView : UserControl
{
    public TestResultView()
    {
        InitializeComponent();
    }
}
