/*
 * Loads subscription packages through the view model once the control is loaded, and turns a
 * package button click into a plan name that is confirmed with message boxes. Loading only happens
 * when the DataContext is a SubscriptionPackagesViewModel by the time Loaded fires. The click
 * handler changes no state and only shows dialogs.
 */
using System.Windows;
using System.Windows.Controls;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Subscription Packages View - Landing page showing subscription plans
    /// </summary>
    public partial class SubscriptionPackagesView : UserControl
    {
        public SubscriptionPackagesView()
        {
            InitializeComponent();
            
            // Load packages when view is loaded
            Loaded += SubscriptionPackagesView_Loaded;
        }
        
        /// <summary>
        /// Loaded can fire again whenever the control re-enters the visual tree, so packages may be
        /// reloaded each time.
        /// </summary>
        private async void SubscriptionPackagesView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is SubscriptionPackagesViewModel viewModel)
            {
                await viewModel.LoadPackagesCommand.ExecuteAsync(null);
            }
        }
        
        private void ChoosePackageButton_Click(object sender, RoutedEventArgs e)
        {
            // Get the package name from the button's content
            var button = sender as Button;
            // Stays "Package" when the sender is not a Button, has no content, or its text names
            // none of the four plans.
            var planName = "Package";
            
            if (button?.Content != null)
            {
                var contentValue = button.Content?.ToString() ?? "";
                // Checks are case-sensitive and the first match wins, so content "Choose Premium
                // Plan" gives "Premium".
                if (contentValue.Contains("Regular"))
                    planName = "Regular";
                else if (contentValue.Contains("Standard"))
                    planName = "Standard";
                else if (contentValue.Contains("Premium"))
                    planName = "Premium";
                else if (contentValue.Contains("Platinum"))
                    planName = "Platinum";
            }
            
            // Show confirmation dialog
            var result = MessageBox.Show(
                $"Are you sure you want to choose the {planName} package?\n\n" +
                $"This will:\n" +
                $"- Set your subscription to {planName} plan\n" +
                $"- Update your billing information\n" +
                $"- Apply package features and limits\n" +
                $"- Redirect you to payment if required",
                $"Choose {planName} Package",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
                
            // Answering No closes the dialog and does nothing further.
            if (result == MessageBoxResult.Yes)
            {
                MessageBox.Show(
                    $"{planName} package has been selected.\n\nRedirecting to payment/confirmation page...",
                    "Package Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
