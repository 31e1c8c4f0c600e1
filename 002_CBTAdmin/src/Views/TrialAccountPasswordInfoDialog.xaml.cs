/*
 * A fixed information dialog with no view model; its close button just closes the window.
 */
using System.Windows;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for TrialAccountPasswordInfoDialog.xaml
/// </summary>
public partial class TrialAccountPasswordInfoDialog : Window
{
    public TrialAccountPasswordInfoDialog()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
