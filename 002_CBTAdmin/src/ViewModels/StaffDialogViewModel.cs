/*
 * Backs the dialog that creates or edits a staff user. Each bound field is checked as soon as it
 * changes, and username and email are also checked for uniqueness against the users repository.
 * Those two database checks share one semaphore with the full pass that runs before saving, so
 * only one of them runs at a time. On save, a new user is hashed and added, or the passed-in user
 * is updated in place. The change is then committed, the caller is notified and the hosting
 * StaffDialog window is closed.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Services;
using CBT.Admin.Views;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace CBT.Admin.ViewModels;

public partial class StaffDialogViewModel : ObservableObject
{
    /// <summary>
    /// Tested for null before each query; when null, uniqueness checks are skipped and SaveAsync
    /// stops with an error toast.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Null means create mode, and this choice drives the title, the password rules, the uniqueness
    /// exclusion and which save branch runs.
    /// </summary>
    private readonly User? _existingUser;
    /// <summary>
    /// Invoked with the saved user only after SaveChangesAsync succeeds, before the window closes.
    /// </summary>
    private readonly Action<User>? _onSaveCallback;
    private readonly IToastService? _toastService;
    /// <summary>
    /// Consulted only when creating a user with the ExamUser role.
    /// </summary>
    private readonly ISubscriptionAccountService? _subscriptionAccountService;
    /// <summary>
    /// With a count of 1, only one asynchronous validation holds it at a time; IsValidAsync takes
    /// it once for its whole pass.
    /// </summary>
    private readonly SemaphoreSlim _validationSemaphore = new(1, 1);
    
    /// <summary>
    /// Set to true after validation passes and cleared in the finally block, so early returns
    /// inside the try also reset it.
    /// </summary>
    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _title = "Add Staff";

    [ObservableProperty]
    private string _fullName = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private UserRole _selectedRole = UserRole.Staff;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private bool _isActive = true;

    // Validation Error Messages
    [ObservableProperty]
    private string _fullNameError = string.Empty;

    /// <summary>
    /// Each error text is paired with a Has flag; every validator sets both together, either a
    /// message with true or an empty string with false.
    /// </summary>
    [ObservableProperty]
    private bool _hasFullNameError;

    [ObservableProperty]
    private string _usernameError = string.Empty;

    [ObservableProperty]
    private bool _hasUsernameError;

    [ObservableProperty]
    private string _emailError = string.Empty;

    [ObservableProperty]
    private bool _hasEmailError;

    [ObservableProperty]
    private string _passwordError = string.Empty;

    [ObservableProperty]
    private bool _hasPasswordError;

    [ObservableProperty]
    private string _confirmPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasConfirmPasswordError;

    /// <summary>
    /// Set to true in edit mode so the email cannot be changed.
    /// </summary>
    [ObservableProperty]
    private bool _isEmailReadOnly;

    public StaffDialogViewModel(
        IUnitOfWork unitOfWork,
        User? existingUser = null,
        Action<User>? onSaveCallback = null,
        IToastService? toastService = null,
        ISubscriptionAccountService? subscriptionAccountService = null)
    {
        _unitOfWork = unitOfWork;
        _existingUser = existingUser;
        _onSaveCallback = onSaveCallback;
        _toastService = toastService;
        _subscriptionAccountService = subscriptionAccountService;

        // Assigning these properties fires the generated change handlers when a value differs, so
        // an edit dialog validates at once, including the database checks. A new dialog sets
        // nothing here and starts with no errors shown.
        if (existingUser != null)
        {
            Title = "Edit Staff";
            FullName = existingUser.FullName;
            Username = existingUser.Username;
            Email = existingUser.Email ?? string.Empty;
            Phone = existingUser.Phone ?? string.Empty;
            SelectedRole = existingUser.Role;
            IsActive = existingUser.IsActive;
            IsEmailReadOnly = true; // Don't allow editing email when editing existing user
        }
    }

    /// <summary>
    /// Length counts untrimmed characters, so "A" fails while " A" has length 2 and passes.
    /// </summary>
    private void ValidateFullName()
    {
        if (string.IsNullOrWhiteSpace(FullName))
        {
            FullNameError = "Full Name is required";
            HasFullNameError = true;
        }
        else if (FullName.Length < 2)
        {
            FullNameError = "Full Name must be at least 2 characters";
            HasFullNameError = true;
        }
        else
        {
            FullNameError = string.Empty;
            HasFullNameError = false;
        }
    }

    /// <summary>
    /// Returns at the first failing rule: blank, then shorter than 3, then taken. The semaphore is
    /// skipped when the caller already holds it.
    /// </summary>
    private async Task ValidateUsernameAsync(bool useSemaphore = true)
    {
        if (useSemaphore)
            await _validationSemaphore.WaitAsync();
        
        try
        {
            if (string.IsNullOrWhiteSpace(Username))
            {
                UsernameError = "Username is required";
                HasUsernameError = true;
                return;
            }

            if (Username.Length < 3)
            {
                UsernameError = "Username must be at least 3 characters";
                HasUsernameError = true;
                return;
            }

            // Check uniqueness
            if (_unitOfWork != null)
            {
                // Excludes the edited user's own Id, so an unchanged username does not clash with
                // itself.
                var existingUsername = await _unitOfWork.Users.FirstOrDefaultAsync(u => 
                    u.Username == Username && (_existingUser == null || u.Id != _existingUser.Id));
                
                if (existingUsername != null)
                {
                    UsernameError = "Username already exists";
                    HasUsernameError = true;
                    return;
                }
            }

            UsernameError = string.Empty;
            HasUsernameError = false;
        }
        catch (Exception ex)
        {
            // A failed query counts as an error, which blocks saving.
            UsernameError = $"Could not check username: {ex.Message}";
            HasUsernameError = true;
        }
        finally
        {
            // Releases only when this call acquired it, which keeps the count at 1.
            if (useSemaphore)
                _validationSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Lets the synchronous change handler start the check without waiting; exceptions are caught
    /// inside ValidateUsernameAsync.
    /// </summary>
    private async void ValidateUsername()
    {
        await ValidateUsernameAsync(useSemaphore: true);
    }

    /// <summary>
    /// Works like the username check: blank, then format, then uniqueness excluding the edited
    /// user, with the same semaphore rules.
    /// </summary>
    private async Task ValidateEmailAsync(bool useSemaphore = true)
    {
        if (useSemaphore)
            await _validationSemaphore.WaitAsync();
        
        try
        {
            if (string.IsNullOrWhiteSpace(Email))
            {
                EmailError = "Email is required";
                HasEmailError = true;
                return;
            }

            if (!IsValidEmail(Email))
            {
                EmailError = "Invalid email format";
                HasEmailError = true;
                return;
            }

            // Check uniqueness
            if (_unitOfWork != null)
            {
                var existingEmail = await _unitOfWork.Users.FirstOrDefaultAsync(u => 
                    u.Email == Email && (_existingUser == null || u.Id != _existingUser.Id));
                
                if (existingEmail != null)
                {
                    EmailError = "Email already exists";
                    HasEmailError = true;
                    return;
                }
            }

            EmailError = string.Empty;
            HasEmailError = false;
        }
        catch (Exception ex)
        {
            EmailError = $"Could not check email: {ex.Message}";
            HasEmailError = true;
        }
        finally
        {
            if (useSemaphore)
                _validationSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Starts the email check from the change handler without awaiting it.
    /// </summary>
    private async void ValidateEmail()
    {
        await ValidateEmailAsync(useSemaphore: true);
    }

    /// <summary>
    /// A new user needs at least 6 characters. When editing, a blank password is accepted and keeps
    /// the stored hash, but "abc" is still rejected.
    /// </summary>
    private void ValidatePassword()
    {
        // Password is required for new users
        if (_existingUser == null)
        {
            if (string.IsNullOrWhiteSpace(Password))
            {
                PasswordError = "Password is required";
                HasPasswordError = true;
            }
            else if (Password.Length < 6)
            {
                PasswordError = "Password must be at least 6 characters";
                HasPasswordError = true;
            }
            else
            {
                PasswordError = string.Empty;
                HasPasswordError = false;
            }
        }
        else
        {
            // For editing, password is optional (only validate if provided)
            if (!string.IsNullOrWhiteSpace(Password) && Password.Length < 6)
            {
                PasswordError = "Password must be at least 6 characters";
                HasPasswordError = true;
            }
            else
            {
                PasswordError = string.Empty;
                HasPasswordError = false;
            }
        }
    }

    /// <summary>
    /// Confirmation is required only when a password is entered, so in edit mode leaving both blank
    /// passes.
    /// </summary>
    private void ValidateConfirmPassword()
    {
        if (!string.IsNullOrWhiteSpace(Password))
        {
            if (string.IsNullOrWhiteSpace(ConfirmPassword))
            {
                ConfirmPasswordError = "Please confirm your password";
                HasConfirmPasswordError = true;
            }
            else if (Password != ConfirmPassword)
            {
                ConfirmPasswordError = "Passwords do not match";
                HasConfirmPasswordError = true;
            }
            else
            {
                ConfirmPasswordError = string.Empty;
                HasConfirmPasswordError = false;
            }
        }
        else
        {
            ConfirmPasswordError = string.Empty;
            HasConfirmPasswordError = false;
        }
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var regex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
            return regex.IsMatch(email);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the Base64 text of the SHA-256 digest of the UTF-8 bytes: 32 bytes become 44
    /// characters.
    /// </summary>
    private string HashPassword(string password)
    {
        using (var sha256 = SHA256.Create())
        {
            var bytes = Encoding.UTF8.GetBytes(password);
            var hash = sha256.ComputeHash(bytes);
            return Convert.ToBase64String(hash);
        }
    }

    /// <summary>
    /// Runs every validator even after a failure so that all messages show. The async validators
    /// are called without the semaphore because SemaphoreSlim is not reentrant and a second wait
    /// here would never complete.
    /// </summary>
    private async Task<bool> IsValidAsync()
    {
        await _validationSemaphore.WaitAsync();
        try
        {
            ValidateFullName();
            await ValidateUsernameAsync(useSemaphore: false);
            await ValidateEmailAsync(useSemaphore: false);
            ValidatePassword();
            ValidateConfirmPassword();

            // The result comes only from the flags the validators just set.
            return !HasFullNameError && !HasUsernameError && !HasEmailError
                   && !HasPasswordError && !HasConfirmPasswordError;
        }
        finally
        {
            _validationSemaphore.Release();
        }
    }

    /// <summary>
    /// The toolkit exposes this as SaveCommand.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validate before saving
        if (!await IsValidAsync())
        {
            // Nothing is written to the database when validation fails.
            _toastService?.ShowError("Please fix validation errors before saving.");
            return;
        }

        try
        {
            // Set after validation, so the validation phase does not count as saving.
            IsSaving = true;

            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection not available.");
                return;
            }

            User user;
            if (_existingUser != null)
            {
                // Update existing
                user = _existingUser;
                // Mutates the instance the caller passed in, so the caller sees the new values
                // even if the commit later fails.
                user.FullName = FullName;
                user.Username = Username;
                user.Email = Email;
                user.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone;
                user.Role = SelectedRole;
                user.IsActive = IsActive;
                user.ModifiedAt = DateTime.UtcNow;

                // Update password only if provided
                if (!string.IsNullOrWhiteSpace(Password))
                {
                    // A blank password leaves the existing hash untouched.
                    user.PasswordHash = HashPassword(Password);
                }

                // Mark as modified
                _unitOfWork.Users.Update(user);
            }
            else
            {
                // Check candidate limit if creating a candidate account
                if (SelectedRole == UserRole.ExamUser && _subscriptionAccountService != null)
                {
                    // Asks whether one more candidate fits the subscription; only the allow flag
                    // and the message are used.
                    var (canAdd, _, _, limitMessage) = await _subscriptionAccountService.CanAddCandidatesAsync(1);
                    if (!canAdd)
                    {
                        _toastService?.ShowError(limitMessage);
                        MessageBox.Show(
                            limitMessage,
                            "Candidate Limit Exceeded",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        // Stops before anything is added; the finally block still clears IsSaving.
                        return;
                    }
                }

                // Create new
                user = new User
                {
                    FullName = FullName,
                    Username = Username,
                    Email = Email,
                    Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone,
                    Role = SelectedRole,
                    PasswordHash = HashPassword(Password),
                    IsActive = IsActive,
                    CreatedAt = DateTime.UtcNow,
                    ModifiedAt = DateTime.UtcNow
                };

                await _unitOfWork.Users.AddAsync(user);
            }

            // One commit covers either the add or the update.
            await _unitOfWork.SaveChangesAsync();

            _toastService?.ShowSuccess(_existingUser != null ? "Staff updated successfully!" : "Staff created successfully!");
            // The callback runs before the window closes.
            _onSaveCallback?.Invoke(user);

            // Close dialog
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Finds the dialog whose DataContext is this instance, so other open StaffDialog
                // windows are left alone.
                var window = System.Windows.Application.Current.Windows
                    .OfType<StaffDialog>()
                    .FirstOrDefault(w => w.DataContext == this);
                window?.Close();
            });
        }
        catch (Exception ex)
        {
            // Save errors appear both as a toast and as a message box, and the box also shows the
            // inner exception text.
            _toastService?.ShowError($"Error saving staff: {ex.Message}");
            MessageBox.Show(
                $"Error saving staff: {ex.Message}\n\n{ex.InnerException?.Message ?? ""}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Only closes the window. Edits live in this view model's properties and reach the user object
    /// only in SaveAsync.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var window = System.Windows.Application.Current.Windows
                .OfType<StaffDialog>()
                .FirstOrDefault(w => w.DataContext == this);
            window?.Close();
        });
    }

    // Property change handlers with immediate validation
    partial void OnFullNameChanged(string value)
    {
        // Validates on every keystroke, so the message updates as the user types.
        ValidateFullName();
    }

    partial void OnUsernameChanged(string value)
    {
        // The setter does not wait for the database check to finish.
        ValidateUsername();
    }

    partial void OnEmailChanged(string value)
    {
        ValidateEmail();
    }

    partial void OnPasswordChanged(string value)
    {
        ValidatePassword();
        // Re-checks the confirmation only once it has text, so typing a first password does not
        // flag "Please confirm your password".
        if (!string.IsNullOrEmpty(ConfirmPassword))
        {
            ValidateConfirmPassword();
        }
    }

    partial void OnConfirmPasswordChanged(string value)
    {
        // Compares against the current Password each time, so a mismatch clears as soon as the two
        // match.
        ValidateConfirmPassword();
    }
}
