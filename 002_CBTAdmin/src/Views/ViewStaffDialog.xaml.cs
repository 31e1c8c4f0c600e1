/*
 * Window that displays a ViewStaffViewModel as its DataContext. Unlike the candidate dialog it
 * starts no loading itself, so the view model must already hold its data.
 */
using System;
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    public partial class ViewStaffDialog : Window
    {
        private readonly ViewStaffViewModel _viewModel;

        public ViewStaffDialog(ViewStaffViewModel viewModel)
        {
            // A null view model is rejected before InitializeComponent runs.
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));

            _viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
