/*
 * Code-behind for a candidate dialog that binds to a CandidateDialogViewModel and forwards user
 * actions to it. After the window loads, it starts the view model's exam attempt check. Picking an
 * image hands the chosen file path to the view model. The add button runs the view model's save
 * command only when that command reports it can execute. Failures during setup and image loading
 * are reported in message boxes.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    public partial class CandidateDialog : Window
    {
        public CandidateDialog(CandidateDialogViewModel viewModel)
        {
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));

            // A construction failure is shown along with its inner exception's message, then
            // rethrown so whoever creates the dialog still gets the exception.
            try
            {
                InitializeComponent();
                DataContext = viewModel;

                // Initialize exam attempt check asynchronously
                Loaded += CandidateDialog_Loaded;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Error initializing dialog: {ex.Message}\n\nInner: {ex.InnerException?.Message}",
                    "Initialization Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// Event handlers may be async void; the exam attempt check starts only once the window has
        /// loaded, not while it is being constructed.
        /// </summary>
        private async void CandidateDialog_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CandidateDialogViewModel viewModel)
            {
                await viewModel.InitializeExamAttemptCheckAsync();
            }
        }

        private void EditProfilePicture_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select Profile Picture",
                Filter = "Image files (*.jpg;*.jpeg;*.png;*.gif;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.bmp|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true
            };

            // ShowDialog returns a nullable bool, so only an explicit true from OK proceeds;
            // cancel or closing the picker gives false and nothing happens.
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    if (DataContext is CandidateDialogViewModel viewModel)
                    {
                        viewModel.LoadProfilePicture(openFileDialog.FileName);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Error loading image: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // A DataContext of any other type, or a save command whose CanExecute is false, falls
            // through to the warning instead of saving.
            if (DataContext is CandidateDialogViewModel viewModel && viewModel.SaveCommand.CanExecute(null))
            {
                viewModel.SaveCommand.Execute(null);
            }
            else
            {
                System.Windows.MessageBox.Show("Save command is not available. Please check your input fields.", 
                    "Cannot Save", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
