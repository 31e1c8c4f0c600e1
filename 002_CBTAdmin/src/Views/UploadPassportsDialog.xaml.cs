/*
 * Binds the window to an upload view model that it requires. Its Cancel button closes the window
 * only while the model reports that no upload is in progress.
 */
using System;
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class UploadPassportsDialog : Window
{
    private readonly UploadPassportsViewModel _viewModel;

    public UploadPassportsDialog(UploadPassportsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.IsUploading)
        {
            Close();
        }
    }
}
