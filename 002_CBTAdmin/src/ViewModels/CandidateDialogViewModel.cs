/*
 * Backs the add or edit candidate dialog. The constructor fills the form from an existing User, or
 * from an optional starting registration number. Property-change hooks then revalidate name, email
 * and registration number as the user types, and the registration-number check queries Users for
 * duplicates. A shared semaphore stops that check from overlapping with the full pass in
 * IsValidAsync. SaveAsync validates (generating a registration number when blank), checks the
 * candidate limit for new records, guards the number of candidates who have exam sessions, copies
 * any chosen picture into a local folder, commits through the unit of work and closes the dialog
 * window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;

namespace CBT.Admin.ViewModels;

public partial class CandidateDialogViewModel : ObservableObject
{
    /// <summary>
    /// Null means no database: duplicate and exam-attempt queries are skipped, and SaveAsync stops
    /// with an error after validation has run.
    /// </summary>
    private readonly IUnitOfWork? _unitOfWork;
    /// <summary>
    /// Non-null selects edit mode. Its Id is excluded from duplicate checks, so a candidate's own
    /// number is not reported as taken, and SaveAsync mutates and updates this same instance.
    /// </summary>
    private readonly User? _existingUser;
    /// <summary>
    /// Invoked with the saved User only after SaveChangesAsync succeeds.
    /// </summary>
    private readonly Action<User>? _onSaveCallback;
    private readonly IToastService? _toastService;
    private readonly ISubscriptionAccountService? _subscriptionAccountService;

    [ObservableProperty]
    private string _title = "Add Candidate";

    [ObservableProperty]
    private string _subtitle = string.Empty;

    [ObservableProperty]
    private BitmapImage? _profilePictureSource;

    [ObservableProperty]
    private bool _hasProfilePicture = false;
    /// <summary>
    /// Set only by LoadProfilePicture from a file on disk; a picture shown from a stored URL leaves
    /// it null, so SaveAsync copies a file only when a new picture was chosen in this dialog.
    /// </summary>
    private string? _profilePicturePath;

    // Validation error properties
    [ObservableProperty]
    private string _fullNameError = string.Empty;

    [ObservableProperty]
    private bool _hasFullNameError = false;

    [ObservableProperty]
    private string _emailError = string.Empty;

    [ObservableProperty]
    private bool _hasEmailError = false;

    [ObservableProperty]
    private string _registrationNumberError = string.Empty;

    [ObservableProperty]
    private bool _hasRegistrationNumberError = false;

    /// <summary>
    /// Set when the edited candidate has a session in progress, submitted, completed or graded;
    /// SaveAsync then refuses any change to the registration number.
    /// </summary>
    [ObservableProperty]
    private bool _isRegistrationNumberReadOnly = false;
    /// <summary>
    /// The number as loaded, used by SaveAsync to compare against and to restore the field when the
    /// number is locked.
    /// </summary>
    private string? _originalRegistrationNumber;
    /// <summary>
    /// Single-slot lock taken by both the per-keystroke check and IsValidAsync, so their Users
    /// queries and error-property writes run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _validationSemaphore = new SemaphoreSlim(1, 1);

    // User form properties - using ObservableProperty for proper two-way binding
    [ObservableProperty]
    private string _fullName = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _registrationNumber = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _className = string.Empty;

    [ObservableProperty]
    private bool _isActive = true;

    /// <summary>
    /// Assigning the form properties here fires the On...Changed hooks, so in edit mode name, email
    /// and registration number are validated during construction, including a duplicate query. In
    /// add mode only a supplied registration number is set, so name errors appear only after typing
    /// or saving.
    /// </summary>
    public CandidateDialogViewModel(IUnitOfWork? unitOfWork, User? existingUser = null, Action<User>? onSaveCallback = null, IToastService? toastService = null, ISubscriptionAccountService? subscriptionAccountService = null, string? initialRegistrationNumber = null)
    {
        _unitOfWork = unitOfWork;
        _existingUser = existingUser;
        _onSaveCallback = onSaveCallback;
        _toastService = toastService;
        _subscriptionAccountService = subscriptionAccountService;

        if (existingUser != null)
        {
            Title = "Edit Candidate";
            FullName = existingUser.FullName;
            Email = existingUser.Email ?? string.Empty;
            RegistrationNumber = existingUser.RegistrationNumber ?? string.Empty;
            // Kept apart from the editable RegistrationNumber; a null value is treated as empty
            // when SaveAsync compares it.
            _originalRegistrationNumber = existingUser.RegistrationNumber;
            
            Phone = existingUser.Phone ?? string.Empty;
            ClassName = existingUser.ClassName ?? string.Empty;
            IsActive = existingUser.IsActive;
            if (!string.IsNullOrEmpty(existingUser.ProfilePictureUrl))
            {
                LoadProfilePictureFromUrl(existingUser.ProfilePictureUrl);
            }
        }
        else if (!string.IsNullOrWhiteSpace(initialRegistrationNumber))
        {
            RegistrationNumber = initialRegistrationNumber;
        }
    }

    /// <summary>
    /// Meant to be called after construction; only edit mode is checked, since a new candidate has
    /// no sessions. Without this call the field stays editable until SaveAsync repeats the query.
    /// </summary>
    public async Task InitializeExamAttemptCheckAsync()
    {
        if (_existingUser != null)
        {
            await CheckExamAttemptsAsync(_existingUser.Id);
        }
    }

    private async Task CheckExamAttemptsAsync(int studentId)
    {
        try
        {
            if (_unitOfWork != null)
            {
                // Any session in one of these four statuses counts as an attempt; sessions in
                // other statuses leave the number editable.
                var attempts = await _unitOfWork.ExamSessions.FindAsync(s => 
                    s.StudentId == studentId && 
                    (s.Status == CBT.Shared.Models.ExamSessionStatus.InProgress || 
                     s.Status == CBT.Shared.Models.ExamSessionStatus.Submitted || 
                     s.Status == CBT.Shared.Models.ExamSessionStatus.Completed ||
                     s.Status == CBT.Shared.Models.ExamSessionStatus.Graded));
                
                var hasAttempts = attempts != null && attempts.Any();
                
                // The flag is set through the dispatcher so the bound property changes on the UI
                // thread; with no running Application nothing is set.
                Application.Current?.Dispatcher.Invoke(() => 
                {
                    IsRegistrationNumberReadOnly = hasAttempts;
                });
            }
        }
        catch (Exception)
        {
            // If the check fails, allow editing
            Application.Current?.Dispatcher.Invoke(() => 
            {
                // A failed query unlocks the field; SaveAsync queries again before it writes.
                IsRegistrationNumberReadOnly = false;
            });
        }
    }

    /// <summary>
    /// Entry point for a picture chosen from disk; a path that does not exist is ignored without
    /// any message. OnLoad reads the whole file at EndInit, so the source file is not held open,
    /// and Freeze makes the bitmap usable from other threads.
    /// </summary>
    public void LoadProfilePicture(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                _profilePicturePath = filePath;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                ProfilePictureSource = bitmap;
                HasProfilePicture = true;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading profile picture: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads a stored ProfilePictureUrl, which SaveAsync writes as an absolute local path that
    /// Uri.TryCreate accepts as a file URI. Relative or unparseable values, and any load failure,
    /// silently leave the picture empty.
    /// </summary>
    private void LoadProfilePictureFromUrl(string url)
    {
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uriResult))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = uriResult;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                ProfilePictureSource = bitmap;
                HasProfilePicture = true;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// CommunityToolkit calls these generated hooks after the property value changes, so every edit
    /// revalidates that one field.
    /// </summary>
    partial void OnFullNameChanged(string value)
    {
        ValidateFullName();
    }

    partial void OnEmailChanged(string value)
    {
        ValidateEmail();
    }

    partial void OnRegistrationNumberChanged(string value)
    {
        ValidateRegistrationNumber();
    }

    /// <summary>
    /// Needs non-blank text of at least 3 characters. Length counts surrounding spaces, so " a "
    /// passes.
    /// </summary>
    private void ValidateFullName()
    {
        if (string.IsNullOrWhiteSpace(FullName))
        {
            FullNameError = "Name is required";
            HasFullNameError = true;
            return;
        }

        if (FullName.Length < 3)
        {
            FullNameError = "Name must be at least 3 characters";
            HasFullNameError = true;
            return;
        }

        FullNameError = string.Empty;
        HasFullNameError = false;
    }

    private void ValidateEmail()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            // Email is optional, clear error if empty
            EmailError = string.Empty;
            HasEmailError = false;
            return;
        }

        // Reached only for non-blank text; the email must match the pattern in IsValidEmail.
        if (!IsValidEmail(Email))
        {
            EmailError = "Please enter a valid email address";
            HasEmailError = true;
            return;
        }

        EmailError = string.Empty;
        HasEmailError = false;
    }

    /// <summary>
    /// IsValidAsync passes useSemaphore false because it already holds the lock. SemaphoreSlim is
    /// not reentrant, so waiting again there would never return.
    /// </summary>
    private async Task ValidateRegistrationNumberAsync(bool useSemaphore = true)
    {
        if (useSemaphore)
        {
            await _validationSemaphore.WaitAsync();
        }
        try
        {
            // Blank is not an error here because IsValidAsync generates a number before saving.
            if (string.IsNullOrWhiteSpace(RegistrationNumber))
            {
                RegistrationNumberError = string.Empty;
                HasRegistrationNumberError = false;
                return;
            }

            if (RegistrationNumber.Length < 3)
            {
                RegistrationNumberError = "Registration Number must be at least 3 characters";
                HasRegistrationNumberError = true;
                return;
            }
            
            // Check for duplicates
            if (_unitOfWork != null)
            {
                // In edit mode the candidate's own row is excluded, so keeping an unchanged number
                // is not a duplicate.
                var existing = await _unitOfWork.Users.FirstOrDefaultAsync(u => 
                    u.RegistrationNumber == RegistrationNumber && 
                    (_existingUser == null || u.Id != _existingUser.Id));
                    
                if (existing != null)
                {
                    RegistrationNumberError = "Registration Number already exists";
                    HasRegistrationNumberError = true;
                    return;
                }
            }

            RegistrationNumberError = string.Empty;
            HasRegistrationNumberError = false;
        }
        catch (Exception ex)
        {
            // A failed query counts as an error, so IsValidAsync returns false and saving is
            // blocked.
            RegistrationNumberError = $"Could not check Registration Number: {ex.Message}";
            HasRegistrationNumberError = true;
        }
        finally
        {
            if (useSemaphore)
            {
                _validationSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// The property hook cannot await, so each keystroke starts a check that queues on the
    /// semaphore. Each queued check reads RegistrationNumber when it runs, so all of them test the
    /// current value.
    /// </summary>
    private async void ValidateRegistrationNumber()
    {
        await ValidateRegistrationNumberAsync();
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var emailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
            return emailRegex.IsMatch(email);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// When SaveAsync calls this, the number is never blank because IsValidAsync has filled it, so
    /// the username is the upper-cased number, e.g. "ab12x" gives "AB12X". The name branch joins
    /// the first word with the last word's first letter: "alpha beta gamma" gives "alphag".
    /// </summary>
    private string GenerateUsername()
    {
        if (!string.IsNullOrWhiteSpace(RegistrationNumber))
        {
            return RegistrationNumber.ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(FullName))
        {
            var name = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (name.Length >= 2)
            {
                return $"{name[0]}{name[^1][0]}".ToLowerInvariant();
            }
            return FullName.Replace(" ", "").ToLowerInvariant();
        }

        return $"user_{DateTime.Now.Ticks}";
    }

    private string GenerateRegistrationNumber()
    {
        var random = new Random();
        // Random.Next excludes its upper bound, so the length is 6, 7 or 8, filled from 36
        // upper-case letters and digits.
        var length = random.Next(6, 9); // Random between 6 and 8
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return new string(Enumerable.Repeat(chars, length)
            .Select(s => s[random.Next(s.Length)]).ToArray());
    }

    private async Task<bool> IsValidAsync()
    {
        // Held for the whole pass, so no keystroke check can run between generating a number and
        // verifying it.
        await _validationSemaphore.WaitAsync();
        try
        {
            // Validate all fields
            ValidateFullName();
            ValidateEmail();
            
            // Auto-generate if empty, otherwise validate
            if (string.IsNullOrWhiteSpace(RegistrationNumber))
            {
                // Generate a unique random alphanumeric number (6-8 chars)
                var generatedRegNumber = GenerateRegistrationNumber();
                
                if (_unitOfWork != null)
                {
                    // Simple check for collision, with max retries to avoid infinite loops
                    var existing = await _unitOfWork.Users.FirstOrDefaultAsync(u => 
                        u.RegistrationNumber == generatedRegNumber && 
                        (_existingUser == null || u.Id != _existingUser.Id));

                    // Up to ten redraws after the first; if all collide, the last draw is kept and
                    // the duplicate check below reports it as existing.
                    int attempts = 0;
                    while (existing != null && attempts < 10)
                    {
                        generatedRegNumber = GenerateRegistrationNumber();
                        existing = await _unitOfWork.Users.FirstOrDefaultAsync(u => 
                            u.RegistrationNumber == generatedRegNumber && 
                            (_existingUser == null || u.Id != _existingUser.Id));
                        attempts++;
                    }
                }
                
                // This assignment fires OnRegistrationNumberChanged, whose check waits on the
                // semaphore held here and runs only after this pass releases it.
                RegistrationNumber = generatedRegNumber;
            }
            
            // Runs with the lock already held; it also checks a user-typed number for length and
            // duplicates.
            await ValidateRegistrationNumberAsync(useSemaphore: false);

            // The three flags were all written during this locked pass.
            return !HasFullNameError && !HasEmailError && !HasRegistrationNumberError;
        }
        finally
        {
            _validationSemaphore.Release();
        }
    }

    /// <summary>
    /// Generates SaveCommand for binding. Any exception from validation, the limit check, the file
    /// copy or the commit is caught at the end and reported with its inner message.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // Validate all fields
            if (!await IsValidAsync())
            {
                // Each failing field adds a line, e.g. a two-letter name adds "- Name must be at
                // least 3 characters".
                var errorMessage = "Please fix the validation errors before saving.";
                if (HasFullNameError) errorMessage += "\n- " + FullNameError;
                if (HasEmailError) errorMessage += "\n- " + EmailError;
                if (HasRegistrationNumberError) errorMessage += "\n- " + RegistrationNumberError;
                
                _toastService?.ShowWarning(errorMessage, 4);
                MessageBox.Show(errorMessage, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Checked only after validation, so a blank registration number has already been
            // generated and shown when this stops.
            if (_unitOfWork == null)
            {
                MessageBox.Show("Database connection not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Check candidate limit if creating a new candidate
            if (_existingUser == null && _subscriptionAccountService != null)
            {
                // Asks whether one more candidate fits the subscription; only canAdd and message
                // are used.
                var (canAdd, currentCount, maxAllowed, message) = await _subscriptionAccountService.CanAddCandidatesAsync(1);
                
                if (!canAdd)
                {
                    _toastService?.ShowError(message, 5);
                    MessageBox.Show(message, "Candidate Limit Exceeded", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            User user;
            if (_existingUser != null)
            {
                // Check exam attempts again before saving just to be safe
                if (!IsRegistrationNumberReadOnly && _unitOfWork != null) 
                {
                     // Double check in case status changed
                     try
                    {
                        // The query is the same as in CheckExamAttemptsAsync. It is repeated
                        // because that check may not have run or may have failed. Errors here are
                        // swallowed and the current flag stands.
                        var attempts = await _unitOfWork.ExamSessions.FindAsync(s => 
                            s.StudentId == _existingUser.Id && 
                            (s.Status == CBT.Shared.Models.ExamSessionStatus.InProgress || 
                             s.Status == CBT.Shared.Models.ExamSessionStatus.Submitted || 
                             s.Status == CBT.Shared.Models.ExamSessionStatus.Completed ||
                             s.Status == CBT.Shared.Models.ExamSessionStatus.Graded));
                        
                        if (attempts != null && attempts.Any())
                        {
                            IsRegistrationNumberReadOnly = true;
                        }
                    }
                    catch { }
                }

                if (IsRegistrationNumberReadOnly)
                {
                    var originalRegNumber = _originalRegistrationNumber ?? string.Empty;
                    // Null is treated as empty and letter case is ignored, so a locked number
                    // changed only in case passes and is saved as typed.
                    if (!string.Equals(RegistrationNumber ?? string.Empty, originalRegNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        _toastService?.ShowError("Registration Number cannot be modified for candidates who have attempted or submitted an exam.", 5);
                        MessageBox.Show("Registration Number cannot be modified for candidates who have attempted or submitted an exam.", "Modification Not Allowed", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Puts the stored value back into the form before stopping.
                        RegistrationNumber = originalRegNumber;
                        return;
                    }
                }

                // Update existing user
                user = _existingUser;
                user.FullName = FullName;
                // A blank email is stored as an empty string, while blank phone and class are
                // stored as null.
                user.Email = string.IsNullOrWhiteSpace(Email) ? string.Empty : Email;
                user.RegistrationNumber = RegistrationNumber;
                user.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone;
                user.ClassName = string.IsNullOrWhiteSpace(ClassName) ? null : ClassName;
                user.IsActive = IsActive;
                
                // Handle profile picture save
                if (!string.IsNullOrEmpty(_profilePicturePath))
                {
                    // Pictures go into an app folder under the current user's local application
                    // data, so the stored path points to this machine and account only.
                    var picturesDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "MelteDor", "ProfilePictures");
                    
                    if (!Directory.Exists(picturesDir))
                    {
                        Directory.CreateDirectory(picturesDir);
                    }

                    var fileExtension = Path.GetExtension(_profilePicturePath);
                    // Invalid file-name characters in the number become underscores, then a local
                    // timestamp and the source extension are added: "A/B1" with a .png source
                    // gives "A_B1_<yyyyMMddHHmmss>.png".
                    var newFileName = $"{string.Join("_", (user.RegistrationNumber ?? user.Username).Split(Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMddHHmmss}{fileExtension}";
                    var destinationPath = Path.Combine(picturesDir, newFileName);
                    
                    // Overwrite lets a second save of the same number within the same second
                    // replace the earlier copy.
                    File.Copy(_profilePicturePath, destinationPath, overwrite: true);
                    user.ProfilePictureUrl = destinationPath;
                }

                user.ModifiedAt = DateTime.UtcNow;
                // Only marks the entity modified; the write happens at SaveChangesAsync.
                _unitOfWork.Users.Update(user);
            }
            else
            {
                // Create new user
                var username = GenerateUsername();
                
                // Check if username already exists
                var existingUser = await _unitOfWork.Users.FirstOrDefaultAsync(u => u.Username == username);
                if (existingUser != null)
                {
                    username = $"{username}_{DateTime.Now:yyyyMMddHHmmss}";
                }

                // The password is 16 random bytes as hex, hashed and then discarded, so its plain
                // value is never shown or kept.
                user = new User
                {
                    FullName = FullName,
                    Email = string.IsNullOrWhiteSpace(Email) ? string.Empty : Email,
                    Username = username,
                    RegistrationNumber = RegistrationNumber,
                    Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone,
                    ClassName = string.IsNullOrWhiteSpace(ClassName) ? null : ClassName,
                    Role = UserRole.Candidate,
                    IsActive = IsActive,
                    PasswordHash = HashPassword(Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))), // Random password: candidates sign in by registration number
                    CreatedAt = DateTime.UtcNow
                };
                
                // Handle profile picture save
                if (!string.IsNullOrEmpty(_profilePicturePath))
                {
                    var picturesDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "MelteDor", "ProfilePictures");
                    
                    if (!Directory.Exists(picturesDir))
                    {
                        Directory.CreateDirectory(picturesDir);
                    }

                    var fileExtension = Path.GetExtension(_profilePicturePath);
                    var newFileName = $"{string.Join("_", (user.RegistrationNumber ?? user.Username).Split(Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMddHHmmss}{fileExtension}";
                    var destinationPath = Path.Combine(picturesDir, newFileName);
                    
                    File.Copy(_profilePicturePath, destinationPath, overwrite: true);
                    user.ProfilePictureUrl = destinationPath;
                }

                // Only stages the new entity; nothing is written until SaveChangesAsync below.
                await _unitOfWork.Users.AddAsync(user);
            }

            // Both branches commit here. If this throws, the callback does not run and the dialog
            // stays open.
            await _unitOfWork.SaveChangesAsync();
            _onSaveCallback?.Invoke(user);
            
            // Close the dialog by setting DialogResult
            var dialog = Application.Current.Windows.OfType<Views.CandidateDialog>().FirstOrDefault();
            if (dialog != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    dialog.DialogResult = true;
                    dialog.Close();
                });
            }

            // Show success notification (this will be behind the dialog but will show when dialog closes)
            await Task.Delay(300); // Small delay to ensure dialog is closed
            // Chooses the success wording from the edit or add mode.
            var action = _existingUser != null ? "updated" : "created";
            // When no toast service was injected, one is resolved from the App's service provider;
            // a MessageBox is used if that fails too.
            var toastService = _toastService ?? (Application.Current as App)?.GetServiceProvider()?.GetService(typeof(IToastService)) as IToastService;
            if (toastService != null)
            {
                toastService.ShowSuccess($"Candidate {action} successfully!", 3);
            }
            else
            {
                // Fallback to MessageBox if toast service is not available
                MessageBox.Show(
                    $"Candidate {action} successfully!",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            var action = _existingUser != null ? "updating" : "creating";
            var errorMessage = $"Error {action} candidate: {ex.Message}";
            // Appends the inner exception message, where a database layer often places the
            // specific reason for a failed save.
            if (ex.InnerException != null)
            {
                errorMessage += $"\n\nInner Exception: {ex.InnerException.Message}";
            }
            
            _toastService?.ShowError(errorMessage, 5);
            MessageBox.Show(
                errorMessage,
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closes without setting DialogResult, so ShowDialog returns false and nothing is saved.
        var dialog = Application.Current.Windows.OfType<Views.CandidateDialog>().FirstOrDefault();
        dialog?.Close();
    }

    /// <summary>
    /// The password's UTF-8 bytes are hashed with SHA-256, and the 32-byte digest is returned as 44
    /// Base64 characters.
    /// </summary>
    private string HashPassword(string password)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hashedBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
        return Convert.ToBase64String(hashedBytes);
    }
}
