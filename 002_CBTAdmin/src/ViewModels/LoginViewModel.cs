/*
 * Drives the admin login form. The bound username and password are checked for blanks, then sent
 * to the authentication service with the machine name and the first IPv4 address, and the result
 * becomes a status message. On success only Administrator and Teacher roles pass: the user and
 * token are stored in Application.Current.Properties under "CurrentUser" and "AuthToken", and
 * LoginSuccessful is then raised through a queued dispatcher call. IsLoading brackets the service
 * call. Every status update goes through ShowStatusMessage, which moves itself onto the UI thread
 * and clears non-error messages after five seconds.
 */
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Server.Services;
using Serilog;

namespace CBT.Admin.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthenticationService _authenticationService;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _hasStatusMessage;

    /// <summary>
    /// Raised with the authenticated user and token only after the role check and after both are
    /// stored. Handlers run on the dispatcher, and any exception they throw is logged and shown as
    /// a status message instead of propagating.
    /// </summary>
    public event Action<UserDto, string>? LoginSuccessful;

    public LoginViewModel(IAuthenticationService authenticationService)
    {
        _authenticationService = authenticationService;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Ensure the command runs on the UI thread
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            // Called off the UI thread, the command re-enters itself on the dispatcher and
            // returns. Invoke returns as soon as the re-entered call hands back its Task, not when
            // the login finishes.
            Application.Current.Dispatcher.Invoke(() => LoginAsync());
            return;
        }

        // Only the password length is logged, never its value.
        Log.Information("LoginCommand executed - Username: {Username}, Password length: {PasswordLength}", 
            Username, Password?.Length ?? 0);
        
        // Validate inputs
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ShowStatusMessage("⚠ Please enter both username and password", isError: true);
            Log.Warning("Login attempt with missing fields");
            return;
        }

        // Clearing the message here keeps an error from a previous attempt from showing while the
        // request is in flight.
        IsLoading = true;
        HasStatusMessage = false;
        StatusMessage = string.Empty;

        Log.Information("Admin login attempt for user: {Username}", Username);

        try
        {
            var request = new LoginRequest
            {
                Username = Username,
                Password = Password,
                ClientIp = GetLocalIPAddress(),
                MachineName = Environment.MachineName
            };

            var response = await _authenticationService.AuthenticateAsync(request);

            // Success needs both the flag and a returned user. A true flag with a null user takes
            // the failure branch and shows the service's message or the default text.
            if (response.Success && response.User != null)
            {
                // Check if user role is allowed (Admin or Teacher only)
                if (response.User.Role != UserRole.Administrator && response.User.Role != UserRole.Teacher)
                {
                    // A rejected role returns before anything is stored, so no token reaches the
                    // application properties. The finally block still resets IsLoading.
                    ShowStatusMessage("❌ Access denied. Only Administrators and Teachers can access this application.", isError: true);
                    Log.Warning("Access denied for user {Username} with role {Role}", Username, response.User.Role);
                    return;
                }

                // Display success message
                var successMessage = "✅ Login successful! Opening application...";
                
                Log.Information("Login successful for user: {Username} (Role: {Role})", Username, response.User.Role);
                
                // Store token and user in Application.Current.Properties
                Application.Current.Properties["CurrentUser"] = response.User;
                // These keys are written before the event fires, so handlers can read the session
                // from Application.Current.Properties.
                Application.Current.Properties["AuthToken"] = response.Token;
                
                // Show success message first
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowStatusMessage(successMessage, isError: false);
                });
                
                // Invoke LoginSuccessful on UI thread to ensure proper window handling
                // Use BeginInvoke for async execution to prevent blocking
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The event is queued rather than run inline. When this method runs on the UI
                    // thread, the rest of it, including the finally block, completes before the
                    // handlers run.
                    try
                    {
                        Log.Information("Invoking LoginSuccessful event for user: {Username}", Username);
                        LoginSuccessful?.Invoke(response.User, response.Token);
                        Log.Information("LoginSuccessful event invoked successfully");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error invoking LoginSuccessful event");
                        ShowStatusMessage($"❌ Error: {ex.Message}", isError: true);
                    }
                }), System.Windows.Threading.DispatcherPriority.Normal);
            }
            else
            {
                // Uses the service's own message when it has one. A null or empty message falls
                // back to the generic credentials text.
                var errorMessage = !string.IsNullOrEmpty(response.Message)
                    ? response.Message
                    : "Invalid username or password. Please check your credentials and try again.";
                ShowStatusMessage($"❌ {errorMessage}", isError: true);
                Log.Warning("Login failed: {Message}", errorMessage);
            }
        }
        catch (Exception ex)
        {
            var errorMessage = "An error occurred during login.";
            // Only one level of inner exception is examined. The checks below are case-sensitive
            // substring matches tried in order, so a message containing both "connection" and
            // "password" gets the database text.
            var innerEx = ex.InnerException ?? ex;
            
            if (innerEx.Message.Contains("DateTime") && innerEx.Message.Contains("PostgreSQL"))
            {
                errorMessage = "Database configuration error. Please contact support.";
            }
            else if (innerEx.Message.Contains("connection") || innerEx.Message.Contains("database"))
            {
                errorMessage = "Cannot connect to database. Please check your connection settings.";
            }
            else if (innerEx.Message.Contains("password") || innerEx.Message.Contains("authentication"))
            {
                errorMessage = "Authentication failed. Please check your username and password.";
            }
            else
            {
                // Only the first line of an unmatched message is shown. For example, "Timeout\nat
                // X()" is displayed as "Login failed: Timeout".
                errorMessage = $"Login failed: {innerEx.Message.Split('\n')[0]}";
            }
            
            ShowStatusMessage($"❌ {errorMessage}", isError: true);
            Log.Error(ex, "Exception during login process");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Single entry point for status text: an empty or whitespace message hides the banner, and
    /// anything else shows it. When Application.Current is null, the check is skipped and the
    /// update runs on the calling thread.
    /// </summary>
    private void ShowStatusMessage(string message, bool isError = false)
    {
        // Ensure we're on the UI thread
        if (Application.Current?.Dispatcher.CheckAccess() == false)
        {
            Application.Current.Dispatcher.Invoke(() => ShowStatusMessage(message, isError));
            return;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            HasStatusMessage = false;
            StatusMessage = string.Empty;
        }
        else
        {
            StatusMessage = message;
            HasStatusMessage = true;

            // Log the message for debugging
            Log.Information("Status message set: {Message}", message);

            // Auto-clear success messages after 5 seconds
            // But keep error messages visible
            if (!isError && !string.IsNullOrWhiteSpace(message))
            {
                // The delay continuation runs off the UI thread, so the clear is marshalled back
                // through the dispatcher.
                Task.Delay(5000).ContinueWith(_ =>
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // If another message replaced this one within the five seconds, the timer
                        // leaves it alone. For example, an error shown after a success message is
                        // never wiped by the success message's timer.
                        if (StatusMessage == message) // Only clear if it hasn't changed
                        {
                            ShowStatusMessage(string.Empty, false);
                        }
                    });
                });
            }
        }
    }

    /// <summary>
    /// Returns the first IPv4 address in this host's DNS entry and skips IPv6 entries. A lookup
    /// failure or the absence of any IPv4 address yields 127.0.0.1.
    /// </summary>
    private string GetLocalIPAddress()
    {
        try
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
        }
        catch
        {
            // Ignore errors
        }
        return "127.0.0.1";
    }
}
