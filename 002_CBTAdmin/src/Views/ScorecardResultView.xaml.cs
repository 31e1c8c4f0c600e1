/*
 * Code-behind for the scorecard result view, which only loads its markup.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views;

public partial class ScorecardResultView : UserControl
{
    public ScorecardResultView()
    {
        InitializeComponent();
    }
}
