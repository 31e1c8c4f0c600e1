using System;
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Subscription login required window
    /// Shows when a subscription account login is required
    /// </summary>
    public partial class SubscriptionLoginRequiredWindow : Window
    {
        /// <summary>
        /// Null only in type; the constructor always assigns it.
        /// </summary>
        private readonly SubscriptionLoginRequiredViewModel? _viewModel;
        /// <summary>
        /// Lets the Closing guard pass; set only after the user confirms exit.
        /// </summary>
        private bool _isExiting = false;

        public SubscriptionLoginRequiredWindow(SubscriptionLoginRequiredViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            _viewModel = viewModel;

            // Subscribe to successful login event
            viewModel.LoginSuccessful += OnLoginSuccessful;

            // Prevent closing via X button - only via successful login or exit
            Closing += (s, e) =>
            {
                // Checked before login state so a confirmed exit closes even without a login.
                if (_isExiting)
                {
                    // Allow closing when exiting the application
                    return;
                }
                
                // Only allow closing if login was successful
                if (_viewModel?.IsLoginSuccessful == true)
                {
                    // Allow closing after successful login
                    return;
                }
                
                // Prevent closing during login attempt or if login failed
                e.Cancel = true;
            };
        }

        /// <summary>
        /// Dispatcher.Invoke because the event may be raised off the UI thread; the raising thread
        /// waits until the window has closed.
        /// </summary>
        private void OnLoginSuccessful(object? sender, EventArgs e)
        {
            // Close the window with DialogResult = true
            Dispatcher.Invoke(() =>
            {
                // The Closing guard cancels this close unless IsLoginSuccessful is already true
                // when the event fires.
                DialogResult = true;
                Close();
            });
        }

        private void ExitApplicationButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirm exit
            var result = MessageBox.Show(
                "Subscription account login is required to use SchoolEdge.\n\n" +
                "The application cannot continue without a valid subscription account.\n\n" +
                "Do you want to exit SchoolEdge?",
                "Exit SchoolEdge",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                // Must be set before Close, or the Closing handler cancels it; answering No leaves
                // the window open.
                _isExiting = true;
                DialogResult = false;
                Close();
            }
        }
    }
}
