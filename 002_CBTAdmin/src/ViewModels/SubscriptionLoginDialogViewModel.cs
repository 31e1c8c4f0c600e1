/*
 * Drives a manual email-and-password subscription login. The generated LoginCommand runs
 * LoginAsync, which first checks for the account service, a network interface and non-blank
 * fields. It then asks the service to log in and fetches the current account. The attempt counts
 * as successful only if the account's status is "active" in any case and its end date is absent or
 * not yet passed; then IsLoginSuccessful is set and LoginSucceeded is raised for the caller. Every
 * failure path instead writes ErrorMessage and sets ShowError, and most also send a toast when a
 * toast service was supplied.
 */
using System.Windows;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;

namespace CBT.Admin.ViewModels;

/// <summary>
/// ViewModel for the manual subscription login dialog.
/// </summary>
public partial class SubscriptionLoginDialogViewModel : ObservableObject
{
    /// <summary>
    /// Both dependencies are optional: a null account service makes LoginAsync stop at its first
    /// check, and a null toast service only suppresses toasts through the ?. calls.
    /// </summary>
    private readonly ISubscriptionAccountService? _subscriptionAccountService;
    private readonly IToastService? _toastService;

    /// <summary>
    /// Email and Password are only checked for blank values here, and Email is passed to the
    /// service untrimmed.
    /// </summary>
    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    /// <summary>
    /// IsLoading, ErrorMessage, ShowError and IsLoginSuccessful are outputs for the view, and every
    /// path that sets ErrorMessage also sets ShowError.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _showError;

    [ObservableProperty]
    private bool _isLoginSuccessful;

    /// <summary>
    /// Raised when login completes successfully so the caller can close the dialog.
    /// </summary>
    public event EventHandler? LoginSucceeded;

    public SubscriptionLoginDialogViewModel(
        ISubscriptionAccountService? subscriptionAccountService = null,
        IToastService? toastService = null)
    {
        _subscriptionAccountService = subscriptionAccountService;
        _toastService = toastService;
    }

