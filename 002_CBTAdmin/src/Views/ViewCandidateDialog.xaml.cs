/*
 * Window that shows one candidate's details from a ViewCandidateViewModel, which it sets as
 * DataContext and fills asynchronously once the window has loaded.
 */
using System;
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    public partial class ViewCandidateDialog : Window
    {
        private readonly ViewCandidateViewModel _viewModel;

        public ViewCandidateDialog(ViewCandidateViewModel viewModel)
        {
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));

            _viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;

            // Load data when dialog is shown
            this.Loaded += async (s, e) =>
            {
                await _viewModel.LoadDataAsync();
            };
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
