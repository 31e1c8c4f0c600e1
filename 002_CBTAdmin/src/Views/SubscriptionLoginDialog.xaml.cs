/*
 * Modal login window bound to the view model it receives: the view model's LoginSucceeded event
 * closes it with a true result, while Cancel closes it with false.
 */
using System.Windows;
using CBT.Admin.ViewModels;
using PasswordBox = System.Windows.Controls.PasswordBox;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionLoginDialog.xaml
    /// </summary>
    public partial class SubscriptionLoginDialog : Window
    {
        public SubscriptionLoginDialog(SubscriptionLoginDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            
            viewModel.LoginSucceeded += (_, _) =>
            {
                DialogResult = true;
                Close();
            };
        }
        
        /// <summary>
        /// The password is copied into the view model on every change, since PasswordBox.Password
        /// is not a dependency property and cannot be bound.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is SubscriptionLoginDialogViewModel viewModel)
            {
                if (sender is PasswordBox passwordBox)
                {
                    viewModel.Password = passwordBox.Password;
                }
            }
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
