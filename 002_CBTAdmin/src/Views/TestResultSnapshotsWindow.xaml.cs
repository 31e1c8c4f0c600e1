/*
 * Shows a test result's snapshots. The view model's LoadAsync runs once the window has loaded, and
 * the close button closes it.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class TestResultSnapshotsWindow : Window
{
    public TestResultSnapshotsWindow(TestResultSnapshotsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
