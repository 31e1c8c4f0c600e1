/*
 * Lists the results for one exam. The view model initialises when the window finishes loading, and
 * the close button closes the window.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class TestResultsForExamWindow : Window
{
    public TestResultsForExamWindow(TestResultsForExamViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.InitializeAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
