/*
 * Loads candidate users from the unit of work into a full list, narrows them by search text, class
 * name and active status into a filtered list, and copies one page of that into the bound Users
 * collection. Changing a filter or the page size resets CurrentPage to 1 and reruns the whole
 * filter, while changing CurrentPage only re-slices the filtered list. Commands open modal dialogs
 * for creating, editing, viewing, messaging and biometrics, and the create and edit dialogs get a
 * callback that reloads the list after a save. Delete and status toggle write through the unit of
 * work and then reload. Export writes every filtered candidate, not just the visible page, to a
 * CSV file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;

namespace CBT.Admin.ViewModels;

public partial class UserManagementViewModel : ObservableObject
{
    /// <summary>
    /// Shared by loading, delete, toggle and the edit, view, SMS and biometrics dialogs; creation
    /// uses a separate scoped unit of work instead. When it is null, LoadUsersAsync returns early
    /// and delete and toggle do nothing.
    /// </summary>
    private readonly IUnitOfWork? _unitOfWork;

    /// <summary>
    /// Holds only the current page slice; the full and filtered lists are kept in the private
    /// fields below.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<User> _users = new();

    [ObservableProperty]
    private User? _selectedUser;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _selectedClassName;

    [ObservableProperty]
    private bool? _selectedStatus;

    [ObservableProperty]
    private ObservableCollection<string> _availableClassNames = new();

    /// <summary>
    /// One-based; FilterUsers clamps it to the range 1 to TotalPages after every refilter.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 10;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalItems;

    /// <summary>
    /// Every loaded candidate, sorted by FullName; _filteredUsers is the matching subset in the
    /// same order and is the source for paging and export.
    /// </summary>
    private ObservableCollection<User> _allUsers = new();
    private ObservableCollection<User> _filteredUsers = new();

    /// <summary>
    /// Entries of -1 mark an ellipsis gap rather than a real page number.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<int> _pageNumbers = new();

    public UserManagementViewModel(IUnitOfWork? unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Rebuilds _filteredUsers from _allUsers, recomputes the page counts and clamps the current
    /// page, then refreshes the visible slice and the pager.
    /// </summary>
    private void FilterUsers()
    {
        var filtered = _allUsers.AsEnumerable();

        // Filter by search text
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search text is lower-cased once, and each field is lower-cased per user, so
            // matching is a case-insensitive substring test across six fields; a null optional
            // field counts as no match rather than throwing.
            var searchLower = SearchText.ToLowerInvariant();
            filtered = filtered.Where(u =>
                u.FullName.ToLowerInvariant().Contains(searchLower) ||
                (u.Email?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                (u.RegistrationNumber?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                u.Username.ToLowerInvariant().Contains(searchLower) ||
                (u.Phone?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                (u.ClassName?.ToLowerInvariant().Contains(searchLower) ?? false));
        }

        // Filter by class name
        if (!string.IsNullOrWhiteSpace(SelectedClassName))
        {
            // Unlike the search, the class filter is an exact, case-sensitive equality test.
            filtered = filtered.Where(u => u.ClassName == SelectedClassName);
        }

        // Filter by status
        if (SelectedStatus.HasValue)
        {
            filtered = filtered.Where(u => u.IsActive == SelectedStatus.Value);
        }

        // The existing collection is refilled in place rather than replaced, because
        // ApplyPagination and export read this same instance.
        _filteredUsers.Clear();
        foreach (var user in filtered)
        {
            _filteredUsers.Add(user);
        }

        TotalItems = _filteredUsers.Count;
        // Example: 23 matches with PageSize 10 gives ceil(2.3) = 3 pages. With no matches the
        // result is 0, which is raised to 1 so page 1 stays a valid page.
        TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
        if (TotalPages == 0) TotalPages = 1;
        // Assigning CurrentPage here re-slices through OnCurrentPageChanged only if the value
        // actually changes. When it stays the same, that handler does not fire, so the calls below
        // are still needed.
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;
        if (CurrentPage < 1) CurrentPage = 1;

        ApplyPagination();
        UpdatePageNumbers();
        // These four properties are computed and have no generated notification, so bindings are
        // told about them by hand.
        OnPropertyChanged(nameof(CanGoToPreviousPage));
        OnPropertyChanged(nameof(CanGoToNextPage));
        OnPropertyChanged(nameof(StartIndex));
        OnPropertyChanged(nameof(EndIndex));
    }

    private void ApplyPagination()
    {
        Users.Clear();
        // With no matches the page stays empty, which avoids slicing from an index that is not in
        // the list.
        if (_filteredUsers.Count == 0) return;
        
        // Example: page 3, size 10, 23 items gives startIndex 20 and endIndex min(30, 23) = 23, so
        // the last three users are shown.
        var startIndex = (CurrentPage - 1) * PageSize;
        var endIndex = Math.Min(startIndex + PageSize, _filteredUsers.Count);
        for (int i = startIndex; i < endIndex; i++)
        {
            Users.Add(_filteredUsers[i]);
        }
    }

    [RelayCommand]
    public async Task LoadUsersAsync()
    {
        try
        {
            // Set before the null check, so the finally block also clears it on the design-time
            // early return.
            IsLoading = true;

            if (_unitOfWork == null)
            {
                // Design-time support
                return;
            }

            // Only users whose role is Candidate are loaded, so every list, filter and export in
            // this view works on candidates alone.
            var users = await _unitOfWork.Users.FindAsync(u => u.Role == UserRole.Candidate); // Only load candidates
            _allUsers.Clear();
            foreach (var user in users.OrderBy(u => u.FullName))
            {
                _allUsers.Add(user);
            }
            // Class names come from all loaded users, not the filtered ones, so the class choices
            // do not shrink as other filters are applied.
            UpdateAvailableClassNames();
            FilterUsers();
        }
        catch (Exception ex)
        {
            // Any failure during the query or the rebuild is reported in a message box, and
            // IsLoading is still reset.
            MessageBox.Show(
                $"Error loading candidates: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CreateUserAsync()
    {
        try
        {
            var app = WpfApp.Current as App;
            
            // Validate subscription before creating candidate
            var subscriptionStatusService = app?.GetServiceProvider()?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
            // If the subscription service cannot be resolved, the check is skipped and creation
            // goes ahead.
            if (subscriptionStatusService != null)
            {
                var subscriptionStatus = await subscriptionStatusService.GetSubscriptionStatusAsync();
                if (subscriptionStatus.IsExpired || !subscriptionStatus.CanCreateContent)
                {
                    // The plural suffix follows DaysExpired, so 1 gives "1 day ago" and 3 gives "3
                    // days ago".
                    var message = subscriptionStatus.IsExpired
                        ? $"Your subscription has expired {subscriptionStatus.DaysExpired} day{(subscriptionStatus.DaysExpired == 1 ? "" : "s")} ago. " +
                          "Please renew your subscription to create new users.\n\n" +
                          "Please renew your subscription on the Subscription Account page."
                        : "Your subscription does not allow creating users. " +
                          "Please renew your subscription.\n\n" +
                          "Please renew your subscription on the Subscription Account page.";

                    // Dispatcher.Invoke shows the warning on the UI thread before the method
                    // returns without opening the dialog.
                    WpfApp.Current.Dispatcher.Invoke(() =>
                    {
                        ModernDialogService.ShowWarning("Subscription Required", message, "OK");
                    });
                    return;
                }
            }

            var serviceProvider = app?.GetServiceProvider();
            if (serviceProvider == null)
            {
                MessageBox.Show("Service provider not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var toastService = serviceProvider.GetService(typeof(IToastService)) as IToastService;
            var subscriptionAccountService = serviceProvider.GetService(typeof(ISubscriptionAccountService)) as ISubscriptionAccountService;
            
            // Create a new scope to get a fresh context
            using var scope = serviceProvider.CreateScope();
            // The scope is disposed when the method exits, which happens after the modal
            // ShowDialog returns, so this unit of work stays alive for the whole time the dialog
            // is open.
            var freshUnitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();
            if (freshUnitOfWork == null)
            {
                MessageBox.Show("Unable to create data context.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Generate unique registration number for the candidate dialog
            var registrationNumber = await GenerateUniqueRegistrationNumberAsync(freshUnitOfWork);

            // The dialog receives the pre-generated registration number and the subscription
            // account service, and it calls OnUserSaved after a save so the list reloads.
            var viewModel = new CandidateDialogViewModel(freshUnitOfWork, null, OnUserSaved, toastService, subscriptionAccountService, registrationNumber);
            var dialog = new Views.CandidateDialog(viewModel);
            
            // The dialog is owned by the currently active window other than itself, or falls back
            // to the main window when no window is active.
            var owner = WpfApp.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) 
                ?? WpfApp.Current?.MainWindow;
            if (owner != null && owner != dialog)
            {
                dialog.Owner = owner;
            }
            
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// LoadUsersAsync catches its own exceptions, so load errors from this callback appear as a
    /// message box.
    /// </summary>
    private async void OnUserSaved(User user)
    {
        await LoadUsersAsync();
    }

    /// <summary>
    /// Tries up to 20 random codes and returns the first one that no user has as a
    /// RegistrationNumber.
    /// </summary>
    private async Task<string> GenerateUniqueRegistrationNumberAsync(IUnitOfWork unitOfWork)
    {
        var attempt = 0;
        while (attempt < 20)
        {
            // Takes the first 8 hex digits of a GUID in upper case, which gives 16^8 (about 4.3
            // billion) possible codes.
            var registration = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            var exists = await unitOfWork.Users.FirstOrDefaultAsync(u => u.RegistrationNumber == registration);
            if (exists == null)
            {
                return registration;
            }
            attempt++;
        }
        // Reached only after 20 collisions. This fallback is "REG" followed by the current UTC
        // tick count and is not checked against existing users.
        return $"REG{DateTime.UtcNow.Ticks}";
    }

    [RelayCommand]
    private async Task EditUserAsync(User user)
    {
        if (user == null) return;

        try
        {
            var app = WpfApp.Current as App;
            var toastService = app?.GetServiceProvider()?.GetService(typeof(IToastService)) as IToastService;
            // Editing uses the shared unit of work and OnUserUpdated, and passes no registration
            // number or subscription account service.
            var viewModel = new CandidateDialogViewModel(_unitOfWork!, user, OnUserUpdated, toastService);
            var dialog = new Views.CandidateDialog(viewModel);
            
            var owner = WpfApp.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) 
                ?? WpfApp.Current?.MainWindow;
            if (owner != null && owner != dialog)
            {
                dialog.Owner = owner;
            }
            
            dialog.ShowDialog();
            // ShowDialog blocks until the dialog closes; this await only lets the method satisfy
            // the async Task signature the command uses.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnUserUpdated(User updatedUser)
    {
        await LoadUsersAsync();
    }

    [RelayCommand]
    private async Task DeleteUserAsync(User user)
    {
        if (user == null) return;

        var result = MessageBox.Show(
            $"Are you sure you want to delete user '{user.FullName}'?",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Nothing happens on No or when no unit of work is available.
        if (result == MessageBoxResult.Yes && _unitOfWork != null)
        {
            try
            {
                // The user is removed and saved before the reload, so the refreshed list no longer
                // contains it.
                _unitOfWork.Users.Remove(user);
                await _unitOfWork.SaveChangesAsync();
                await LoadUsersAsync();
                
                MessageBox.Show(
                    "User deleted successfully!",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error deleting user: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    [RelayCommand]
    private async Task ToggleUserStatusAsync(User user)
    {
        if (user == null || _unitOfWork == null) return;

        try
        {
            // The flag is flipped on the tracked entity before saving, so a failed save has to
            // flip it back.
            user.IsActive = !user.IsActive;
            _unitOfWork.Users.Update(user);
            await _unitOfWork.SaveChangesAsync();
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            // Restores the original value and detaches the entity so the shared context does not
            // try the failed change again on its next SaveChangesAsync.
            user.IsActive = !user.IsActive;
            _unitOfWork.Context.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            MessageBox.Show(
                $"Error updating user status: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ViewUserAsync(User user)
    {
        if (user == null) return;

        try
        {
            // The view dialog reads through the shared unit of work and takes no callback, so the
            // list is not reloaded when it closes.
            var viewModel = new ViewCandidateViewModel(_unitOfWork!, user);
            var dialog = new Views.ViewCandidateDialog(viewModel);
            
            var owner = WpfApp.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) 
                ?? WpfApp.Current?.MainWindow;
            if (owner != null && owner != dialog)
            {
                dialog.Owner = owner;
            }
            
            dialog.ShowDialog();
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error opening view dialog: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task SendSMSAsync(User user)
    {
        if (user == null) return;

        try
        {
            var app = WpfApp.Current as App;
            var toastService = app?.GetServiceProvider()?.GetService(typeof(IToastService)) as IToastService;
            // The SMS dialog gets the shared unit of work, the chosen user and the toast service,
            // if one is registered.
            var viewModel = new SendSMSViewModel(_unitOfWork!, user, toastService);
            var dialog = new Views.SendSMSDialog(viewModel);
            
            var owner = WpfApp.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog) 
                ?? WpfApp.Current?.MainWindow;
            if (owner != null && owner != dialog)
            {
                dialog.Owner = owner;
            }
            
            dialog.ShowDialog();
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error opening SMS dialog: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ManageBiometricsAsync(User user)
    {
        if (user == null) return;

        try
        {
            var app = WpfApp.Current as App;
            var toastService = app?.GetServiceProvider()?.GetService(typeof(IToastService)) as IToastService;
            // The biometrics dialog receives the same three dependencies as the SMS dialog and
            // likewise triggers no reload on close.
            var viewModel = new BiometricsViewModel(_unitOfWork!, user, toastService);
            var dialog = new Views.BiometricsDialog(viewModel);
            
            var owner = WpfApp.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive && w != dialog) 
                ?? WpfApp.Current?.MainWindow;
            
            if (owner != null && owner != dialog)
            {
                dialog.Owner = owner;
            }
            
            dialog.ShowDialog();
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error opening biometrics dialog: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        // Each setter that changes a value fires its own handler, which resets the page and
        // refilters. The final FilterUsers call covers the case where no filter value changed.
        SearchText = string.Empty;
        SelectedClassName = null;
        SelectedStatus = null;
        CurrentPage = 1;
        FilterUsers();
    }

    /// <summary>
    /// The toolkit calls these handlers only when the new value differs from the old one, and each
    /// one returns to the first page before refiltering.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CurrentPage = 1;
        FilterUsers();
    }

    partial void OnSelectedClassNameChanged(string? value)
    {
        CurrentPage = 1;
        FilterUsers();
    }

    partial void OnSelectedStatusChanged(bool? value)
    {
        CurrentPage = 1;
        FilterUsers();
    }

    /// <summary>
    /// Moving between pages only re-slices the already filtered list and refreshes the pager state.
    /// </summary>
    partial void OnCurrentPageChanged(int value)
    {
        ApplyPagination();
        UpdatePageNumbers();
        OnPropertyChanged(nameof(CanGoToPreviousPage));
        OnPropertyChanged(nameof(CanGoToNextPage));
        OnPropertyChanged(nameof(StartIndex));
        OnPropertyChanged(nameof(EndIndex));
    }

    partial void OnPageSizeChanged(int value)
    {
        // A new page size changes TotalPages, so the full filter runs again to recompute the
        // counts.
        CurrentPage = 1;
        FilterUsers();
    }

    [RelayCommand]
    private void GoToPreviousPage()
    {
        if (CanGoToPreviousPage)
        {
            CurrentPage--;
        }
    }

    [RelayCommand]
    private void GoToNextPage()
    {
        if (CanGoToNextPage)
        {
            CurrentPage++;
        }
    }

    [RelayCommand]
    private void GoToPage(int page)
    {
        // Out-of-range values are ignored, including the -1 ellipsis entries in PageNumbers.
        if (page > 0 && page <= TotalPages)
        {
            CurrentPage = page;
        }
    }

    public bool CanGoToPreviousPage => CurrentPage > 1;
    public bool CanGoToNextPage => CurrentPage < TotalPages;
    /// <summary>
    /// Example: page 3, size 10, 23 items gives StartIndex 21 and EndIndex min(30, 23) = 23. With
    /// no items, both are 0.
    /// </summary>
    public int StartIndex => TotalItems == 0 ? 0 : (CurrentPage - 1) * PageSize + 1;
    public int EndIndex => Math.Min(CurrentPage * PageSize, TotalItems);

    private void UpdateAvailableClassNames()
    {
        // Blank class names are dropped, and the rest are de-duplicated with default string
        // equality and then sorted.
        var classNames = _allUsers
            .Where(u => !string.IsNullOrWhiteSpace(u.ClassName))
            .Select(u => u.ClassName!)
            .Distinct()
            .OrderBy(c => c)
            .ToList();

        AvailableClassNames.Clear();
        foreach (var className in classNames)
        {
            AvailableClassNames.Add(className);
        }
    }

    private void UpdatePageNumbers()
    {
        var pages = new List<int>();
        
        // With 7 or fewer pages, every page number is listed and there is no ellipsis.
        if (TotalPages <= 7)
        {
            // Show all pages if 7 or fewer
            for (int i = 1; i <= TotalPages; i++)
            {
                pages.Add(i);
            }
        }
        else
        {
            // Show first page, last page, and pages around current
            if (CurrentPage <= 3)
            {
                // Near the start: page 2 of 12 gives 1 2 3 4 5, an ellipsis, then 12.
                for (int i = 1; i <= 5; i++) pages.Add(i);
                pages.Add(-1); // Ellipsis
                pages.Add(TotalPages);
            }
            else if (CurrentPage >= TotalPages - 2)
            {
                // Near the end: page 11 of 12 gives 1, an ellipsis, then 8 9 10 11 12.
                pages.Add(1);
                pages.Add(-1); // Ellipsis
                for (int i = TotalPages - 4; i <= TotalPages; i++) pages.Add(i);
            }
            else
            {
                // In the middle: page 6 of 12 gives 1, an ellipsis, 5 6 7, another ellipsis, then
                // 12.
                pages.Add(1);
                pages.Add(-1); // Ellipsis
                for (int i = CurrentPage - 1; i <= CurrentPage + 1; i++) pages.Add(i);
                pages.Add(-1); // Ellipsis
                pages.Add(TotalPages);
            }
        }

        PageNumbers.Clear();
        foreach (var page in pages)
        {
            PageNumbers.Add(page);
        }
    }

    [RelayCommand]
    private async Task ExportCandidatesAsync()
    {
        // Export the current filtered list (all filtered candidates, not just paginated)
        var candidatesToExport = _filteredUsers.Where(u => u.Role == UserRole.Candidate).ToList();
        // With nothing to export, the user gets both a toast (if the service is available) and a
        // message box, and no file dialog opens.
        if (candidatesToExport.Count == 0)
        {
            var app = WpfApp.Current as App;
            var toastService = app?.GetServiceProvider()?.GetService(typeof(IToastService)) as IToastService;
            toastService?.ShowInfo("No candidates available to export.", 3);
            
            MessageBox.Show(
                "No candidates available to export.\n\n" +
                "Please ensure there are candidates in the list and that filters are not excluding all candidates.",
                "Export Candidates",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The suggested file name carries a local-time stamp down to the second.
        var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"Candidates_{DateTime.Now:yyyyMMddHHmmss}.csv"
        };

        // Cancelling the save dialog returns without writing anything.
        if (dialog.ShowDialog() != true) return;

        try
        {
            var lines = new System.Text.StringBuilder();
            // The nine header columns match the order of the fields written in each row below.
            lines.AppendLine("Full Name,Registration Number,Username,Email,Phone,Class Name,Status,Created Date,Last Login");

            // Rows are sorted again by FullName, independent of the order of the filtered list.
            foreach (var candidate in candidatesToExport.OrderBy(c => c.FullName))
            {
                // Every field except Status goes through Quote; null optional fields and a missing
                // LastLogin become an empty quoted value.
                lines.AppendLine(string.Join(",",
                    Quote(candidate.FullName),
                    Quote(candidate.RegistrationNumber ?? string.Empty),
                    Quote(candidate.Username),
                    Quote(candidate.Email ?? string.Empty),
                    Quote(candidate.Phone ?? string.Empty),
                    Quote(candidate.ClassName ?? string.Empty),
                    candidate.IsActive ? "Active" : "Inactive",
                    Quote(candidate.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
                    Quote(candidate.LastLogin?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty)));
            }

            // The whole CSV is built in memory first and written in one call, so an error while
            // building the rows writes no file.
            await File.WriteAllTextAsync(dialog.FileName, lines.ToString(), System.Text.Encoding.UTF8);
            
            var app = WpfApp.Current as App;
            var toastService = app?.GetServiceProvider()?.GetService(typeof(IToastService)) as IToastService;
            toastService?.ShowSuccess($"Exported {candidatesToExport.Count} candidate(s) successfully.", 3);
            
            MessageBox.Show(
                $"Successfully exported {candidatesToExport.Count} candidate(s) to:\n{dialog.FileName}",
                "Export Successful",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            var app = WpfApp.Current as App;
            var toastService = app?.GetServiceProvider()?.GetService(typeof(IToastService)) as IToastService;
            toastService?.ShowError($"Failed to export candidates: {ex.Message}", 5);
            
            MessageBox.Show(
                $"Failed to export candidates:\n{ex.Message}\n\n{ex.InnerException?.Message}",
                "Export Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quotes inside it, so He said "hi" becomes
    /// "He said ""hi""". A null value becomes an empty quoted field.
    /// </summary>
    private static string Quote(string value) => $"\"{(value ?? string.Empty).Replace("\"", "\"\"")}\"";
    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore and returns the
    /// result.
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        foreach (var c in invalidChars)
        {
            value = value.Replace(c, '_');
        }
        return value;
    }
}
