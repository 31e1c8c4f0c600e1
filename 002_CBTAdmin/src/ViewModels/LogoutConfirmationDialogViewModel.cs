/*
 * Backs the logout confirmation dialog. The logout command asks the subscription account service
 * to switch to the trial account, reports the outcome through toasts, and on success closes the
 * dialog with DialogResult true. SetDialogWindow has to be called before the command for the
 * dialog to close; without it, the switch still happens but the window stays open.
 */
using CBT.Admin.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CBT.Admin.ViewModels;

public partial class LogoutConfirmationDialogViewModel : ObservableObject
{
    private readonly ISubscriptionAccountService _subscriptionAccountService;
    private readonly IToastService _toastService;
    private Window? _dialogWindow;

    [ObservableProperty]
    private bool isLoading;

    public LogoutConfirmationDialogViewModel(
        ISubscriptionAccountService subscriptionAccountService,
        IToastService toastService)
    {
        _subscriptionAccountService = subscriptionAccountService;
        _toastService = toastService;
    }

    public void SetDialogWindow(Window dialogWindow)
    {
        _dialogWindow = dialogWindow;
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Guards against a null service being injected, so the command reports the problem instead
        // of throwing.
        if (_subscriptionAccountService == null)
        {
            Log.Warning("SubscriptionAccountService is not available.");
            _toastService?.ShowError("Subscription account service is not available. Please restart the application.", 5);
            return;
        }

        try
        {
            IsLoading = true;
            Log.Information("Logging out subscription account and switching to trial account...");
            
            var success = await _subscriptionAccountService.LogoutToTrialAsync();
            
            if (success)
            {
                Log.Information("Successfully logged out and switched to trial account.");
                _toastService?.ShowSuccess("Successfully logged out and switched to Free Trial account.", 3);
                
                if (_dialogWindow != null)
                {
                    // DialogResult true tells the caller of ShowDialog that the logout happened.
                    // IsLoading is left true on this path because the window is closing.
                    _dialogWindow.DialogResult = true;
                    _dialogWindow.Close();
                }
            }
            else
            {
                Log.Warning("Failed to logout and switch to trial account.");
                _toastService?.ShowError("Failed to logout and switch to trial account. Please try again.", 5);
                // Loading is reset only on the failure paths, so the user can try again from the
                // same dialog.
                IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error logging out and switching to trial account");
            _toastService?.ShowError($"Error logging out: {ex.Message}", 5);
            // The exception message goes straight into the toast, and the error stays visible for
            // five seconds.
            IsLoading = false;
        }
    }
}
