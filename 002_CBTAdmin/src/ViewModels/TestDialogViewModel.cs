/*
 * Drives the create/edit dialog for an exam: the constructor copies an existing exam's fields into
 * observable properties, converting its UTC schedule into local date and time parts, and starts a
 * background load of candidate class names. Property-change hooks generated by
 * CommunityToolkit.Mvvm re-run the matching validators as the user edits, so error text and flags
 * stay current. SaveAsync re-runs every validator, then either updates the existing exam entity
 * or, after user, subscription and exam-limit checks, adds a new one. It commits through the unit
 * of work, invokes the optional callback and closes the TestDialog window bound to this instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CBT.Data.UnitOfWork;
using CBT.Admin.Services;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CBT.Admin.ViewModels
{
    /// <summary>
    /// ViewModel for Test Dialog - Create/Edit Test
    /// </summary>
    public partial class TestDialogViewModel : ObservableObject
    {
        /// <summary>
        /// Serves both the background class lookup and the save; in edit mode the exam is tracked
        /// on this unit's Context, so one instance must be used for the whole save.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Null selects create mode; non-null switches the heading, prefills the fields, chooses
        /// the update branch in SaveAsync and picks the success message.
        /// </summary>
        private readonly Exam? _existingExam;
        /// <summary>
        /// Invoked with the saved exam entity only after SaveChangesAsync succeeds, before the
        /// dialog window is closed.
        /// </summary>
        private readonly Action<Exam>? _onSaveCallback;
        /// <summary>
        /// Optional; when null, every toast call is skipped and only message boxes or dialogs give
        /// feedback.
        /// </summary>
        private readonly IToastService? _toastService;
        /// <summary>
        /// Create mode needs this to supply a current user; when it is null, every attempt to
        /// create a test stops with a toast.
        /// </summary>
        private readonly IUserContextService? _userContextService;
        /// <summary>
        /// When null, the exam-count limit check is skipped entirely in create mode.
        /// </summary>
        private readonly ISubscriptionAccountService? _subscriptionAccountService;

        /// <summary>
        /// Dialog heading; the constructor changes it to "Edit Test" when an existing exam is
        /// passed.
        /// </summary>
        [ObservableProperty]
        private string _title = "Add Test";

        [ObservableProperty]
        private string _testTitle = string.Empty;

        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        private string _instructions = string.Empty;

        [ObservableProperty]
        private int _durationMinutes = 60;

        [ObservableProperty]
        private int _passingScore = 50;

        [ObservableProperty]
        private int _totalMarks = 100;

        /// <summary>
        /// Copied to and from the exam unchanged; no validator checks it against the question
        /// count.
        /// </summary>
        [ObservableProperty]
        private int _questionsToDisplay = 0;

        [ObservableProperty]
        private ExamMode _examMode = ExamMode.AllQuestions;

        [ObservableProperty]
        private bool _isActive = true;

        [ObservableProperty]
        private bool _shuffleQuestions = false;

        [ObservableProperty]
        private bool _shuffleOptions = false;

        [ObservableProperty]
        private bool _showResults = true;

        /// <summary>
        /// Only kept when ShowResults is on: OnShowResultsChanged clears it, and both save branches
        /// store ShowResults &amp;&amp; AllowCandidateCorrections.
        /// </summary>
        [ObservableProperty]
        private bool _allowCandidateCorrections = false;

        [ObservableProperty]
        private bool _requiresAccreditation = false;

        /// <summary>
        /// Schedule dates and times are held separately in local time; CombineDateAndTime merges
        /// each pair into one UTC value at save, and a time without a date is dropped.
        /// </summary>
        [ObservableProperty]
        private DateTime? _scheduleStartDate;

        [ObservableProperty]
        private DateTime? _scheduleEndDate;

        [ObservableProperty]
        private TimeSpan? _scheduleStartTime;

        [ObservableProperty]
        private TimeSpan? _scheduleEndTime;

        /// <summary>
        /// Time options for dropdowns (5-minute intervals from 00:00 to 23:55)
        /// </summary>
        public IReadOnlyList<TimeOption> TimeOptions { get; } = GenerateTimeOptions();

        /// <summary>
        /// Filled asynchronously after construction, so it can be empty for a moment or stay empty
        /// if the lookup fails.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<string> _availableClasses = new();

        /// <summary>
        /// Saved as one comma-joined string in Exam.AllowedClasses; it can hold names that are not
        /// in AvailableClasses, such as ones prefilled from an existing exam.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<string> _selectedClasses = new();

        /// <summary>
        /// Each validator sets a message and its Has...Error flag together; ValidateAll reads only
        /// the flags.
        /// </summary>
        [ObservableProperty]
        private string _testTitleError = string.Empty;

        [ObservableProperty]
        private bool _hasTestTitleError;

        [ObservableProperty]
        private string _durationError = string.Empty;

        [ObservableProperty]
        private bool _hasDurationError;

        [ObservableProperty]
        private string _passingScoreError = string.Empty;

        [ObservableProperty]
        private bool _hasPassingScoreError;

        [ObservableProperty]
        private string _totalMarksError = string.Empty;

        [ObservableProperty]
        private bool _hasTotalMarksError;

        /// <summary>
        /// True while SaveAsync runs its try block; reset in finally on every exit path, including
        /// the early returns.
        /// </summary>
        [ObservableProperty]
        private bool _isSaving;

        public TestDialogViewModel(
            IUnitOfWork unitOfWork,
            Exam? existingExam = null,
            Action<Exam>? onSaveCallback = null,
            IToastService? toastService = null,
            IUserContextService? userContextService = null,
            ISubscriptionAccountService? subscriptionAccountService = null)
        {
            _unitOfWork = unitOfWork;
            _existingExam = existingExam;
            _onSaveCallback = onSaveCallback;
            _toastService = toastService;
            _userContextService = userContextService;
            _subscriptionAccountService = subscriptionAccountService;

            // Load available classes (fire and forget - don't await in constructor)
            _ = LoadAvailableClassesAsync();

            // Assigning these properties fires the change hooks, so validation runs during
            // construction. PassingScore is set before TotalMarks: for a stored 150 of 200,
            // PassingScore is first checked against the default 100 and flagged, then setting
            // TotalMarks to 200 re-validates and clears it.
            if (existingExam != null)
            {
                Title = "Edit Test";
                TestTitle = existingExam.Title;
                Description = existingExam.Description ?? string.Empty;
                Instructions = existingExam.Instructions ?? string.Empty;
                DurationMinutes = existingExam.DurationMinutes;
                PassingScore = existingExam.PassingScore;
                TotalMarks = existingExam.TotalMarks;
                QuestionsToDisplay = existingExam.QuestionsToDisplay;
                ExamMode = existingExam.ExamMode;
                IsActive = existingExam.IsActive;
                ShuffleQuestions = existingExam.ShuffleQuestions;
                ShuffleOptions = existingExam.ShuffleOptions;
                ShowResults = existingExam.ShowResults;
                AllowCandidateCorrections = existingExam.AllowCandidateCorrections;
                // AllowCandidateCorrections is assigned after ShowResults, so the ShowResults hook
                // does not clear a stored true here; saving still writes false when ShowResults is
                // off.
                RequiresAccreditation = existingExam.RequiresAccreditation;
                
                // Convert UTC dates to local for display
                ScheduleStartDate = existingExam.ScheduleStartDate?.ToLocalTime().Date;
                // Date and time come from the same UTC value converted to local, so the date can
                // shift: 23:30 UTC shown in a UTC+1 zone becomes 00:30 on the following day.
                ScheduleEndDate = existingExam.ScheduleEndDate?.ToLocalTime().Date;
                
                // Extract local time from UTC datetime
                ScheduleStartTime = existingExam.ScheduleStartDate?.ToLocalTime().TimeOfDay;
                ScheduleEndTime = existingExam.ScheduleEndDate?.ToLocalTime().TimeOfDay;

                // Load selected classes from AllowedClasses field
                if (!string.IsNullOrWhiteSpace(existingExam.AllowedClasses))
                {
                    // Splits on commas, trims and drops blank entries, e.g. "A, ,B " yields A and
                    // B; duplicates are kept.
                    var classes = existingExam.AllowedClasses
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(c => c.Trim())
                        .Where(c => !string.IsNullOrWhiteSpace(c))
                        .ToList();
                    
                    SelectedClasses.Clear();
                    foreach (var className in classes)
                    {
                        SelectedClasses.Add(className);
                    }
                }
            }
        }

        /// <summary>
        /// Load available classes from database
        /// </summary>
        private async Task LoadAvailableClassesAsync()
        {
            try
            {
                // Without a unit of work the list simply stays empty.
                if (_unitOfWork == null)
                {
                    return;
                }

                // Get all unique class names from Users table (candidates only)
                var users = await _unitOfWork.Users.FindAsync(u => u.Role == Shared.Models.UserRole.Candidate && !string.IsNullOrWhiteSpace(u.ClassName));
                // ClassName! is safe to assert because the query excludes blank names. Distinct
                // uses the default string equality, which is case-sensitive, so "a" and "A" both
                // appear; the result is sorted.
                var classNames = users
                    .Select(u => u.ClassName!)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();

                // Update UI on dispatcher thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The bound collection is replaced on the UI thread through the dispatcher,
                    // because this method continues after an await. Any exception here, including
                    // a query failure, is swallowed by the catch below.
                    AvailableClasses.Clear();
                    foreach (var className in classNames)
                    {
                        AvailableClasses.Add(className);
                    }
                });
            }
            catch
            {
                // Ignore errors when loading classes - continue with empty list
            }
        }

        /// <summary>
        /// Validate test title
        /// </summary>
        private void ValidateTestTitle()
        {
            // Whitespace-only counts as missing, and the 200-character limit counts the raw
            // length, including leading and trailing spaces.
            if (string.IsNullOrWhiteSpace(TestTitle))
            {
                TestTitleError = "Test title is required";
                HasTestTitleError = true;
            }
            else if (TestTitle.Length > 200)
            {
                TestTitleError = "Test title must not exceed 200 characters";
                HasTestTitleError = true;
            }
            else
            {
                TestTitleError = string.Empty;
                HasTestTitleError = false;
            }
        }

        /// <summary>
        /// Validate duration
        /// </summary>
        private void ValidateDuration()
        {
            // Accepts 1 to 1440 minutes inclusive.
            if (DurationMinutes <= 0)
            {
                DurationError = "Duration must be greater than 0";
                HasDurationError = true;
            }
            else if (DurationMinutes > 1440)
            {
                DurationError = "Duration cannot exceed 1440 minutes (24 hours)";
                HasDurationError = true;
            }
            else
            {
                DurationError = string.Empty;
                HasDurationError = false;
            }
        }

        /// <summary>
        /// Validate passing score
        /// </summary>
        private void ValidatePassingScore()
        {
            // Accepts 0 to TotalMarks inclusive. Because this depends on TotalMarks, that
            // property's hook calls it again: with PassingScore 60, lowering TotalMarks from 100
            // to 50 flags the passing score.
            if (PassingScore < 0)
            {
                PassingScoreError = "Passing score cannot be negative";
                HasPassingScoreError = true;
            }
            else if (PassingScore > TotalMarks)
            {
                PassingScoreError = $"Passing score cannot exceed total marks ({TotalMarks})";
                HasPassingScoreError = true;
            }
            else
            {
                PassingScoreError = string.Empty;
                HasPassingScoreError = false;
            }
        }

        /// <summary>
        /// Validate total marks
        /// </summary>
        private void ValidateTotalMarks()
        {
            // There is no upper bound on total marks.
            if (TotalMarks <= 0)
            {
                TotalMarksError = "Total marks must be greater than 0";
                HasTotalMarksError = true;
            }
            else
            {
                TotalMarksError = string.Empty;
                HasTotalMarksError = false;
            }
        }

        /// <summary>
        /// Called when TestTitle changes - validate
        /// </summary>
        partial void OnTestTitleChanged(string value)
        {
            // The toolkit raises these hooks only when the new value differs from the old one.
            ValidateTestTitle();
        }

        /// <summary>
        /// Called when DurationMinutes changes - validate
        /// </summary>
        partial void OnDurationMinutesChanged(int value)
        {
            ValidateDuration();
        }

        /// <summary>
        /// Called when PassingScore changes - validate
        /// </summary>
        partial void OnPassingScoreChanged(int value)
        {
            ValidatePassingScore();
        }

        /// <summary>
        /// Called when TotalMarks changes - validate
        /// </summary>
        partial void OnTotalMarksChanged(int value)
        {
            ValidateTotalMarks();
            // Needed because lowering or raising TotalMarks can make an unchanged PassingScore
            // invalid or valid again.
            ValidatePassingScore(); // Re-validate passing score when total marks change
        }

        /// <summary>
        /// When ShowResults is turned off, force AllowCandidateCorrections off so saved state is consistent.
        /// </summary>
        partial void OnShowResultsChanged(bool value)
        {
            // Only clears; turning ShowResults back on does not restore the earlier corrections
            // setting.
            if (!value)
                AllowCandidateCorrections = false;
        }

        /// <summary>
        /// Validate all fields
        /// </summary>
        private bool ValidateAll()
        {
            // Each validator runs without short-circuiting, so every field's error is shown at
            // once.
            ValidateTestTitle();
            ValidateDuration();
            ValidatePassingScore();
            ValidateTotalMarks();
            
            return !HasTestTitleError && !HasDurationError && !HasPassingScoreError && !HasTotalMarksError;
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Validate before saving
            if (!ValidateAll())
            {
                // Returns before IsSaving is set, so no busy state flickers.
                _toastService?.ShowError("Please fix validation errors before saving.");
                return;
            }

            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection not available.");
                return;
            }
            
            try
            {
                // Set inside try so the finally resets it on every return that follows, including
                // the subscription and limit exits.
                IsSaving = true;
                
                // Combine date and time, convert to UTC
                DateTime? scheduleStart = CombineDateAndTime(ScheduleStartDate, ScheduleStartTime);
                // Conversion happens before either branch so edit and create store the same UTC
                // form.
                DateTime? scheduleEnd = CombineDateAndTime(ScheduleEndDate, ScheduleEndTime);
                
                Exam exam;
                
                if (_existingExam != null)
                {
                    // Reuse same DbContext instance (tracked or newly attached) to avoid duplicate tracking
                    var tracked = await _unitOfWork.Exams.FindTrackedAsync(e => e.Id == _existingExam.Id);
                    // If the context already tracks an exam with this Id, edits go to that
                    // instance, avoiding a second tracked copy; otherwise the dialog's own
                    // instance is used.
                    exam = tracked ?? _existingExam;
                    
                    // If not tracked yet, attach it explicitly
                    if (_unitOfWork.Context.Entry(exam).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
                    {
                        // Update attaches a detached entity as Modified so SaveChangesAsync writes
                        // it; a tracked instance is left alone because change tracking already
                        // sees the property edits below.
                        _unitOfWork.Exams.Update(exam);
                    }
                    
                    // Edit mode skips the user, subscription and limit checks; when _existingExam
                    // itself is the tracked instance, these assignments change the caller's object
                    // directly.
                    exam.Title = TestTitle;
                    exam.Description = string.IsNullOrWhiteSpace(Description) ? null : Description;
                    exam.Instructions = string.IsNullOrWhiteSpace(Instructions) ? null : Instructions;
                    exam.DurationMinutes = DurationMinutes;
                    exam.PassingScore = PassingScore;
                    exam.TotalMarks = TotalMarks;
                    exam.QuestionsToDisplay = QuestionsToDisplay;
                    exam.ExamMode = ExamMode;
                    exam.IsActive = IsActive;
                    exam.ShuffleQuestions = ShuffleQuestions;
                    exam.ShuffleOptions = ShuffleOptions;
                    exam.ShowResults = ShowResults;
                    // Keeps the saved state consistent even if a stored true survived prefill with
                    // ShowResults off.
                    exam.AllowCandidateCorrections = ShowResults && AllowCandidateCorrections;
                    exam.RequiresAccreditation = RequiresAccreditation;
                    exam.ScheduleStartDate = scheduleStart;
                    exam.ScheduleEndDate = scheduleEnd;
                    // Entries are trimmed and blanks dropped before joining, e.g. " A" and "B "
                    // become "A,B"; an empty selection stores null.
                    exam.AllowedClasses = SelectedClasses.Any() 
                        ? string.Join(",", SelectedClasses.Select(c => c.Trim()).Where(c => !string.IsNullOrWhiteSpace(c))) 
                        : null;
                    // Edit timestamps are stored in UTC, matching the schedule values.
                    exam.ModifiedAt = DateTime.UtcNow;
                }
                else
                {
                    // Create new test - require logged-in user
                    var currentUser = _userContextService?.CurrentUser;
                    // A new exam needs a creator Id, so creation stops here when no user is
                    // available.
                    if (currentUser == null)
                    {
                        _toastService?.ShowError("User context not available. Please log in again.");
                        return;
                    }

                    // Check subscription status before creating test
                    var subscriptionStatusService = (Application.Current as App)?.GetServiceProvider()?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
                    // The status service is resolved from the App's service provider at save time;
                    // if it cannot be resolved, both subscription checks are skipped.
                    if (subscriptionStatusService != null)
                    {
                        var subscriptionStatus = await subscriptionStatusService.GetSubscriptionStatusAsync();
                        
                        // Expiry is checked before CanCreateContent. The message pluralises the
                        // day count: DaysExpired 1 gives "1 day ago", 3 gives "3 days ago".
                        if (subscriptionStatus.IsExpired)
                        {
                            var message = $"Your subscription has expired {subscriptionStatus.DaysExpired} day{(subscriptionStatus.DaysExpired == 1 ? "" : "s")} ago. Please renew your subscription to create new tests.\n\n" +
                                          $"Please renew your subscription on the Subscription Account page.";
                            _toastService?.ShowError("Subscription Expired");
                            // The warning dialog is shown through the dispatcher because this code
                            // runs after an await.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ModernDialogService.ShowWarning("Subscription Expired", message, "OK");
                            });
                            return;
                        }
                        
                        // Covers subscriptions that are not expired but still do not permit new
                        // content.
                        if (!subscriptionStatus.CanCreateContent)
                        {
                            var message = "Your subscription does not allow creating tests. Please renew your subscription.\n\n" +
                                          $"Please renew your subscription on the Subscription Account page.";
                            _toastService?.ShowError("Subscription Required");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ModernDialogService.ShowWarning("Subscription Required", message, "OK");
                            });
                            return;
                        }
                    }

                    // Check exam limit before creating
                    if (_subscriptionAccountService != null)
                    {
                        // Asks whether one more exam fits; only canAdd and message are used, and
                        // the message appears in both a toast and a message box.
                        var (canAdd, currentCount, maxCount, message) = await _subscriptionAccountService.CanAddExamsAsync(1);
                        if (!canAdd)
                        {
                            _toastService?.ShowError(message);
                            System.Windows.MessageBox.Show(
                                message,
                                "Exam Limit Exceeded",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // Built only after all checks pass, with CreatedBy taken from the logged-in
                    // user.
                    exam = new Exam
                    {
                        Title = TestTitle,
                        Description = string.IsNullOrWhiteSpace(Description) ? null : Description,
                        Instructions = string.IsNullOrWhiteSpace(Instructions) ? null : Instructions,
                        DurationMinutes = DurationMinutes,
                        PassingScore = PassingScore,
                        TotalMarks = TotalMarks,
                        QuestionsToDisplay = QuestionsToDisplay,
                        ExamMode = ExamMode,
                        IsActive = IsActive,
                        ShuffleQuestions = ShuffleQuestions,
                        ShuffleOptions = ShuffleOptions,
                        ShowResults = ShowResults,
                        AllowCandidateCorrections = ShowResults && AllowCandidateCorrections,
                        RequiresAccreditation = RequiresAccreditation,
                        ScheduleStartDate = scheduleStart,
                        ScheduleEndDate = scheduleEnd,
                        AllowedClasses = SelectedClasses.Any() 
                            ? string.Join(",", SelectedClasses.Select(c => c.Trim()).Where(c => !string.IsNullOrWhiteSpace(c))) 
                            : null,
                        CreatedBy = currentUser.Id, // Set to logged-in user
                        CreatedAt = DateTime.UtcNow
                    };
                    // Only stages the insert; nothing is written until SaveChangesAsync below.
                    await _unitOfWork.Exams.AddAsync(exam);
                }
                
                // One commit serves both branches: the staged insert or the attached or tracked
                // update.
                await _unitOfWork.SaveChangesAsync();
                _toastService?.ShowSuccess(_existingExam != null ? "Test updated successfully!" : "Test created successfully!");
                
                // Runs before the window closes and outside the dispatcher, so the callback sees
                // the saved entity while the dialog is still open.
                _onSaveCallback?.Invoke(exam);
                
                // Close dialog
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Matches by DataContext reference, so only the window bound to this view
                    // model closes, even when other TestDialog windows are open.
                    var window = Application.Current.Windows.OfType<Views.TestDialog>()
                        .FirstOrDefault(w => w.DataContext == this);
                    window?.Close();
                });
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open for another attempt; property assignments
                // already made to the exam entity are not reverted here.
                _toastService?.ShowError($"Error saving test: {ex.Message}");
                // The inner exception message is added because database errors often carry their
                // detail there.
                System.Windows.MessageBox.Show($"Error saving test: {ex.Message}\n\n{ex.InnerException?.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after every path through the try, including its early returns.
                IsSaving = false;
            }
        }

        /// <summary>
        /// Combine date (from DatePicker) and time (from ComboBox) into DateTime, then convert to UTC
        /// </summary>
        private static DateTime? CombineDateAndTime(DateTime? date, TimeSpan? time)
        {
            // Without a date there is no schedule, and any chosen time is ignored.
            if (!date.HasValue)
                return null;

            // Combine date and time
            var localDateTime = date.Value.Date + (time ?? TimeSpan.Zero);
            
            // Treat as local time and convert to UTC
            localDateTime = DateTime.SpecifyKind(localDateTime, DateTimeKind.Local);
            // SpecifyKind marks the combined value as local, so ToUniversalTime converts it by the
            // machine's time zone: a date with 14:30 in a UTC+1 zone is stored as 13:30 UTC, and a
            // missing time means local midnight.
            return localDateTime.ToUniversalTime();
        }

        /// <summary>
        /// Generate time options (5-minute intervals from 00:00 to 23:55)
        /// </summary>
        private static List<TimeOption> GenerateTimeOptions()
        {
            // Built once per view model for the TimeOptions property.
            var options = new List<TimeOption>();
            // 24 × 12 = 288 entries; the last, i = 287, is 1435 minutes, which is 23:55.
            for (int i = 0; i < 24 * 12; i++) // 288 options (24 hours * 12 = 5-minute intervals)
            {
                var time = TimeSpan.FromMinutes(i * 5);
                // The colon is escaped because TimeSpan custom formats need it; hh pads to two
                // digits, so 65 minutes displays as "01:05".
                options.Add(new TimeOption(time, time.ToString(@"hh\:mm")));
            }
            return options;
        }

        /// <summary>
        /// Time option record for dropdown
        /// </summary>
        public record TimeOption(TimeSpan Value, string Display);
    }
}
