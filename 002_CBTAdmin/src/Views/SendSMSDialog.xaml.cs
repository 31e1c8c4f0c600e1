/*
 * Hosts a window whose XAML bindings resolve against the required SendSMSViewModel, which is also
 * kept in a field; cancelling just closes the window.
 */
using System;
using CBT.Admin.ViewModels;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;

namespace CBT.Admin.Views
{
    public partial class SendSMSDialog : Window
    {
        private readonly SendSMSViewModel _viewModel;

        public SendSMSDialog(SendSMSViewModel viewModel)
        {
            // A null view model fails here, before any XAML is loaded.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = viewModel;
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
