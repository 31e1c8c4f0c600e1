/*
 * Shows payment history. The view model loads its data when the window's Loaded event fires, and
 * the close button just closes the window.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for PaymentHistoryDialog.xaml
/// </summary>
public partial class PaymentHistoryDialog : Window
{
    private readonly PaymentHistoryViewModel _viewModel;

    public PaymentHistoryDialog(PaymentHistoryViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
