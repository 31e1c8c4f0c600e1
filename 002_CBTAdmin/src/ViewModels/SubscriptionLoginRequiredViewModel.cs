/*
 * Backs the pop-up shown when a subscription login is required, letting the user retry through the
 * generated RetryLoginCommand. RetryLoginAsync awaits the account service's AutoLoginIfEmptyAsync
 * for a boolean result. True sets IsLoginSuccessful and raises LoginSuccessful so the owner can
 * close the dialog. False or any exception fills ErrorMessage with possible causes, sets ShowError
 * and updates StatusMessage. No credentials are collected, and neither the network nor the
 * account's plan status is checked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;

namespace CBT.Admin.ViewModels;

/// <summary>
/// ViewModel for the subscription login required pop-up dialog.
/// Shows when auto-login fails and requires the user to retry login.
/// </summary>
public partial class SubscriptionLoginRequiredViewModel : ObservableObject
{
    /// <summary>
    /// This is optional; when it is null, every retry stops at the first check and shows a restart
    /// message.
    /// </summary>
    private readonly ISubscriptionAccountService? _subscriptionAccountService;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    /// <summary>
    /// The constructor overwrites this initializer, so the view first shows the constructor's text.
    /// </summary>
    [ObservableProperty]
    private string statusMessage = "Initializing subscription account...";

    [ObservableProperty]
    private bool showError;

    /// <summary>
    /// This is set true only in the success branch, and the false result and every caught exception
    /// reset it to false.
    /// </summary>
    [ObservableProperty]
    private bool isLoginSuccessful;

    /// <summary>
    /// Event raised when login is successful and the dialog should close.
    /// </summary>
    public event EventHandler? LoginSuccessful;

    public SubscriptionLoginRequiredViewModel(ISubscriptionAccountService? subscriptionAccountService = null)
    {
        _subscriptionAccountService = subscriptionAccountService;
        StatusMessage = "Please initialize your subscription account to continue.";
    }

    [RelayCommand]
    public async Task RetryLoginAsync()
    {
        // This check sits outside the try, so IsLoading and StatusMessage are left unchanged by
        // it.
        if (_subscriptionAccountService == null)
        {
            ErrorMessage = "Subscription account service is not available. Please restart the application.";
            ShowError = true;
            return;
        }

        try
        {
            // Earlier error text is cleared so a retry does not show stale failures while waiting.
            IsLoading = true;
            ShowError = false;
            ErrorMessage = string.Empty;
            StatusMessage = "Attempting to connect to subscription server...";

            Serilog.Log.Information("Retrying subscription account auto-login...");
            // A false result is a handled failure that gets the cause list below, while thrown
            // exceptions go to the catch blocks.
            var loginSuccess = await _subscriptionAccountService.AutoLoginIfEmptyAsync();

            if (loginSuccess)
            {
                Serilog.Log.Information("Subscription account auto-login successful after retry.");
                IsLoginSuccessful = true;
                StatusMessage = "Subscription account initialized successfully!";
                // State and status text are updated before the event, so a handler that closes the
                // dialog sees the final values.
                LoginSuccessful?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Serilog.Log.Warning("Subscription account auto-login failed after retry.");
                // The message is built line by line and ends by stating that continuing requires a
                // successful login, as each catch block's message also does.
                var errorMsg = "Failed to initialize subscription account.\n\n";
                errorMsg += "Possible causes:\n";
                errorMsg += "• Invalid credentials (trial account may have expired)\n";
                errorMsg += "• Network connectivity issues - please check your internet connection\n";
                errorMsg += "• API server is unreachable\n";
                errorMsg += "• API endpoint configuration is incorrect\n\n";
                errorMsg += "Please check your internet connection and try again.\n\n";
                errorMsg += "You cannot continue without a successful subscription account login.";
                ErrorMessage = errorMsg;
                ShowError = true;
                StatusMessage = "Login failed. Please check your internet connection and try again.";
                IsLoginSuccessful = false;
            }
        }
        catch (HttpRequestException httpEx)
        {
            // Each catch block sets ErrorMessage, ShowError, StatusMessage and IsLoginSuccessful
            // with its own wording, leaving the view in the same failed shape.
            Serilog.Log.Error(httpEx, "Network error during subscription account retry login.");
            ErrorMessage = $"Network error: {httpEx.Message}\n\n" +
                          "Please check:\n" +
                          "• Your internet connection - ensure you are connected to the internet\n" +
                          "• The API server is accessible\n" +
                          "• Your firewall settings\n\n" +
                          "Please check your internet connection and try again.\n\n" +
                          "You cannot continue without a successful subscription account login.";
            ShowError = true;
            StatusMessage = "Connection error. Please check your internet connection and try again.";
            IsLoginSuccessful = false;
        }
        catch (TaskCanceledException timeoutEx)
        {
            // Timeouts from HttpClient surface as TaskCanceledException, which is not an
            // HttpRequestException, so they land here.
            Serilog.Log.Error(timeoutEx, "Timeout during subscription account retry login.");
            ErrorMessage = "Connection timeout: The subscription server did not respond in time.\n\n" +
                          "Please check:\n" +
                          "• Your internet connection - ensure you are connected to the internet\n" +
                          "• The API server status\n" +
                          "• Your network settings\n\n" +
                          "Please check your internet connection and try again.\n\n" +
                          "You cannot continue without a successful subscription account login.";
            ShowError = true;
            StatusMessage = "Connection timeout. Please check your internet connection and try again.";
            IsLoginSuccessful = false;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its message and shown to the user with its raw
            // text.
            Serilog.Log.Error(ex, "Error during subscription account retry login: {Message}", ex.Message);
            ErrorMessage = $"Error: {ex.Message}\n\n" +
                          "Please check:\n" +
                          "• Your internet connection - ensure you are connected to the internet\n" +
                          "• The API configuration\n" +
                          "• The application logs for more details\n\n" +
                          "Please check your internet connection and try again.\n\n" +
                          "You cannot continue without a successful subscription account login.";
            ShowError = true;
            StatusMessage = "Error occurred. Please check your internet connection and try again.";
            IsLoginSuccessful = false;
        }
        finally
        {
            // This clears the loading flag after a success, a false result or any caught
            // exception.
            IsLoading = false;
        }
    }
}
