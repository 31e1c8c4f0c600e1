/*
 * Runs the grading view model's InitializeAsync once the window loads. The window closes when the
 * view model raises RequestClose, and a null result counts as false.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

public partial class ManualGradingWindow : Window
{
    public ManualGradingWindow(ManualGradingViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += ViewModel_RequestClose;
        // The handler is removed on close, so the view model keeps no reference to the closed
        // window.
        Closed += (_, _) => viewModel.RequestClose -= ViewModel_RequestClose;
        Loaded += async (_, _) => await viewModel.InitializeAsync();
    }

    private void ViewModel_RequestClose(object? sender, bool? result)
    {
        // Setting DialogResult closes a window shown with ShowDialog
        DialogResult = result ?? false;
    }
}
