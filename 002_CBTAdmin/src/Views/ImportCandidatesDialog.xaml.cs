/*
 * Shows the candidate import view model and requires a non-null one, throwing otherwise. The
 * Cancel button does nothing while IsImporting is true.
 */
using System;
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class ImportCandidatesDialog : Window
{
    private readonly ImportCandidatesViewModel _viewModel;

    public ImportCandidatesDialog(ImportCandidatesViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.IsImporting)
        {
            Close();
        }
    }
}