    /// <summary>
    /// The toolkit generates LoginCommand from this method, and by default that async command
    /// reports itself as non-executable while a run is in progress.
    /// </summary>
    [RelayCommand]
    public async Task LoginAsync()
    {
        // The three guards run before the try block, so they leave IsLoading untouched and their
        // messages replace any earlier error.
        if (_subscriptionAccountService == null)
        {
            ErrorMessage = "Subscription account service is not available. Please restart the application.";
            ShowError = true;
            return;
        }

        // This only reports whether some network interface is up, not whether the server is
        // reachable, which is why HTTP and timeout failures are still handled below.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            ErrorMessage = "No internet connection detected.\n\nPlease connect this computer to a stable internet connection and try logging in again.";
            ShowError = true;
            _toastService?.ShowError(ErrorMessage, 5);
            return;
        }

        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Please enter both email and password.";
            ShowError = true;
            return;
        }

        try
        {
            // Clearing the previous error first keeps stale text hidden while the request runs.
            IsLoading = true;
            ShowError = false;
            ErrorMessage = string.Empty;

            // Only the email is logged, never the password.
            Serilog.Log.Information("Attempting manual subscription login for email {Email}", Email);

            var loginSucceeded = await _subscriptionAccountService.LoginAsync(Email, Password);

            // The service can report failure by returning false rather than throwing, and that
            // case is shown as a credential problem.
            if (!loginSucceeded)
            {
                ErrorMessage = "Login failed. Please check your email and password and try again.";
                ShowError = true;
                IsLoginSuccessful = false;
                _toastService?.ShowError(ErrorMessage, 5);
                return;
            }

            var account = await _subscriptionAccountService.GetCurrentAccountAsync();
            if (account == null)
            {
                ErrorMessage = "Login succeeded but account data could not be loaded. Please try again.";
                ShowError = true;
                IsLoginSuccessful = false;
                return;
            }

            // Both conditions must hold. Status "Active" with a null EndDate passes, while status
            // "active" with an EndDate one day before DateTime.UtcNow fails with the not-active
            // message. An end date equal to the current time still passes because of >=.
            var hasActiveStatus = account.Status.Equals("active", StringComparison.OrdinalIgnoreCase);
            var isWithinEndDate = !account.EndDate.HasValue || account.EndDate.Value >= DateTime.UtcNow;

            if (!hasActiveStatus || !isWithinEndDate)
            {
                ErrorMessage = "Your subscription plan is not active. Please contact support or renew your subscription.";
                ShowError = true;
                IsLoginSuccessful = false;
                return;
            }

            // The success state and toast come before the event, so a handler that closes the
            // dialog sees the final values.
            IsLoginSuccessful = true;
            _toastService?.ShowSuccess("Subscription account login successful.", 3);

            // Raise event so caller can close the dialog / refresh UI.
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (HttpRequestException httpEx)
        {
            Serilog.Log.Error(httpEx, "HTTP error during manual subscription login.");

            // The ?? fallback keeps the Contains checks below from ever running on null.
            var message = httpEx.Message ?? string.Empty;

            // Validation error from the cloud API (e.g. invalid email format)
            if (message.Contains("API validation failed (422)", StringComparison.OrdinalIgnoreCase) &&
                message.Contains("email field must be a valid email address", StringComparison.OrdinalIgnoreCase))
            {
                // This is matched by text, and both phrases must appear, so any other wording
                // falls through to the generic network message.
                ErrorMessage =
                    "The email field must be a valid email address.\n\n" +
                    "Please enter a valid email (for example: name@example.com) and try again.";
                ShowError = true;
                IsLoginSuccessful = false;
                _toastService?.ShowError(ErrorMessage, 5);
                return;
            }

            // Server responded but did not include plan / subscription data
            if (message.Contains("subscription details were not returned by the server", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("subscription information is incomplete", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("plan information is missing", StringComparison.OrdinalIgnoreCase))
            {
                // The exception's own text is shown first, followed by guidance, while the toast
                // uses a shorter fixed text.
                ErrorMessage =
                    $"{message}\n\n" +
                    "Your credentials are correct, but the cloud server did not return the subscription and plan information that the desktop app expects.\n\n" +
                    "Please contact TelteDor CBT support or your system administrator to verify the subscription API response for your account.";
                ShowError = true;
                IsLoginSuccessful = false;
                _toastService?.ShowError("Login succeeded, but subscription details are missing from the cloud response. Please contact support to verify your subscription.", 5);
                return;
            }

            ErrorMessage =
                $"Network/server error while connecting to the subscription service: {httpEx.Message}\n\n" +
                "Please make sure you have a stable internet connection and that the TelteDor CBT subscription server is reachable, then try again.";
            ShowError = true;
            IsLoginSuccessful = false;
            _toastService?.ShowError("Network or server error while connecting to subscription service. Please check your internet connection and try again.", 5);
        }
        catch (TaskCanceledException timeoutEx)
        {
            // HttpClient reports its timeout as TaskCanceledException, which is not an
            // HttpRequestException, so this handler receives it rather than the one above.
            Serilog.Log.Error(timeoutEx, "Timeout during manual subscription login.");
            ErrorMessage =
                "Connection timeout: The subscription server did not respond in time.\n\n" +
                "Please confirm that your internet connection is stable and try again.";
            ShowError = true;
            IsLoginSuccessful = false;
            _toastService?.ShowError("Connection timeout while contacting subscription server. Please ensure your internet is stable and try again.", 5);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Unexpected error during manual subscription login.");
            // Any other exception is shown with its raw message, prefixed by "Error:".
            ErrorMessage = $"Error: {ex.Message}";
            ShowError = true;
            IsLoginSuccessful = false;
            _toastService?.ShowError("Unexpected error during subscription login. Please check logs or try again.", 5);
        }
        finally
        {
            // This runs on every exit from the try, including the early returns for a false login
            // result, a missing account and an inactive plan, so the loading state always ends.
            IsLoading = false;
        }
    }
}
