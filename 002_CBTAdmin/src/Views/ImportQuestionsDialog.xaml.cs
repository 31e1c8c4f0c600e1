/*
 * Binds the question import view model to the window. Cancel closes the window without any check.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class ImportQuestionsDialog : Window
{
    public ImportQuestionsDialog(ImportQuestionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
