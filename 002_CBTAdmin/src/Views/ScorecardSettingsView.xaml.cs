/*
 * Code-behind for the scorecard settings view; it just loads the markup.
 */
using System.Windows.Controls;

namespace CBT.Admin.Views;

public partial class ScorecardSettingsView : UserControl
{
    public ScorecardSettingsView()
    {
        InitializeComponent();
    }
}
