/*
 * Reloads dashboard data each time the control is loaded, then makes sure the view model's
 * auto-refresh is running; nothing happens when the DataContext is not a DashboardViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CBT.Admin.ViewModels;
using MaterialDesignThemes.Wpf;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for DashboardView.xaml
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        Loaded += DashboardView_Loaded;
    }

    private async void DashboardView_Loaded(object sender, RoutedEventArgs e)
    {
        // Refresh data when view is loaded
        if (DataContext is DashboardViewModel viewModel)
        {
            // Awaited first, so auto-refresh is started only after the initial load finishes.
            await viewModel.LoadDashboardDataAsync();
            viewModel.EnsureAutoRefreshRunning();
        }
    }
}
