/*
 * Shows the account edit window, binding everything in it to the view model it is given.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for EditAccountDialog.xaml
/// </summary>
public partial class EditAccountDialog : Window
{
    public EditAccountDialog(EditAccountDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
