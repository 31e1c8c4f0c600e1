/*
 * Backs the admin app's server settings screen. It loads account details, the refresh interval,
 * the country and a logo file path from the subscription and system settings services into
 * bindable properties, and writes the interval, country and logo back on save. Loading starts from
 * the constructor and runs in a fixed order: account info, then server settings, then the client
 * version, skipping any service that was not supplied. LogoUrl is the stored logo path and
 * LogoPath is a pending choice; picking a logo changes only LogoPath, and saving persists it when
 * the two differ. Reset reuses the save path, and account editing reuses the load path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Admin.Services;
using CBT.Admin.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace CBT.Admin.ViewModels
{
    public partial class SettingsServerViewModel : ObservableObject
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ISubscriptionAccountService _subscriptionAccountService;
        private readonly ISystemSettingsService _systemSettingsService;
        private readonly ISettingsChangedService _settingsChangedService;
        private readonly IToastService _toastService;
        private readonly IUserContextService _userContextService;

        [ObservableProperty]
        private string _businessName = string.Empty;

        [ObservableProperty]
        private string _businessAddress = string.Empty;

        /// <summary>
        /// Starting value shown until LoadAccountInfoAsync reads the saved "Country" setting, which
        /// is only read when a subscription account exists.
        /// </summary>
        [ObservableProperty]
        private string _country = "Nigeria";

        [ObservableProperty]
        private string _state = string.Empty;

        [ObservableProperty]
        private int _refreshInterval = 30;

        /// <summary>
        /// Allowed refresh intervals, in seconds according to the description written on save; both
        /// the change hook and the loader snap any other value to 30.
        /// </summary>
        public List<int> RefreshIntervals { get; } = new() { 10, 20, 30, 60, 120 };

        [ObservableProperty]
        private string _logoUrl = string.Empty;

        /// <summary>
        /// Pending logo path. It starts equal to LogoUrl after a load, and differs only after
        /// EditLogo copies a new file, which is how SaveSettingsAsync detects a logo change.
        /// </summary>
        [ObservableProperty]
        private string _logoPath = string.Empty;

        [ObservableProperty]
        private bool _hasLogo;

        [ObservableProperty]
        private BitmapImage? _logoImage;

        /// <summary>
        /// Placeholder text, replaced by the settings service's value once loading finishes, if
        /// that service is available.
        /// </summary>
        [ObservableProperty]
        private string _clientVersion = "Version 2.5.0.4";

        [ObservableProperty]
        private bool _isLoading;

        public SettingsServerViewModel(
            IUnitOfWork unitOfWork,
            ISubscriptionAccountService? subscriptionAccountService = null,
            ISystemSettingsService? systemSettingsService = null,
            ISettingsChangedService? settingsChangedService = null,
            IToastService? toastService = null,
            IUserContextService? userContextService = null)
        {
            _unitOfWork = unitOfWork;
            // The ! only silences nullable warnings; these fields may still be null, so every
            // method checks or uses ?. before calling a service.
            _subscriptionAccountService = subscriptionAccountService!;
            _systemSettingsService = systemSettingsService!;
            _settingsChangedService = settingsChangedService!;
            _toastService = toastService!;
            _userContextService = userContextService!;

            // Load settings
            LoadSettingsAsync();
        }

        /// <summary>
        /// Generated hook that runs after every RefreshInterval assignment, including bindings from
        /// the view.
        /// </summary>
        partial void OnRefreshIntervalChanged(int value)
        {
            // Ensure the value is in the valid list, otherwise default to 30
            if (!RefreshIntervals.Contains(value))
            {
                // Assigning here re-enters this hook with 30, which is in the list, so it stops
                // after one step; for example, 45 becomes 30.
                RefreshInterval = 30;
            }
        }

        [RelayCommand]
        private async Task LoadSettingsAsync()
        {
            // IsLoading is cleared in finally, so the busy state ends even when a step throws.
            IsLoading = true;
            try
            {
                // Load account information
                await LoadAccountInfoAsync();

                // Load server settings
                await LoadServerSettingsAsync();

                // Load client version
                if (_systemSettingsService != null)
                {
                    ClientVersion = _systemSettingsService.GetClientVersion();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading server settings");
                _toastService?.ShowError($"Error loading settings: {ex.Message}", 5);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadAccountInfoAsync()
        {
            try
            {
                // With no subscription service, all four account fields keep their current values
                // rather than being reset to "Not Set".
                if (_subscriptionAccountService != null)
                {
                    var account = await _subscriptionAccountService.GetCurrentAccountAsync();
                    if (account != null)
                    {
                        // Use InstitutionName or Name from account
                        BusinessName = account.InstitutionName ?? account.Name ?? "Not Set";
                        BusinessAddress = account.InstitutionAddress ?? "Not Set";
                        // The State field is filled from the account's CenterLevel value.
                        State = account.CenterLevel ?? "Not Set";
                        // Country might not be in SubscriptionAccount, check settings
                        if (_systemSettingsService != null)
                        {
                            // The setting is read from the "Server" category with "Nigeria" as the
                            // default, and a null result also falls back to "Nigeria".
                            var savedCountry = await _systemSettingsService.GetSettingAsync<string>("Country", "Nigeria", "Server");
                            Country = savedCountry ?? "Nigeria";
                        }
                    }
                    else
                    {
                        BusinessName = "Not Set";
                        BusinessAddress = "Not Set";
                        Country = "Nigeria";
                        State = "Not Set";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error loading account information");
            }
        }

        private async Task LoadServerSettingsAsync()
        {
            try
            {
                if (_systemSettingsService != null)
                {
                    // Read as int? so a missing value can fall back to 30; for example, a stored
                    // 45 is not in RefreshIntervals and is replaced by 30 before assignment.
                    var refreshInterval = await _systemSettingsService.GetSettingAsync<int?>("RefreshInterval", 30, "Server");
                    var refreshValue = refreshInterval ?? 30;
                    // Ensure the value is in the valid list, otherwise default to 30
                    if (!RefreshIntervals.Contains(refreshValue))
                    {
                        refreshValue = 30;
                    }
                    RefreshInterval = refreshValue;

                    var logoUrl = await _systemSettingsService.GetSettingAsync<string>("LogoUrl", null, "Server");
                    LogoUrl = logoUrl ?? string.Empty;
                    // Both paths now hold the stored value, so a save without a new logo selection
                    // writes no logo setting.
                    LogoPath = LogoUrl;

                    // Load logo image if path exists
                    if (!string.IsNullOrWhiteSpace(LogoUrl) && File.Exists(LogoUrl))
                    {
                        // Only an existing non-blank path is loaded; a blank or missing file
                        // clears the preview instead of failing.
                        LoadLogoImage(LogoUrl);
                    }
                    else
                    {
                        HasLogo = false;
                        LogoImage = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error loading server settings");
            }
        }

        private void LoadLogoImage(string imagePath)
        {
            try
            {
                if (File.Exists(imagePath))
                {
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards, and Freeze makes the image read-only and usable from other
                    // threads.
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(imagePath, UriKind.Absolute);
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze(); // Freeze for performance

                    LogoImage = image;
                    HasLogo = true;
                }
                else
                {
                    HasLogo = false;
                    LogoImage = null;
                }
            }
            catch (Exception ex)
            {
                // A relative path (rejected by the absolute Uri) or an unreadable image lands here
                // and leaves the screen with no logo rather than an error.
                Log.Warning(ex, "Error loading logo image: {Path}", imagePath);
                HasLogo = false;
                LogoImage = null;
            }
        }

        [RelayCommand]
        private async Task SaveSettingsAsync()
        {
            try
            {

                // Save server settings
                if (_systemSettingsService == null)
                {
                    _toastService?.ShowError("System settings service is not available.", 5);
                    return;
                }

                var currentUser = _userContextService?.CurrentUser;
                if (currentUser == null)
                {
                    _toastService?.ShowError("User context not available. Please log in again.", 5);
                    return;
                }

                // The settings are written one at a time with no rollback, so an exception after
                // this call leaves the interval saved while the country or logo may not be.
                await _systemSettingsService.SetSettingAsync<int>("RefreshInterval", RefreshInterval, "Server", "Refresh interval in seconds for server status updates", currentUser.Id);

                // Notify subscribers of refresh interval change
                _settingsChangedService?.NotifyRefreshIntervalChanged(RefreshInterval);

                // Save logo path if changed
                if (!string.IsNullOrWhiteSpace(LogoPath) && LogoPath != LogoUrl)
                {
                    await _systemSettingsService.SetSettingAsync<string>("LogoUrl", LogoPath, "Server", "Logo image file path", currentUser.Id);
                    LogoUrl = LogoPath;
                }

                // Save Country setting
                await _systemSettingsService.SetSettingAsync<string>("Country", Country, "Server", "Country of the institution", currentUser.Id);

                _toastService?.ShowSuccess("Server settings saved successfully!", 3);
            }
            catch (Exception ex)
            {
                // Errors are shown both as a toast and as a blocking message box.
                Log.Error(ex, "Error saving server settings");
                _toastService?.ShowError($"Error saving settings: {ex.Message}", 5);
                MessageBox.Show($"Error saving settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task ResetSettingsAsync()
        {
            var result = MessageBox.Show(
                "Are you sure you want to reset all server settings to default values?\n\n" +
                "This will restore:\n" +
                "- Default refresh interval (30 seconds)\n" +
                "- Default country (Nigeria)\n\n" +
                "Note: Account information and logo will not be reset.\n\n" +
                "This action cannot be undone.",
                "Reset Settings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Only the interval and country are reset, and the properties change before
                    // saving, so the screen shows the defaults even if the save then fails.
                    RefreshInterval = 30;
                    Country = "Nigeria";

                    // SaveSettingsAsync also writes a pending logo choice, so a logo picked but
                    // not yet saved is stored along with the reset.
                    await SaveSettingsAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error resetting settings");
                    _toastService?.ShowError($"Error resetting settings: {ex.Message}", 5);
                }
            }
        }

        [RelayCommand]
        private async Task EditAccountAsync()
        {
            // The dialog's services are resolved from the application's provider, not taken from
            // this view model's fields; GetService returns null for any service that is not
            // registered.
            try
            {
                // Get services
                var app = System.Windows.Application.Current as App;
                // With no App instance or no provider, the method returns without showing any
                // message.
                if (app == null)
                    return;

                var serviceProvider = app.GetServiceProvider();
                if (serviceProvider == null)
                    return;

                var unitOfWork = serviceProvider.GetService(typeof(IUnitOfWork)) as IUnitOfWork;
                var subscriptionAccountService = serviceProvider.GetService(typeof(ISubscriptionAccountService)) as ISubscriptionAccountService;
                var systemSettingsService = serviceProvider.GetService(typeof(ISystemSettingsService)) as ISystemSettingsService;
                var toastService = serviceProvider.GetService(typeof(IToastService)) as IToastService;
                var userContextService = serviceProvider.GetService(typeof(IUserContextService)) as IUserContextService;

                var dialogViewModel = new EditAccountDialogViewModel(
                    unitOfWork!,
                    subscriptionAccountService!,
                    systemSettingsService,
                    toastService,
                    userContextService!);

                var dialog = new EditAccountDialog(dialogViewModel);
                // The owner is the active window other than the dialog, falling back to the main
                // window, so the dialog opens over the window that launched it.
                var ownerWindow = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) ?? System.Windows.Application.Current?.MainWindow;
                if (ownerWindow != null && ownerWindow != dialog)
                {
                    dialog.Owner = ownerWindow;
                }
                // ShowDialog blocks until the dialog closes, so the reload below runs only after
                // editing ends.
                dialog.ShowDialog();

                // Refresh account info after dialog closes
                await LoadSettingsAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error opening edit account dialog");
                _toastService?.ShowError($"Error opening edit account dialog: {ex.Message}", 5);
                MessageBox.Show($"Error opening edit account dialog: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void EditLogo()
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Title = "Select Logo Image",
                    Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files (*.*)|*.*",
                    FilterIndex = 1,
                    RestoreDirectory = true
                };

                // A cancelled dialog returns false, which leaves the current logo and LogoPath as
                // they were.
                if (openFileDialog.ShowDialog() == true)
                {
                    var selectedFilePath = openFileDialog.FileName;

                    // Validate file exists
                    if (!File.Exists(selectedFilePath))
                    {
                        _toastService?.ShowError("Selected file does not exist.", 5);
                        return;
                    }

                    // Create logo directory if it doesn't exist
                    var logoDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "SchoolEdgeCBT", "Logos");
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(logoDirectory);

                    // Copy logo file to the logos directory, under a new name: the saved logo stays until 'Update'
                    var fileName = Path.GetFileName(selectedFilePath);
                    var fileExtension = Path.GetExtension(fileName);
                    // The new name keeps the original extension, e.g. crest.png becomes logo_
                    // followed by 32 hex digits and .png, so the stored logo file is never
                    // overwritten by a new pick.
                    var logoDestinationPath = Path.Combine(logoDirectory, $"logo_{Guid.NewGuid():N}{fileExtension}");

                    // Copy file (overwrite if exists)
                    File.Copy(selectedFilePath, logoDestinationPath, true);

                    // Update LogoPath to the new location
                    LogoPath = logoDestinationPath;
                    // Only the preview and LogoPath change; LogoUrl keeps the stored path, so
                    // SaveSettingsAsync sees a difference and persists the new file.
                    LoadLogoImage(logoDestinationPath);
                    _toastService?.ShowSuccess("Logo updated successfully! Click 'Update' to save changes.", 3);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error selecting logo");
                _toastService?.ShowError($"Error selecting logo: {ex.Message}", 5);
                MessageBox.Show($"Error selecting logo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
