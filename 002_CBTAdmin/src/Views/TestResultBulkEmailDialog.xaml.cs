/*
 * Shows a TestResultBulkEmailViewModel in this window, closes it with DialogResult true when
 * RequestClose is raised, and drops that subscription once the window has closed.
 */
using System;
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class TestResultBulkEmailDialog : Window
{
    public TestResultBulkEmailDialog(TestResultBulkEmailViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.RequestClose += ViewModel_RequestClose;
        Closed += (_, _) => viewModel.RequestClose -= ViewModel_RequestClose;
    }

    private void ViewModel_RequestClose(object? sender, EventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
