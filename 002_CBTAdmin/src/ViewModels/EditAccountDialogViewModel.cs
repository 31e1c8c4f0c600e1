/*
 * Backs a dialog for editing the institution's name, address, state and country. Loading starts in
 * the constructor and fills the fields from the current subscription account and the Country
 * setting. Save writes the first three to a tracked copy of that account, stores Country as a
 * setting, and then closes the window whose DataContext is this instance. Cancel closes the same
 * window and writes nothing.
 */
using System.Windows;
using CBT.Admin.Services;
using CBT.Admin.Views;
using CBT.Data.UnitOfWork;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace CBT.Admin.ViewModels;

/// <summary>
/// ViewModel for the Edit Account dialog: the institution details shown on the Server settings page.
/// </summary>
public partial class EditAccountDialogViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISubscriptionAccountService _subscriptionAccountService;
    private readonly ISystemSettingsService? _systemSettingsService;
    private readonly IToastService? _toastService;
    private readonly IUserContextService _userContextService;

    [ObservableProperty]
    private string _businessName = string.Empty;

    [ObservableProperty]
    private string _businessAddress = string.Empty;

    [ObservableProperty]
    private string _state = string.Empty;

    [ObservableProperty]
    private string _country = "Nigeria";

    [ObservableProperty]
    private bool _isSaving;

    public EditAccountDialogViewModel(
        IUnitOfWork unitOfWork,
        ISubscriptionAccountService subscriptionAccountService,
        ISystemSettingsService? systemSettingsService,
        IToastService? toastService,
        IUserContextService userContextService)
    {
        _unitOfWork = unitOfWork;
        _subscriptionAccountService = subscriptionAccountService;
        _systemSettingsService = systemSettingsService;
        _toastService = toastService;
        _userContextService = userContextService;

        // This call is not awaited, so the fields may fill in after the dialog is already showing.
        // A load failure is only logged, and the defaults stay in place.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var account = await _subscriptionAccountService.GetCurrentAccountAsync();
            if (account != null)
            {
                // The institution name comes first, then the account Name, then an empty string.
                BusinessName = account.InstitutionName ?? account.Name ?? string.Empty;
                BusinessAddress = account.InstitutionAddress ?? string.Empty;
                // State is read from the account's CenterLevel and saved back to it.
                State = account.CenterLevel ?? string.Empty;
            }

            if (_systemSettingsService != null)
            {
                // A null stored value still gives the default country. Without a settings service,
                // Country keeps its field default and Save skips it.
                Country = await _systemSettingsService.GetSettingAsync<string>("Country", "Nigeria", "Server") ?? "Nigeria";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error loading account details for editing");
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(BusinessName))
        {
            _toastService?.ShowWarning("Business name cannot be empty.");
            return;
        }

        IsSaving = true;
        try
        {
            var account = await _subscriptionAccountService.GetCurrentAccountAsync();
            // Edits go to the instance that FindTrackedAsync returns, and SaveChangesAsync
            // persists that instance. If there is no current account, or no row with its Id, the
            // code shows the error toast below.
            var tracked = account == null ? null : await _unitOfWork.SubscriptionAccounts.FindTrackedAsync(a => a.Id == account.Id);
            if (tracked == null)
            {
                _toastService?.ShowError("No subscription account found to update.", 5);
                return;
            }

            tracked.InstitutionName = BusinessName.Trim();
            tracked.InstitutionAddress = BusinessAddress.Trim();
            tracked.CenterLevel = State.Trim();
            tracked.ModifiedAt = DateTime.UtcNow;
            await _unitOfWork.SaveChangesAsync();

            // This runs after the account is saved. If it fails, the error toast appears and the
            // dialog stays open, but the account changes are already written.
            if (_systemSettingsService != null)
            {
                await _systemSettingsService.SetSettingAsync<string>("Country", Country, "Server", "Country of the institution", _userContextService?.CurrentUser?.Id);
            }

            _toastService?.ShowSuccess("Account details updated successfully!", 3);
            CloseDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving account details");
            _toastService?.ShowError($"Error saving account details: {ex.Message}", 5);
        }
        finally
        {
            // This also runs after the early return inside the try, so IsSaving is reset on every
            // path.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseDialog();
    }

    private void CloseDialog()
    {
        // Nothing closes if there is no current application or no open EditAccountDialog has this
        // instance as its DataContext.
        Application.Current?.Windows.OfType<EditAccountDialog>().FirstOrDefault(w => w.DataContext == this)?.Close();
    }
}
