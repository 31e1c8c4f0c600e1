/*
 * Backs a staff list screen. LoadStaffAsync reads all users through the unit of work and keeps
 * only Administrator and Teacher accounts in a private master list. FilterStaff narrows that list
 * by role, active status and search text into a sorted filtered list. ApplyPagination then copies
 * one page of it into the bound StaffMembers collection, and UpdatePageNumbers builds the pager
 * entries. Any filter or page-size change resets to page 1 and refilters, while a page change only
 * repaginates; commands that save through the unit of work reload the whole list afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Views;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;

namespace CBT.Admin.ViewModels
{
    public partial class StaffManagementViewModel : ObservableObject
    {
        /// <summary>
        /// Supplies the Users repository and SaveChangesAsync, and its Context is used to stop
        /// tracking an entity after a failed status toggle.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Optional; when it is null no current user is known, so CanResetPassword stays false and
        /// the teacher checks in edit and status toggle do not block anything.
        /// </summary>
        private readonly Services.IUserContextService? _userContextService;

        /// <summary>
        /// Holds only the rows of the current page and is cleared and refilled in place by
        /// ApplyPagination, so bindings keep the same instance.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<User> _staffMembers = new();

        /// <summary>
        /// Indicates if the current user can reset passwords for other users
        /// Only true for Administrator accounts
        /// </summary>
        [ObservableProperty]
        private bool _canResetPassword = false;

        [ObservableProperty]
        private User? _selectedStaff;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// Null means no role filter is applied.
        /// </summary>
        [ObservableProperty]
        private UserRole? _selectedRoleFilter;

        /// <summary>
        /// Null shows all accounts, true only active ones and false only inactive ones.
        /// </summary>
        [ObservableProperty]
        private bool? _selectedStatusFilter;

        /// <summary>
        /// 1-based; FilterStaff clamps it into the range 1..TotalPages.
        /// </summary>
        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _pageSize = 10;

        /// <summary>
        /// Never below 1, even when nothing matches, so page 1 is always a valid page.
        /// </summary>
        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalItems = 0;

        [ObservableProperty]
        private ObservableCollection<int> _pageNumbers = new();

        /// <summary>
        /// These computed properties are not generated, so their change notifications are raised by
        /// hand in OnCurrentPageChanged and FilterStaff. Example: 23 items, PageSize 10, page 3
        /// gives StartIndex 21 and EndIndex 23; with zero items both are 0.
        /// </summary>
        public bool CanGoToPreviousPage => CurrentPage > 1;
        public bool CanGoToNextPage => CurrentPage < TotalPages;
        public int StartIndex => TotalItems == 0 ? 0 : ((CurrentPage - 1) * PageSize) + 1;
        public int EndIndex => Math.Min(CurrentPage * PageSize, TotalItems);

        /// <summary>
        /// Master list, refilled only by LoadStaffAsync; filtering never alters it, so clearing a
        /// filter restores rows without another database read.
        /// </summary>
        private ObservableCollection<User> _allStaffMembers = new();
        /// <summary>
        /// Result of the current filters, sorted by role then full name; ApplyPagination indexes
        /// into it by position.
        /// </summary>
        private ObservableCollection<User> _filteredStaffMembers = new();

        public StaffManagementViewModel(IUnitOfWork unitOfWork, Services.IUserContextService? userContextService = null)
        {
            _unitOfWork = unitOfWork;
            _userContextService = userContextService;
            // Evaluated once here; a later change of the current user does not update the flag.
            UpdateResetPasswordPermission();
        }

        /// <summary>
        /// Updates the CanResetPassword property based on the current user's role
        /// Only Administrators can reset passwords
        /// </summary>
        private void UpdateResetPasswordPermission()
        {
            // A null service or a null current user yields false.
            CanResetPassword = _userContextService?.CurrentUser?.Role == UserRole.Administrator;
        }

        partial void OnSearchTextChanged(string value)
        {
            // The generated setter calls OnCurrentPageChanged only when the page really changes,
            // so FilterStaff is called explicitly to refilter even when already on page 1.
            CurrentPage = 1;
            FilterStaff();
        }

        partial void OnSelectedRoleFilterChanged(UserRole? value)
        {
            CurrentPage = 1;
            FilterStaff();
        }

        partial void OnSelectedStatusFilterChanged(bool? value)
        {
            CurrentPage = 1;
            FilterStaff();
        }

        partial void OnCurrentPageChanged(int value)
        {
            // Uses the existing filtered list; filters are not reapplied on a page change.
            ApplyPagination();
            UpdatePageNumbers();
            OnPropertyChanged(nameof(CanGoToPreviousPage));
            OnPropertyChanged(nameof(CanGoToNextPage));
            OnPropertyChanged(nameof(StartIndex));
            OnPropertyChanged(nameof(EndIndex));
        }

        partial void OnPageSizeChanged(int value)
        {
            // A new page size changes the page count, so a full refilter recomputes the totals.
            CurrentPage = 1;
            FilterStaff();
        }

        private void FilterStaff()
        {
            // The three filters combine with AND, and each one is skipped when it is unset.
            var filtered = _allStaffMembers.AsEnumerable();

            if (SelectedRoleFilter.HasValue)
            {
                filtered = filtered.Where(s => s.Role == SelectedRoleFilter.Value);
            }

            if (SelectedStatusFilter.HasValue)
            {
                filtered = filtered.Where(s => s.IsActive == SelectedStatusFilter.Value);
            }

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Case-insensitive substring match on full name, email or username;
                // whitespace-only text counts as no search.
                var searchLower = SearchText.ToLowerInvariant();
                filtered = filtered.Where(s =>
                    s.FullName.ToLowerInvariant().Contains(searchLower) ||
                    s.Email.ToLowerInvariant().Contains(searchLower) ||
                    s.Username.ToLowerInvariant().Contains(searchLower));
            }

            // Cleared and refilled rather than replaced, keeping the same instance that
            // ApplyPagination reads.
            _filteredStaffMembers.Clear();
            foreach (var member in filtered.OrderBy(s => s.Role).ThenBy(s => s.FullName))
            {
                _filteredStaffMembers.Add(member);
            }

            TotalItems = _filteredStaffMembers.Count;
            // Example: 23 items with PageSize 10 gives 2.3, rounded up to 3 pages; 0 items gives
            // 0, which is raised to 1 below.
            TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
            if (TotalPages == 0) TotalPages = 1;
            // Clamps the page after a filter shrinks the list. Assigning here also fires
            // OnCurrentPageChanged, and the calls below cover the case where the page did not
            // change.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            ApplyPagination();
            UpdatePageNumbers();

            // Changes to TotalItems and TotalPages do not notify these derived properties by
            // themselves.
            OnPropertyChanged(nameof(CanGoToPreviousPage));
            OnPropertyChanged(nameof(CanGoToNextPage));
            OnPropertyChanged(nameof(StartIndex));
            OnPropertyChanged(nameof(EndIndex));
        }

        private void ApplyPagination()
        {
            StaffMembers.Clear();

            if (_filteredStaffMembers.Count == 0)
            {
                // No data to display - StaffMembers will be empty (0 items)
                return;
            }

            // take is the exclusive end index, not a count. Example: page 3 of 23 items with
            // PageSize 10 gives skip 20 and take min(30, 23) = 23, copying indexes 20..22.
            var skip = (CurrentPage - 1) * PageSize;
            var take = Math.Min(skip + PageSize, _filteredStaffMembers.Count);

            for (int i = skip; i < take; i++)
            {
                StaffMembers.Add(_filteredStaffMembers[i]);
            }
        }

        private void UpdatePageNumbers()
        {
            // Up to seven pages are listed in full; beyond that, -1 entries mark skipped ranges,
            // and the list never exceeds seven entries.
            var pages = new System.Collections.Generic.List<int>();

            if (TotalPages <= 7)
            {
                for (int i = 1; i <= TotalPages; i++)
                {
                    pages.Add(i);
                }
            }
            else
            {
                // Example with TotalPages 10: CurrentPage 2 gives 1, 2, 3, 4, 5, -1, 10.
                if (CurrentPage <= 3)
                {
                    for (int i = 1; i <= 5; i++)
                    {
                        pages.Add(i);
                    }
                    pages.Add(-1);
                    pages.Add(TotalPages);
                }
                else if (CurrentPage >= TotalPages - 2)
                {
                    // Example with TotalPages 10: CurrentPage 9 gives 1, -1, 6, 7, 8, 9, 10.
                    pages.Add(1);
                    pages.Add(-1);
                    for (int i = TotalPages - 4; i <= TotalPages; i++)
                    {
                        pages.Add(i);
                    }
                }
                else
                {
                    // Example with TotalPages 10: CurrentPage 5 gives 1, -1, 4, 5, 6, -1, 10.
                    pages.Add(1);
                    pages.Add(-1);
                    for (int i = CurrentPage - 1; i <= CurrentPage + 1; i++)
                    {
                        pages.Add(i);
                    }
                    pages.Add(-1);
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
        public async Task LoadStaffAsync()
        {
            try
            {
                // Reset in finally, so the flag clears on success, on failure and when the unit of
                // work is null.
                IsLoading = true;

                if (_unitOfWork != null)
                {
                    var staff = await _unitOfWork.Users.GetAllAsync();
                    // Only Administrator and Teacher roles are kept; FilterStaff sorts again after
                    // filtering.
                    var staffOnly = staff
                        .Where(u => u.Role == UserRole.Administrator || u.Role == UserRole.Teacher)
                        .OrderBy(u => u.Role)
                        .ThenBy(u => u.FullName)
                        .ToList();

                    _allStaffMembers.Clear();
                    foreach (var member in staffOnly)
                    {
                        _allStaffMembers.Add(member);
                    }

                    // Refiltering keeps the current search, filters and page, with the page
                    // clamped if the list shrank.
                    FilterStaff();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box and not rethrown, so the command completes
                // normally.
                System.Windows.MessageBox.Show($"Error loading staff: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task CreateStaffAsync()
        {
            try
            {
                // Services are resolved from the application's provider; if either one is missing,
                // null is passed on to the dialog view model.
                var provider = (System.Windows.Application.Current as App)?.GetServiceProvider();
                var toast = provider?.GetService(typeof(Services.IToastService)) as Services.IToastService;
                var subscriptionService = provider?.GetService(typeof(Services.ISubscriptionAccountService)) as Services.ISubscriptionAccountService;
                
                // A null user puts the dialog into create mode; the callback reloads the whole
                // list whenever the dialog view model invokes it.
                StaffDialogViewModel viewModel = new StaffDialogViewModel(_unitOfWork, null, async (user) => { await LoadStaffAsync(); }, toast, subscriptionService);
                StaffDialog dialog = new StaffDialog(viewModel);
                // The currently active window is preferred as owner, then MainWindow; if neither
                // exists, the dialog opens without an owner.
                var ownerWindow = System.Windows.Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w != dialog);
                if (ownerWindow == null)
                {
                    ownerWindow = System.Windows.Application.Current?.MainWindow;
                }
                if (ownerWindow != null && ownerWindow != dialog)
                {
                    dialog.Owner = ownerWindow;
                }
                // ShowDialog blocks until the dialog closes; the awaited completed task finishes
                // immediately, so the method runs synchronously.
                dialog.ShowDialog();
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (System.Exception ex)
            {
                // Appends the inner exception's message, which is empty when there is none.
                System.Windows.MessageBox.Show($"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task EditStaffAsync(User? staff)
        {
            // A null row, for example a command fired without a parameter, is ignored.
            if (staff == null)
            {
                return;
            }

            try
            {
                // Security: Prevent teachers (non-admins) from editing administrator accounts
                // This prevents unauthorized privilege escalation
                var currentUser = _userContextService?.CurrentUser;
                // With no user context, currentUser is null and neither flag blocks the edit.
                bool isCurrentUserTeacher = currentUser?.Role == UserRole.Teacher;
                bool isTargetAdmin = staff.Role == UserRole.Administrator;
                
                if (isCurrentUserTeacher && isTargetAdmin)
                {
                    CBT.Admin.Services.ModernDialogService.ShowWarning(
                        "Permission Denied",
                        "Teacher accounts cannot edit admin accounts. Please contact an administrator.",
                        "OK");
                    return;
                }

                var provider = (System.Windows.Application.Current as App)?.GetServiceProvider();
                var toast = provider?.GetService(typeof(Services.IToastService)) as Services.IToastService;
                var subscriptionService = provider?.GetService(typeof(Services.ISubscriptionAccountService)) as Services.ISubscriptionAccountService;
                
                // Same dialog as create, but it is given the existing user to edit.
                StaffDialogViewModel viewModel = new StaffDialogViewModel(_unitOfWork, staff, async (updatedUser) => { await LoadStaffAsync(); }, toast, subscriptionService);
                StaffDialog dialog = new StaffDialog(viewModel);
                var ownerWindow = System.Windows.Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w != dialog);
                if (ownerWindow == null)
                {
                    ownerWindow = System.Windows.Application.Current?.MainWindow;
                }
                if (ownerWindow != null && ownerWindow != dialog)
                {
                    dialog.Owner = ownerWindow;
                }
                dialog.ShowDialog();
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task ViewStaffAsync(User? staff)
        {
            if (staff == null)
            {
                return;
            }

            try
            {
                // Read-only dialog; the list is not reloaded afterwards.
                ViewStaffViewModel viewModel = new ViewStaffViewModel(_unitOfWork, staff);
                ViewStaffDialog dialog = new ViewStaffDialog(viewModel);
                var ownerWindow = System.Windows.Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w != dialog);
                if (ownerWindow == null)
                {
                    ownerWindow = System.Windows.Application.Current?.MainWindow;
                }
                if (ownerWindow != null && ownerWindow != dialog)
                {
                    dialog.Owner = ownerWindow;
                }
                dialog.ShowDialog();
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error viewing staff: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the password for a staff account
        /// Security: Only Administrators can perform this operation
        /// </summary>
        [RelayCommand]
        private async Task ResetPasswordAsync(User? staff)
        {
            if (staff == null)
            {
                return;
            }

            // Security: Permission check - only Administrators can reset passwords
            if (!CanResetPassword || _userContextService?.CurrentUser?.Role != UserRole.Administrator)
            {
                // Reached when either the flag set at construction or the live current role is not
                // Administrator, so a role change after construction is still caught.
                Services.ModernDialogService.ShowWarning("Permission Denied", 
                    "Only administrators can reset staff passwords.", "OK");
                return;
            }

            try
            {
                // Nothing changes unless the user confirms.
                if (Services.ModernDialogService.ShowConfirmation("Reset Password",
                    $"Are you sure you want to reset the password for {staff.FullName}?\n\n" +
                    "A temporary password will be generated and the user will need to change it on next login.",
                    "Reset Password", "Cancel"))
                {
                    if (_unitOfWork != null)
                    {
                        // Generate a temporary password
                        string tempPassword = $"Tp{Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6))}9!";
                        
                        // Hash the temporary password
                        using (var sha256 = System.Security.Cryptography.SHA256.Create())
                        {
                            // The temporary password is "Tp", then 12 hex characters from 6 random
                            // bytes, then "9!". It is stored as the Base64 of its SHA-256 digest
                            // over UTF-8 bytes, which is 44 characters.
                            var passwordBytes = System.Text.Encoding.UTF8.GetBytes(tempPassword);
                            var hashedPassword = Convert.ToBase64String(sha256.ComputeHash(passwordBytes));
                            staff.PasswordHash = hashedPassword;
                            staff.ModifiedAt = DateTime.UtcNow;
                            
                            // Update marks the entity modified, so the save writes both the new
                            // hash and ModifiedAt.
                            _unitOfWork.Users.Update(staff);
                            await _unitOfWork.SaveChangesAsync();
                            
                            // The plain temporary password is shown only in this dialog; nothing
                            // else in this code keeps it.
                            Services.ModernDialogService.ShowInfo("Password Reset", 
                                $"Password reset successfully for {staff.FullName}.\n\n" +
                                $"Temporary Password: {tempPassword}\n\n" +
                                $"Please inform the user to change their password on next login.", "OK");
                            await LoadStaffAsync();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Error resetting password: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void ClearSearch()
        {
            // Each setter refilters only when its value actually changes; the final FilterStaff
            // call covers the case where nothing changed.
            SearchText = string.Empty;
            SelectedRoleFilter = null;
            SelectedStatusFilter = null;
            CurrentPage = 1;
            FilterStaff();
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
            // Pages out of range, including the -1 gap markers, are ignored.
            if (page > 0 && page <= TotalPages)
            {
                CurrentPage = page;
            }
        }

        [RelayCommand]
        private async Task ToggleStaffStatusAsync(User? staff)
        {
            // A null row or a missing unit of work makes the command do nothing.
            if (staff == null || _unitOfWork == null)
            {
                return;
            }

            // Teachers cannot change an administrator's status, as they cannot edit one
            if (_userContextService?.CurrentUser?.Role == UserRole.Teacher && staff.Role == UserRole.Administrator)
            {
                CBT.Admin.Services.ModernDialogService.ShowWarning(
                    "Permission Denied",
                    "Teacher accounts cannot change the status of admin accounts. Please contact an administrator.",
                    "OK");
                return;
            }

            try
            {
                // The flag is flipped on the tracked entity first, so Update and the save persist
                // the new value.
                staff.IsActive = !staff.IsActive;
                _unitOfWork.Users.Update(staff);
                await _unitOfWork.SaveChangesAsync();
                await LoadStaffAsync();
            }
            catch (System.Exception ex)
            {
                // On failure the flag is flipped back and the entity is detached, so the context
                // stops tracking the failed change and a later SaveChangesAsync does not resend
                // it.
                staff.IsActive = !staff.IsActive;
                _unitOfWork.Context.Entry(staff).State = EntityState.Detached;
                System.Windows.MessageBox.Show($"Error updating staff status: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
