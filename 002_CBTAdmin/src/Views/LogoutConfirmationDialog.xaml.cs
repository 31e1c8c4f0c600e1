/*
 * Binds the logout confirmation view model and passes it this window through SetDialogWindow.
 * Cancel closes the window with a false DialogResult.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for LogoutConfirmationDialog.xaml
/// </summary>
public partial class LogoutConfirmationDialog : Window
{
    public LogoutConfirmationDialog(LogoutConfirmationDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.SetDialogWindow(this);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
