/*
 * Binds the questions management view model to the window, and the close button just closes it.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class QuestionsManagementDialog : Window
{
    public QuestionsManagementDialog(QuestionsManagementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
