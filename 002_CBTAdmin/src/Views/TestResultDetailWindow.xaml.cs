/*
 * Shows one test result's details from the given view model, and the close button closes the
 * window.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class TestResultDetailWindow : Window
{
    public TestResultDetailWindow(TestResultDetailViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
