/*
 * Code-behind for the subscription account panel: it reads a SubscriptionAccountViewModel from
 * DataContext and drives it from the control's Loaded event and its buttons. Login and logout
 * build their dialog view models from services taken from the App's service provider, show the
 * dialog modally, and on success reload the account and then the main window's subscription
 * banner. Password changes either show a trial-account info dialog or open a reset page in the
 * browser. When DataContext is some other type, the handlers log, show a message or do nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CBT.Admin.ViewModels;
using Serilog;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionAccountView.xaml
    /// </summary>
    public partial class SubscriptionAccountView : UserControl
    {
        /// <summary>
        /// Subscribing here rather than loading in the constructor lets the view model be assigned
        /// as DataContext after construction; WPF can raise Loaded again when the control re-enters
        /// the visual tree, so the load repeats then.
        /// </summary>
        public SubscriptionAccountView()
        {
            InitializeComponent();
            Loaded += SubscriptionAccountView_Loaded;
        }
        
        /// <summary>
        /// As an async void handler, any exception escaping here would reach the dispatcher, so
        /// every failure is swallowed; nothing loads if DataContext is not yet the account view
        /// model when Loaded fires.
        /// </summary>
        private async void SubscriptionAccountView_Loaded(object sender, RoutedEventArgs e)
        {
            // Load account data asynchronously to avoid blocking UI
            if (DataContext is SubscriptionAccountViewModel viewModel)
            {
                try
                {
                    await viewModel.LoadAccountCommand.ExecuteAsync(null);
                }
                catch
                {
                    // Error is handled in ViewModel, don't rethrow
                }
            }
        }
        
        /// <summary>
        /// DataContext is read once, so the same view model instance is used through the await even
        /// if DataContext changes meanwhile; the sender button stays disabled for the whole run and
        /// the finally block turns it back on whether the command succeeded, was refused or threw.
        /// </summary>
        private async void RetryAutoLoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Ensure we're on the UI thread and handle any exceptions
            var dataContext = DataContext;
            if (dataContext is SubscriptionAccountViewModel viewModel)
            {
                try
                {
                    // Disable button immediately for visual feedback
                    if (sender is Button button)
                    {
                        button.IsEnabled = false;
                    }
                    
                    Log.Information("Retry Auto-Login button clicked from UI.");
                    
                    // Execute command - it will handle IsLoading state
                    if (viewModel.RetryAutoLoginCommand.CanExecute(null))
                    {
                        await viewModel.RetryAutoLoginCommand.ExecuteAsync(null);
                    }
                    else
                    {
                        Log.Warning("RetryAutoLoginCommand cannot execute (might be already running).");
                        MessageBox.Show(
                            "Auto-login is already in progress. Please wait.",
                            "Information",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    // Ensure exceptions don't crash the process
                    Log.Error(ex, "Error in RetryAutoLoginButton_Click handler: {Message}", ex.Message);
                    MessageBox.Show(
                        $"Error retrying auto-login:\n\n{ex.Message}\n\nCheck application logs for more details.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    
                    // Reset view model state to allow retry
                    if (viewModel != null)
                    {
                        // These two flags are reset here because a thrown command may have left
                        // the view in its loading state with the retry button hidden.
                        viewModel.ShowRetryButton = true;
                        viewModel.IsLoading = false;
                    }
                }
                finally
                {
                    // Re-enable button so the user can retry again
                    if (sender is Button button)
                    {
                        button.IsEnabled = true;
                    }
                }
            }
            else
            {
                // Any other DataContext type means there is nothing to retry against, so the user
                // is only told to restart.
                Log.Warning("RetryAutoLoginButton_Click: DataContext is not SubscriptionAccountViewModel");
                MessageBox.Show(
                    "View model is not available. Please restart the application.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Trial accounts get an information dialog; every other case, including a missing view
        /// model, opens the reset page through the shell.
        /// </summary>
        private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SubscriptionAccountViewModel;
            if (viewModel != null && viewModel.IsTrialAccount)
            {
                // Show informative dialog for trial accounts
                var dialog = new TrialAccountPasswordInfoDialog();
                // The owner is the first active window other than the dialog, falling back to the
                // application's MainWindow; it is assigned only when visible because WPF refuses
                // an owner that has never been shown.
                var mainWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) ?? Application.Current?.MainWindow;
                if (mainWindow != null && mainWindow != dialog && mainWindow.IsVisible)
                {
                    dialog.Owner = mainWindow;
                }
                dialog.ShowDialog();
            }
            else
            {
                // Open password reset page in browser for regular subscription accounts
                try
                {
                    var app = Application.Current as App;
                    var serviceProvider = app?.GetServiceProvider();
                    var urlConfigurationService = serviceProvider?.GetService(typeof(Services.UrlConfigurationService)) as Services.UrlConfigurationService;
                    // The URL comes from the configuration service's GetUrl for the reset path; if
                    // the app, provider or service is missing, or GetUrl returns null, it falls
                    // back to DefaultBaseUrl plus "/password/reset", so base B yields
                    // "B/password/reset".
                    var passwordResetUrl = urlConfigurationService?.GetUrl("/password/reset") ?? $"{Services.UrlConfigurationService.DefaultBaseUrl}/password/reset";
                    
                    // UseShellExecute must be true for a URL to open in the default browser;
                    // without it the process start treats the URL as an executable path.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = passwordResetUrl,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    // The URL is rebuilt the same way so the error box can show an address the
                    // user can type in by hand.
                    var app = Application.Current as App;
                    var serviceProvider = app?.GetServiceProvider();
                    var urlConfigurationService = serviceProvider?.GetService(typeof(Services.UrlConfigurationService)) as Services.UrlConfigurationService;
                    var passwordResetUrl = urlConfigurationService?.GetUrl("/password/reset") ?? $"{Services.UrlConfigurationService.DefaultBaseUrl}/password/reset";
                    
                    MessageBox.Show(
                        $"Unable to open the password reset page.\n\nError: {ex.Message}\n\nYou can manually visit:\n{passwordResetUrl}",
                        "Error Opening Browser",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
        
        /// <summary>
        /// Logout flow: resolve services, confirm in a modal dialog, and only on a true result
        /// refresh this panel and the main window banner in sequence.
        /// </summary>
        private async void LogoutSubscriptionAccountButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                
                // Without a provider no services can be resolved, so the handler stops before
                // creating any dialog.
                if (serviceProvider == null)
                {
                    MessageBox.Show(
                        "Service provider is not available. Please restart the application.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // GetService returns null for an unregistered type and the cast yields null for a
                // mismatched one; the null-forgiving operators below pass those values on
                // unchanged.
                var subscriptionAccountService = serviceProvider.GetService(typeof(Services.ISubscriptionAccountService)) as Services.ISubscriptionAccountService;
                var toastService = serviceProvider.GetService(typeof(Services.IToastService)) as Services.IToastService;
                
                var viewModel = new LogoutConfirmationDialogViewModel(subscriptionAccountService!, toastService!);
                var dialog = new LogoutConfirmationDialog(viewModel);
                
                // Set dialog owner safely
                var mainWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) ?? Application.Current?.MainWindow;
                if (mainWindow != null && mainWindow != dialog && mainWindow.IsVisible)
                {
                    dialog.Owner = mainWindow;
                }
                
                // ShowDialog blocks until the dialog closes and returns a nullable bool; only an
                // explicit true counts as a completed logout, while false or null both take the
                // cancelled branch.
                var result = dialog.ShowDialog();
                Log.Information("LogoutConfirmationDialog result: {Result}", result);
                
                if (result == true)
                {
                    Log.Information("Logout succeeded - Starting refresh process");
                    
                    // Force refresh to show not logged in state with progressive updates
                    var dataContext = DataContext;
                    // Refresh order matters: wait 800 ms, reload the account, wait another 800 ms,
                    // then reload the banner, so a successful logout spends at least 1.6 s in
                    // delays before both views show the logged-out state.
                    if (dataContext is SubscriptionAccountViewModel accountViewModel)
                    {
                        // Force immediate UI update first
                        await Task.Delay(800); // Ensure UI thread processes updates
                        
                        // Reload account to show logged out state
                        Log.Information("Reloading account data after logout");
                        await accountViewModel.LoadAccountCommand.ExecuteAsync(null);
                        
                        // Add delay before refreshing banner to prevent stuck update
                        await Task.Delay(800);
                        
                        // Also refresh MainWindow subscription status banner
                        var mainWindowForRefresh = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
                        if (mainWindowForRefresh?.DataContext is MainViewModel mainViewModel)
                        {
                            Log.Information("Refreshing subscription status banner after logout");
                            await mainViewModel.LoadSubscriptionStatusAsync();
                            Log.Information("Subscription status refresh completed after logout. ShowWarning: {ShowWarning}, Message: {Message}", 
                                mainViewModel.ShowSubscriptionWarning, 
                                mainViewModel.SubscriptionStatusMessage);
                        }
                        else
                        {
                            Log.Warning("MainWindow or MainViewModel not found after logout. MainWindow: {MainWindow}, DataContext: {DataContext}", 
                                mainWindowForRefresh != null ? "Found" : "null",
                                mainWindowForRefresh?.DataContext?.GetType().Name ?? "null");
                        }
                    }
                    else
                    {
                        Log.Warning("DataContext is not SubscriptionAccountViewModel after logout");
                    }
                }
                else
                {
                    Log.Information("Logout was cancelled or failed");
                }
            }
            catch (Exception ex)
            {
                // This catch covers service resolution, dialog construction and display, and the
                // refresh sequence, so an error during the post-logout reload is also reported as
                // a dialog-opening error.
                MessageBox.Show(
                    $"Error opening logout confirmation dialog: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Login mirrors the logout flow, but resolves services for the login dialog's view model
        /// and checks that view model's outcome once the dialog closes.
        /// </summary>
        private async void LoginSubscriptionAccountButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = Application.Current as App;
                var serviceProvider = app?.GetServiceProvider();
                
                if (serviceProvider == null)
                {
                    MessageBox.Show(
                        "Service provider is not available. Please restart the application.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                var subscriptionAccountService = serviceProvider.GetService(typeof(Services.ISubscriptionAccountService)) as Services.ISubscriptionAccountService;
                var toastService = serviceProvider.GetService(typeof(Services.IToastService)) as Services.IToastService;
                
                var viewModel = new SubscriptionLoginDialogViewModel(subscriptionAccountService!, toastService!);
                var dialog = new SubscriptionLoginDialog(viewModel);
                
                // Set dialog owner safely
                var mainWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) ?? Application.Current?.MainWindow;
                if (mainWindow != null && mainWindow != dialog && mainWindow.IsVisible)
                {
                    dialog.Owner = mainWindow;
                }
                
                var result = dialog.ShowDialog();
                
                Log.Information("SubscriptionLoginDialog result: {Result}, IsLoginSuccessful: {IsLoginSuccessful}", result, viewModel.IsLoginSuccessful);
                
                // A true dialog result alone is not enough; IsLoginSuccessful must also be set, so
                // a dialog closed as true without a successful login skips the refresh.
                if (result == true && viewModel.IsLoginSuccessful)
                {
                    Log.Information("Login succeeded - Starting refresh process");
                    
                    // Force refresh account view to show logged in state with progressive updates
                    var dataContext = DataContext;
                    if (dataContext is SubscriptionAccountViewModel accountViewModel)
                    {
                        // Force immediate UI update first
                        await Task.Delay(800); // Ensure UI thread processes updates
                        
                        // Reload account to show logged in state
                        Log.Information("Reloading account data after login");
                        await accountViewModel.LoadAccountCommand.ExecuteAsync(null);
                        
                        // Add delay before refreshing banner to prevent stuck update
                        await Task.Delay(800);
                        
                        // Also refresh MainWindow subscription status banner
                        var mainWindowForRefresh = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
                        if (mainWindowForRefresh?.DataContext is MainViewModel mainViewModel)
                        {
                            Log.Information("Refreshing subscription status banner after login");
                            await mainViewModel.LoadSubscriptionStatusAsync();
                            Log.Information("Subscription status refresh completed after login. ShowWarning: {ShowWarning}, Message: {Message}", 
                                mainViewModel.ShowSubscriptionWarning, 
                                mainViewModel.SubscriptionStatusMessage);
                        }
                        else
                        {
                            Log.Warning("MainWindow or MainViewModel not found after login. MainWindow: {MainWindow}, DataContext: {DataContext}", 
                                mainWindowForRefresh != null ? "Found" : "null",
                                mainWindowForRefresh?.DataContext?.GetType().Name ?? "null");
                        }
                    }
                    else
                    {
                        Log.Warning("DataContext is not SubscriptionAccountViewModel after login");
                    }
                }
                else
                {
                    Log.Information("Login was cancelled or failed. Result: {Result}, IsLoginSuccessful: {IsLoginSuccessful}", result, viewModel.IsLoginSuccessful);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error opening subscription login dialog: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The command is executed without a CanExecute check; nothing happens when DataContext is
        /// another type or the command is null.
        /// </summary>
        private void ViewPaymentHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SubscriptionAccountViewModel;
            viewModel?.ViewPaymentHistoryCommand?.Execute(null);
        }

        /// <summary>
        /// Same forwarding as payment history: no CanExecute check, and a no-op when the view model
        /// or command is absent.
        /// </summary>
        private void UpgradePlanButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SubscriptionAccountViewModel;
            viewModel?.UpgradePlanCommand?.Execute(null);
        }
    }
}
