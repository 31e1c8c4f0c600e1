/*
 * Code-behind for the scorecard management view; it only loads the markup.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views;

public partial class ScorecardManageView : UserControl
{
    public ScorecardManageView()
    {
        InitializeComponent();
    }
}
