/*
 * Backs an admin screen that lists exams. It loads every exam through the unit of work, caches a
 * question count per exam, filters by search text, active status and exam mode, sorts newest
 * first, and pages the result into the bound Tests collection. Data flows from _allTests through
 * FilterTests into _filteredTests, then ApplyPagination copies one page into Tests while
 * UpdatePageNumbers builds the page strip. Changing a filter or the page size resets to page 1 and
 * filters again, while changing only CurrentPage re-slices the existing filtered list. Commands
 * that change an exam save through the unit of work and then call LoadTestsAsync to rebuild
 * everything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using CBT.Admin.Services;
using CBT.Admin.Views;
using CBT.Shared.Models;
using CBT.Data.UnitOfWork;

namespace CBT.Admin.ViewModels
{
    public partial class TestManageViewModel : ObservableObject
    {
        /// <summary>
        /// Typed nullable, so most database commands test it first and either return quietly or
        /// show a toast when it is null.
        /// </summary>
        private readonly IUnitOfWork? _unitOfWork;
        /// <summary>
        /// Every use goes through ?. so a null toast service only drops the toasts, while the
        /// MessageBox calls still appear.
        /// </summary>
        private readonly IToastService? _toastService;
        /// <summary>
        /// Only handed on to the dialog view models; nothing here reads it.
        /// </summary>
        private readonly IUserContextService? _userContextService;

        /// <summary>
        /// Holds only the current page's slice, not the full set; ApplyPagination clears and
        /// refills it, so anything bound to it sees one page at a time.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Exam> _tests = new();

        [ObservableProperty]
        private Exam? _selectedTest;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// Null means no status filter; true or false must equal the exam's IsActive.
        /// </summary>
        [ObservableProperty]
        private bool? _selectedStatus;

        /// <summary>
        /// Null means no mode filter; a chosen mode also lets exams marked Both through.
        /// </summary>
        [ObservableProperty]
        private ExamMode? _selectedExamMode;

        // Pagination properties
        [ObservableProperty]
        private int _currentPage = 1;

        /// <summary>
        /// Used as the divisor for TotalPages and as the slice length, so it must stay above zero.
        /// </summary>
        [ObservableProperty]
        private int _pageSize = 10;

        /// <summary>
        /// Kept at 1 or more even with no items, so page 1 is always a valid CurrentPage.
        /// </summary>
        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalItems;

        /// <summary>
        /// Complete list from the last load and the starting point of every filter pass; only
        /// LoadTestsAsync fills it.
        /// </summary>
        private ObservableCollection<Exam> _allTests = new();
        /// <summary>
        /// Filtered and sorted but not yet paged; ApplyPagination indexes straight into it by
        /// position.
        /// </summary>
        private ObservableCollection<Exam> _filteredTests = new();
        /// <summary>
        /// Keyed by exam Id, filled by LoadTestsAsync and cleared at the start of each load.
        /// </summary>
        private Dictionary<int, int> _questionCounts = new(); // Cache question counts by exam ID

        /// <summary>
        /// Gets the question count for a specific exam.
        /// </summary>
        public int GetQuestionCount(int examId)
        {
            // Returns 0 for an exam that was never counted or whose count failed, so callers
            // cannot tell a missing count from an empty exam.
            return _questionCounts.GetValueOrDefault(examId, 0);
        }
        
        [ObservableProperty]
        private ObservableCollection<int> _pageNumbers = new();

        /// <summary>
        /// Only stores the services; nothing is loaded until LoadTestsAsync runs, so the lists stay
        /// empty until then.
        /// </summary>
        public TestManageViewModel(IUnitOfWork unitOfWork, IToastService? toastService = null, IUserContextService? userContextService = null)
        {
            _unitOfWork = unitOfWork;
            _toastService = toastService;
            _userContextService = userContextService;
        }

        private void FilterTests()
        {
            // Each condition below adds a lazy Where, and all of them are evaluated together when
            // the sort is enumerated further down.
            var filtered = _allTests.AsEnumerable();

            // Apply search filter
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both sides are lowered with the invariant culture for a case-insensitive match;
                // the Id is also compared as text, so typing "12" matches exams 12, 112 and 120 as
                // well as any title or description containing "12".
                var searchLower = SearchText.ToLowerInvariant();
                filtered = filtered.Where(t =>
                    t.Title.ToLowerInvariant().Contains(searchLower) ||
                    (t.Description != null && t.Description.ToLowerInvariant().Contains(searchLower)) ||
                    t.Id.ToString().Contains(searchLower));
            }

            // Apply status filter
            if (SelectedStatus.HasValue)
            {
                // The lambda reads SelectedStatus when the query is enumerated, which happens
                // later in this same method, so the value cannot change in between.
                filtered = filtered.Where(t => t.IsActive == SelectedStatus.Value);
            }

            // Apply exam mode filter
            if (SelectedExamMode.HasValue)
            {
                // An exam set to Both always passes, so choosing Online shows Online and Both
                // exams.
                filtered = filtered.Where(t => t.ExamMode == SelectedExamMode.Value || t.ExamMode == ExamMode.Both);
            }

            // The same collection instance is reused and refilled rather than replaced.
            _filteredTests.Clear();
            // Sorted by CreatedAt descending here, so the order holds however _allTests was
            // filled.
            foreach (var test in filtered.OrderByDescending(t => t.CreatedAt))
            {
                _filteredTests.Add(test);
            }

            // TotalItems counts the filtered set, not the whole load, so the page count follows
            // the filters.
            TotalItems = _filteredTests.Count;
            // Rounds up: 23 items at 10 per page gives 2.3 and so 3 pages; 0 items gives 0, which
            // the next line raises to 1.
            TotalPages = (int)Math.Ceiling(TotalItems / (double)PageSize);
            if (TotalPages == 0) TotalPages = 1;

            // Reset to first page if current page is out of range
            if (CurrentPage > TotalPages)
                CurrentPage = TotalPages;
            // With the check above this keeps CurrentPage within 1..TotalPages; each assignment
            // that changes the value raises OnCurrentPageChanged, which slices the new filtered
            // list.
            if (CurrentPage < 1)
                CurrentPage = 1;

            // Apply pagination
            ApplyPagination();
            // The slice and page strip are rebuilt here too, because an unchanged CurrentPage
            // raises no change callback and the previous slice would otherwise stay on screen.
            UpdatePageNumbers();

            // These computed properties have no backing field, so change notifications are raised
            // by hand for bindings to read them again.
            OnPropertyChanged(nameof(CanGoToPreviousPage));
            OnPropertyChanged(nameof(CanGoToNextPage));
            OnPropertyChanged(nameof(StartIndex));
            OnPropertyChanged(nameof(EndIndex));
        }

        private void ApplyPagination()
        {
            // Emptied first, so an empty filter result leaves an empty page rather than stale
            // rows.
            Tests.Clear();
            
            if (_filteredTests.Count == 0)
                return;

            // Page 3 at size 10 skips 20; with 23 filtered items take is min(10, 3) = 3, showing
            // positions 20 to 22.
            var skip = (CurrentPage - 1) * PageSize;
            // Take shortens the last page; if skip ever passed the end, take would be negative and
            // the loop would add nothing.
            var take = Math.Min(PageSize, _filteredTests.Count - skip);

            for (int i = skip; i < skip + take; i++)
            {
                Tests.Add(_filteredTests[i]);
            }
        }

        /// <summary>
        /// Updates the visible page numbers in the pagination control.
        /// </summary>
        private void UpdatePageNumbers()
        {
            // Builds the page-button list; each -1 entry marks an ellipsis slot, which the view
            // has to tell apart from real page numbers.
            var pages = new List<int>();
            
            // Up to seven pages fit, so all of them are listed.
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
                // Show first page, ellipsis, current page range, ellipsis, last page
                if (CurrentPage <= 3)
                {
                    // Near the start: with 20 pages and CurrentPage 2 the strip is 1, 2, 3, 4, 5,
                    // -1, 20.
                    for (int i = 1; i <= 5; i++)
                    {
                        pages.Add(i);
                    }
                    pages.Add(-1); // Ellipsis
                    pages.Add(TotalPages);
                }
                else if (CurrentPage >= TotalPages - 2)
                {
                    // Near the end: with 20 pages and CurrentPage 19 the strip is 1, -1, 16, 17,
                    // 18, 19, 20.
                    pages.Add(1);
                    pages.Add(-1); // Ellipsis
                    for (int i = TotalPages - 4; i <= TotalPages; i++)
                    {
                        pages.Add(i);
                    }
                }
                else
                {
                    // In the middle: with 20 pages and CurrentPage 10 the strip is 1, -1, 9, 10,
                    // 11, -1, 20; each branch above TotalPages 7 yields seven entries.
                    pages.Add(1);
                    pages.Add(-1); // Ellipsis
                    for (int i = CurrentPage - 1; i <= CurrentPage + 1; i++)
                    {
                        pages.Add(i);
                    }
                    pages.Add(-1); // Ellipsis
                    pages.Add(TotalPages);
                }
            }

            // Cleared and refilled instead of replaced, so a binding to this instance sees the
            // change through collection notifications.
            PageNumbers.Clear();
            foreach (var page in pages)
            {
                PageNumbers.Add(page);
            }
        }

        /// <summary>
        /// Read again only when the manual notifications in FilterTests and OnCurrentPageChanged
        /// fire.
        /// </summary>
        public bool CanGoToPreviousPage => CurrentPage > 1;
        public bool CanGoToNextPage => CurrentPage < TotalPages;
        /// <summary>
        /// One-based bounds for a range label: page 3 at size 10 with 23 items gives 21 and 23;
        /// with no items StartIndex is 1 and EndIndex 0.
        /// </summary>
        public int StartIndex => (CurrentPage - 1) * PageSize + 1;
        public int EndIndex => Math.Min(CurrentPage * PageSize, TotalItems);

        /// <summary>
        /// Called by the generated setter after SearchText changes. If CurrentPage was not already
        /// 1, setting it first re-slices the old filtered list once before FilterTests rebuilds it.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            CurrentPage = 1;
            FilterTests();
        }

        partial void OnSelectedStatusChanged(bool? value)
        {
            CurrentPage = 1;
            FilterTests();
        }

        partial void OnSelectedExamModeChanged(ExamMode? value)
        {
            CurrentPage = 1;
            FilterTests();
        }

        /// <summary>
        /// A page change only re-slices the current filtered list; it does not filter again.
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

        /// <summary>
        /// A new size changes the page count, so a full filter pass recomputes TotalPages.
        /// </summary>
        partial void OnPageSizeChanged(int value)
        {
            CurrentPage = 1;
            FilterTests();
        }

        [RelayCommand]
        private void ClearSearch()
        {
            // Each of these assignments that changes a value runs its own handler and filter pass,
            // and the final FilterTests covers the case where nothing changed, so one clear can
            // filter up to four times.
            SearchText = string.Empty;
            SelectedStatus = null;
            SelectedExamMode = null;
            CurrentPage = 1;
            FilterTests();
        }

        [RelayCommand]
        private void GoToPreviousPage()
        {
            // The command is generated without a CanExecute, so the button can invoke it at any
            // time and this guard stops CurrentPage from leaving its range.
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
            // The page strip contains -1 for ellipsis slots; this range check ignores those and
            // any out-of-range number.
            if (page > 0 && page <= TotalPages)
            {
                CurrentPage = page;
            }
        }

        [RelayCommand]
        public async Task LoadTestsAsync()
        {
            try
            {
                // Set before any work and cleared in finally, so it resets on the early return and
                // on errors too.
                IsLoading = true;
                System.Diagnostics.Debug.WriteLine($"[TestManage] LoadTestsAsync: Starting to load tests...");
                
                // With no unit of work the current lists stay as they are; finally still clears
                // IsLoading.
                if (_unitOfWork == null)
                {
                    System.Diagnostics.Debug.WriteLine($"[TestManage] ✗ UnitOfWork is null!");
                    return;
                }

                // Any exception from here down reaches the outer catch, which logs it and shows a
                // message box; lists already cleared stay empty.
                var exams = await _unitOfWork.Exams.GetAllAsync();
                System.Diagnostics.Debug.WriteLine($"[TestManage] Loaded {exams.Count()} exams from database");
                
                // Cleared before the counts are fetched, so the bound page is empty while counting
                // runs.
                _allTests.Clear();
                Tests.Clear();

            // Pre-load question counts for all exams
            var examIds = exams.Select(e => e.Id).ToList();
            // The cache is rebuilt from scratch, so counts of exams that no longer exist do not
            // linger.
            _questionCounts.Clear();
            
            // One count query per exam, awaited one after another, so load time grows with the
            // number of exams.
            if (examIds.Any() && _unitOfWork != null)
            {
                foreach (var examId in examIds)
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine($"[TestManage] Counting questions for exam {examId}...");
                        
                        // Use CountAsync instead of GetAllAsync to avoid loading all questions
                        // This is much faster and uses less memory
                        var count = await _unitOfWork.Questions.CountAsync(q => q.ExamId == examId);
                        // Indexer assignment overwrites an existing key, so a repeated Id cannot
                        // throw here.
                        _questionCounts[examId] = count;
                        
                        System.Diagnostics.Debug.WriteLine($"[TestManage] Exam {examId} has {count} questions");
                    }
                    catch (Exception ex)
                    {
                        // If counting fails, set to 0 and continue - don't break the entire load
                        _questionCounts[examId] = 0;
                        System.Diagnostics.Debug.WriteLine($"[TestManage] ✗ Error counting questions for exam {examId}: {ex.Message}");
                        System.Diagnostics.Debug.WriteLine($"[TestManage] Stack trace: {ex.StackTrace}");
                    }
                }
            }

            // Add exams with question counts from cache (fast, no database queries)
            System.Diagnostics.Debug.WriteLine($"[TestManage] Processing {exams.Count()} exams...");
            // Added newest first; FilterTests sorts again, so this order is not what the page
            // relies on.
            foreach (var exam in exams.OrderByDescending(e => e.CreatedAt))
            {
                // Set question count from cache (fast lookup, no database queries)
                exam.QuestionCount = _questionCounts.GetValueOrDefault(exam.Id, 0);
                System.Diagnostics.Debug.WriteLine($"[TestManage] Exam: ID={exam.Id}, Title={exam.Title}, ExamMode={exam.ExamMode} ({(int)exam.ExamMode}), QuestionCount={exam.QuestionCount}");
                
                // Clear the Questions collection to reduce memory usage (we don't need full entities)
                if (exam.Questions != null && exam.Questions.Any())
                {
                    exam.Questions = null;
                }
                _allTests.Add(exam);
            }

                // Apply filters which will handle pagination
                System.Diagnostics.Debug.WriteLine($"[TestManage] Applying filters to {_allTests.Count} tests...");
                // Re-applies the current search, filters and page to the new list, so they survive
                // a reload; the page is clamped if the list got shorter.
                FilterTests();
                System.Diagnostics.Debug.WriteLine($"[TestManage] ✓ Loaded {_allTests.Count} tests, filtered to {_filteredTests.Count}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[TestManage] ✗ Error loading tests: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[TestManage] Stack trace: {ex.StackTrace}");
                MessageBox.Show($"Error loading tests: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
                System.Diagnostics.Debug.WriteLine($"[TestManage] LoadTestsAsync: Complete");
            }
        }

        [RelayCommand]
        private async Task CreateTestAsync()
        {
            try
            {
                // Check subscription status (ExpiredReadOnly or Expired cannot create tests)
                var app = System.Windows.Application.Current as App;
                // Looked up from the application's service provider at call time; if App or the
                // service is unavailable, the check is skipped and creation goes ahead.
                var statusService = app?.GetServiceProvider()?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
                if (statusService != null)
                {
                    var status = await statusService.GetSubscriptionStatusAsync();
                    // Blocked when expired or when creation is not allowed. For an expired one the
                    // text reads "1 day ago" when DaysExpired is 1 and "3 days ago" when it is 3.
                    if (status.IsExpired || !status.CanCreateContent)
                    {
                        string message;
                        if (status.IsExpired)
                        {
                            message = $"Your subscription has expired {status.DaysExpired} day{(status.DaysExpired == 1 ? "" : "s")} ago. Please renew your subscription to create new tests.\n\nPlease renew your subscription on the Subscription Account page.";
                        }
                        else
                        {
                            message = "Your subscription does not allow creating tests. Please renew your subscription.\n\nPlease renew your subscription on the Subscription Account page.";
                        }
                        _toastService?.ShowError(status.IsExpired ? "Subscription Expired" : "Subscription Required", 5);
                        // Dispatcher.Invoke runs the warning on the UI thread; when already on
                        // that thread the delegate runs at once.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            ModernDialogService.ShowWarning(
                                status.IsExpired ? "Subscription Expired" : "Subscription Required",
                                message,
                                "OK");
                        });
                        return;
                    }
                }

                // Open Dialog directly - user will create test there
                var accountService = app?.GetServiceProvider()?.GetService(typeof(ISubscriptionAccountService)) as ISubscriptionAccountService;
                // A null exam tells the dialog this is a new test; OnTestSaved reloads the list
                // after a save. Only this path passes the account service.
                var dialogViewModel = new TestDialogViewModel(_unitOfWork, null, OnTestSaved, _toastService, _userContextService, accountService);
                var dialog = new TestDialog(dialogViewModel);
                
                // Set owner to a suitable parent window
                var ownerWindow = System.Windows.Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w != dialog) ?? 
                    System.Windows.Application.Current?.MainWindow;
                // Owner is the active window other than the dialog, else the main window; the
                // check keeps a window from being made its own owner.
                if (ownerWindow != null && ownerWindow != dialog)
                {
                    dialog.Owner = ownerWindow;
                }
                
                // Blocks until the dialog closes; the list is refreshed through the OnTestSaved
                // callback, not here.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error opening dialog: {ex.Message}", 5);
                MessageBox.Show($"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task EditTestAsync(Exam? test)
        {
            if (test != null)
            {
                try
                {
                    // Open TestDialog for editing
                    var dialogViewModel = new TestDialogViewModel(_unitOfWork, test, OnTestUpdated, _toastService, _userContextService);
                    var dialog = new TestDialog(dialogViewModel);
                    
                    // Set owner to a suitable parent window
                    var ownerWindow = System.Windows.Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive && w != dialog) ?? 
                        System.Windows.Application.Current?.MainWindow;
                    if (ownerWindow != null && ownerWindow != dialog)
                    {
                        dialog.Owner = ownerWindow;
                    }
                    
                    dialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    _toastService?.ShowError($"Error opening dialog: {ex.Message}", 5);
                    MessageBox.Show($"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // The only await here is on an already finished task, so the method returns at once
            // after the dialog closes.
            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task DeleteTestAsync(Exam? test)
        {
            if (test == null) return;

            var result = MessageBox.Show($"Are you sure you want to delete test '{test.Title}'?\n\n" +
                "This action cannot be undone. All test data, questions, and results will be permanently removed.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // On No, or with no unit of work, nothing is removed.
            if (result == MessageBoxResult.Yes && _unitOfWork != null)
            {
                try
                {
                    // Remove is only staged; SaveChangesAsync commits it, and the reload follows
                    // so the list matches the database. LoadTestsAsync catches its own errors, so
                    // the success toast still shows if the reload fails.
                    _unitOfWork.Exams.Remove(test);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadTestsAsync();
                    _toastService?.ShowSuccess("Test deleted successfully!", 3);
                }
                catch (Exception ex)
                {
                    _toastService?.ShowError($"Error deleting test: {ex.Message}", 5);
                    MessageBox.Show($"Error deleting test: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task ViewTestAsync(Exam? test)
        {
            if (test == null) return;

            MessageBox.Show($"View Test '{test.Title}' dialog will open here.", "View Test", 
                MessageBoxButton.OK, MessageBoxImage.Information);

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task ManageQuestionsAsync(Exam? exam)
        {
            if (exam == null) return;

            try
            {
                var dialogViewModel = new QuestionsManagementViewModel(_unitOfWork!, exam, _toastService);
                var dialog = new QuestionsManagementDialog(dialogViewModel);
                
                // Set owner
                var ownerWindow = System.Windows.Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w != dialog) ?? 
                    System.Windows.Application.Current?.MainWindow;
                if (ownerWindow != null && ownerWindow != dialog)
                {
                    dialog.Owner = ownerWindow;
                }
                
                // The list is reloaded whenever the dialog closes, whether or not questions
                // changed, so cached question counts stay current.
                dialog.ShowDialog();
                
                // Refresh tests list to update question count
                await LoadTestsAsync();
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error opening questions dialog: {ex.Message}", 5);
                MessageBox.Show($"Error opening questions dialog: {ex.Message}\n\n{ex.InnerException?.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task PublishTestAsync(Exam? exam)
        {
            if (exam == null) return;

            // Check subscription status (ExpiredReadOnly or Expired cannot publish tests)
            var app = System.Windows.Application.Current as App;
            // Same runtime lookup as in CreateTestAsync; without the service, subscription checks
            // are skipped.
            var statusService = app?.GetServiceProvider()?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
            if (statusService != null)
            {
                var status = await statusService.GetSubscriptionStatusAsync();
                // Expiry is tested first with its own message; otherwise CanManageContent, not
                // CanCreateContent, decides whether publishing is allowed.
                if (status.IsExpired)
                {
                    var message = $"Your subscription has expired {status.DaysExpired} day{(status.DaysExpired == 1 ? "" : "s")} ago. Please renew your subscription to publish tests.\n\nPlease renew your subscription on the Subscription Account page.";
                    _toastService?.ShowError("Subscription Expired", 5);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModernDialogService.ShowWarning("Subscription Expired", message, "OK");
                    });
                    return;
                }
                if (!status.CanManageContent)
                {
                    var message = "Your subscription does not allow publishing tests. Please renew your subscription.\n\nPlease renew your subscription on the Subscription Account page.";
                    _toastService?.ShowError("Subscription Required", 5);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModernDialogService.ShowWarning("Subscription Required", message, "OK");
                    });
                    return;
                }
            }

            // Check if test has questions
            if (_unitOfWork != null)
            {
                try
                {
                    // Counts in the database instead of reading the cache, so questions added
                    // since the last load are seen; a failed count stops the publish with a toast
                    // only.
                    var questionCount = await _unitOfWork.Questions.CountAsync(q => q.ExamId == exam.Id);
                    if (questionCount == 0)
                    {
                        _toastService?.ShowError("Cannot publish test. Please add at least one question first.", 5);
                        MessageBox.Show("Cannot publish test.\n\nPlease add questions to this test before publishing it.",
                            "Cannot Publish", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _toastService?.ShowError($"Error checking questions: {ex.Message}", 5);
                    return;
                }
            }

            // When the unit of work is null the checks above are skipped and this prompt still
            // appears, but the save below does not run.
            var result = MessageBox.Show($"Are you sure you want to publish test '{exam.Title}'?\n\n" +
                "Once published, the test will be available for candidates to take.",
                "Publish Test", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes && _unitOfWork != null)
            {
                try
                {
                    // Publishing sets IsActive and a UTC ModifiedAt on this instance, then Update
                    // and SaveChangesAsync write it; the reload shows the new state.
                    exam.IsActive = true;
                    exam.ModifiedAt = DateTime.UtcNow;
                    _unitOfWork.Exams.Update(exam);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadTestsAsync();
                    _toastService?.ShowSuccess("Test published successfully!", 3);
                }
                catch (Exception ex)
                {
                    _toastService?.ShowError($"Error publishing test: {ex.Message}", 5);
                    MessageBox.Show($"Error publishing test: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task ViewResultsAsync(Exam? exam)
        {
            // A null exam returns silently; only a missing unit of work shows a toast.
            if (exam == null || _unitOfWork == null)
            {
                if (_unitOfWork == null)
                {
                    _toastService?.ShowError("Database connection not available.", 5);
                }
                return;
            }

            try
            {
                // Create ViewModel for this specific test
                var viewModel = new TestResultsForExamViewModel(_unitOfWork, _toastService, exam.Id, exam.Title);
                
                // Create and show the window
                var ownerWindow = System.Windows.Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current?.MainWindow;
                
                // The owner lookup ran before this window existed, so it cannot pick the new
                // window itself; a null owner is accepted.
                var resultsWindow = new TestResultsForExamWindow(viewModel)
                {
                    Owner = ownerWindow
                };
                
                resultsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error opening test results: {ex.Message}", 5);
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task UpdateDurationAsync(Exam? exam)
        {
            if (exam == null) return;

            // Create a simple dialog to edit duration
            var durationWindow = new Window
            {
                Title = "Set Test Duration",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = System.Windows.Media.Brushes.White
            };

            // The duration prompt is built in code: a label, a text box prefilled with the current
            // minutes, and OK and Cancel aligned right.
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            
            var label = new System.Windows.Controls.TextBlock 
            { 
                Text = $"Enter duration in minutes for '{exam.Title}':",
                FontSize = 14,
                Margin = new System.Windows.Thickness(0, 0, 0, 15)
            };
            
            var textBox = new System.Windows.Controls.TextBox
            {
                Text = exam.DurationMinutes.ToString(),
                FontSize = 14,
                Padding = new System.Windows.Thickness(10),
                Margin = new System.Windows.Thickness(0, 0, 0, 15)
            };

            var buttonPanel = new System.Windows.Controls.StackPanel 
            { 
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // IsDefault lets Enter trigger OK.
            var okButton = new System.Windows.Controls.Button 
            { 
                Content = "OK", 
                Width = 80, 
                Height = 35,
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                IsDefault = true
            };

            // IsCancel lets Escape trigger Cancel.
            var cancelButton = new System.Windows.Controls.Button 
            { 
                Content = "Cancel", 
                Width = 80, 
                Height = 35,
                IsCancel = true
            };

            // The choice is tracked in this local instead of DialogResult; closing through the
            // title bar leaves it null, which counts as cancel below.
            bool? result = null;

            okButton.Click += (s, e) =>
            {
                result = true;
                durationWindow.Close();
            };

            cancelButton.Click += (s, e) =>
            {
                result = false;
                durationWindow.Close();
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            panel.Children.Add(label);
            panel.Children.Add(textBox);
            panel.Children.Add(buttonPanel);
            durationWindow.Content = panel;

            // Set owner
            var ownerWindow = System.Windows.Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current?.MainWindow;
            if (ownerWindow != null)
            {
                durationWindow.Owner = ownerWindow;
            }

            // Blocks until a button handler or the title bar closes the window.
            durationWindow.ShowDialog();

            // Only a whole number above zero is saved: "90" stores 90, while "0", "-5", "abc" or
            // blank save nothing and show no message.
            if (result == true && int.TryParse(textBox.Text, out int newDuration) && newDuration > 0)
            {
                if (_unitOfWork != null)
                {
                    try
                    {
                        // Set on the instance before saving; the reload then shows the new
                        // duration.
                        exam.DurationMinutes = newDuration;
                        exam.ModifiedAt = DateTime.UtcNow;
                        _unitOfWork.Exams.Update(exam);
                        await _unitOfWork.SaveChangesAsync();
                        await LoadTestsAsync();
                        _toastService?.ShowSuccess($"Test duration updated to {newDuration} minutes!", 3);
                    }
                    catch (Exception ex)
                    {
                        _toastService?.ShowError($"Error updating duration: {ex.Message}", 5);
                        MessageBox.Show($"Error updating duration: {ex.Message}", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task MakeTestOnlineAsync(Exam? exam)
        {
            if (exam == null) return;

            var result = MessageBox.Show($"Do you want to make test '{exam.Title}' available online?\n\n" +
                "Online tests can be accessed by candidates with internet connection and proper authentication.",
                "Make Test Online", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes && _unitOfWork != null)
            {
                try
                {
                    // Update exam mode to Online if currently Local
                    if (exam.ExamMode == ExamMode.Local)
                    {
                        // Only Local moves to Online. Online and Both leave through the info
                        // toasts below after the user has already confirmed, with no save.
                        exam.ExamMode = ExamMode.Online;
                    }
                    else if (exam.ExamMode == ExamMode.Online)
                    {
                        _toastService?.ShowInfo("Test is already available online.", 3);
                        return;
                    }
                    else
                    {
                        _toastService?.ShowInfo("Test is already available online and locally.", 3);
                        return;
                    }

                    // Reached only after a mode change, so ModifiedAt is touched only when
                    // something was actually updated.
                    exam.ModifiedAt = DateTime.UtcNow;
                    _unitOfWork.Exams.Update(exam);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadTestsAsync();
                    _toastService?.ShowSuccess("Test is now available online!", 3);
                }
                catch (Exception ex)
                {
                    _toastService?.ShowError($"Error updating test: {ex.Message}", 5);
                    MessageBox.Show($"Error updating test: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task MakeTestLocalAsync(Exam? exam)
        {
            if (exam == null) return;

            var result = MessageBox.Show($"Do you want to make test '{exam.Title}' available locally?\n\n" +
                "Local tests can be taken offline on client devices without internet connection.",
                "Make Test Local", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes && _unitOfWork != null)
            {
                try
                {
                    // Update exam mode to Local if currently Online
                    if (exam.ExamMode == ExamMode.Online)
                    {
                        // Mirror of MakeTestOnlineAsync: only Online moves to Local; Local and
                        // Both return with an info toast and nothing is saved.
                        exam.ExamMode = ExamMode.Local;
                    }
                    else if (exam.ExamMode == ExamMode.Local)
                    {
                        _toastService?.ShowInfo("Test is already available locally.", 3);
                        return;
                    }
                    else
                    {
                        _toastService?.ShowInfo("Test is already available online and locally.", 3);
                        return;
                    }

                    exam.ModifiedAt = DateTime.UtcNow;
                    _unitOfWork.Exams.Update(exam);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadTestsAsync();
                    _toastService?.ShowSuccess("Test is now available locally!", 3);
                }
                catch (Exception ex)
                {
                    _toastService?.ShowError($"Error updating test: {ex.Message}", 5);
                    MessageBox.Show($"Error updating test: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task SendSMSAsync(Exam? exam)
        {
            if (exam == null) return;

            try
            {
                if (_unitOfWork == null)
                {
                    _toastService?.ShowError("Database connection not available.", 5);
                    return;
                }

                // Get all active candidates
                var candidates = await _unitOfWork.Users.FindAsync(u => u.Role == UserRole.Student && u.IsActive);
                
                // If test has allowed classes, filter candidates by those classes
                var eligibleCandidates = new List<User>();
                if (!string.IsNullOrWhiteSpace(exam.AllowedClasses))
                {
                    // AllowedClasses is comma separated; " A, B ,," becomes A and B. List.Contains
                    // compares strings exactly, so class names must match in case and spelling.
                    var allowedClasses = exam.AllowedClasses.Split(',').Select(c => c.Trim()).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                    // With a class list present, candidates whose ClassName is null are left out;
                    // without one, every active student counts.
                    eligibleCandidates = candidates.Where(c => 
                        c.ClassName != null && allowedClasses.Contains(c.ClassName)).ToList();
                }
                else
                {
                    eligibleCandidates = candidates.ToList();
                }

                if (!eligibleCandidates.Any())
                {
                    _toastService?.ShowWarning("No eligible candidates found for this test.", 4);
                    MessageBox.Show("No eligible candidates found for this test.\n\n" +
                        "Please ensure candidates are assigned to the allowed classes for this test.",
                        "No Candidates", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The phone figure counts eligible candidates whose Phone is not blank.
                var result = MessageBox.Show($"Send SMS notification for test '{exam.Title}'?\n\n" +
                    $"Eligible candidates: {eligibleCandidates.Count}\n" +
                    $"Candidates with phone numbers: {eligibleCandidates.Count(c => !string.IsNullOrWhiteSpace(c.Phone))}\n\n" +
                    "SMS functionality will be implemented in a future update.",
                    "Send SMS Notification",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    _toastService?.ShowInfo("SMS sending functionality will be implemented soon.", 3);
                }
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error preparing SMS: {ex.Message}", 5);
                MessageBox.Show($"Error preparing SMS: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task ViewAccreditationAsync(Exam? exam)
        {
            if (exam == null) return;

            try
            {
                if (_unitOfWork == null)
                {
                    _toastService?.ShowError("Database connection not available.", 5);
                    return;
                }

                // Open accreditation tracking dialog
                var viewModel = new ExamAccreditationDialogViewModel(exam, _unitOfWork, _toastService, _userContextService);
                // Owner is the active window if any; if none is active it stays null and the
                // dialog opens without an owner.
                var dialog = new ExamAccreditationDialog(viewModel)
                {
                    Owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive)
                };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error opening accreditation: {ex.Message}", 5);
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task ViewWebcamSnapshotsAsync(Exam? exam)
        {
            if (exam == null) return;

            try
            {
                if (_unitOfWork == null)
                {
                    _toastService?.ShowError("Database connection not available.", 5);
                    return;
                }

                // Get all exam sessions for this test
                var sessions = await _unitOfWork.ExamSessions.FindAsync(s => s.ExamId == exam.Id);
                // Materialised once, so the emptiness check and the id list read the same results.
                var sessionsList = sessions.ToList();

                if (!sessionsList.Any())
                {
                    _toastService?.ShowInfo("No exam sessions found for this test.", 3);
                    MessageBox.Show("No exam sessions found for this test.\n\n" +
                        "Webcam snapshots are captured during active exam sessions.",
                        "No Sessions", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Get all webcam snapshots for these sessions
                var sessionIds = sessionsList.Select(s => s.Id).ToList();
                // Every snapshot row is fetched and matched in memory against the session ids;
                // List.Contains scans the id list for each snapshot.
                var allSnapshots = await _unitOfWork.WebcamSnapshots.GetAllAsync();

                var snapshots = allSnapshots
                    .Where(ws => sessionIds.Contains(ws.ExamSessionId))
                    .ToList();

                if (!snapshots.Any())
                {
                    _toastService?.ShowInfo("No webcam snapshots found for this test.", 3);
                    MessageBox.Show("No webcam snapshots found for this test.\n\n" +
                        "Snapshots are captured during exam sessions when webcam monitoring is enabled.",
                        "No Snapshots", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Show a summary of sessions and snapshots
                MessageBox.Show($"Webcam Snapshots for '{exam.Title}'\n\n" +
                    $"Total sessions: {sessionsList.Count}\n" +
                    $"Total snapshots: {snapshots.Count}\n\n" +
                    "Webcam snapshot viewer will be implemented in a future update.",
                    "View Webcam Snapshots", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Error loading webcam snapshots: {ex.Message}", 5);
                MessageBox.Show($"Error loading webcam snapshots: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Passed to the dialog view model as a void-returning callback, hence async void;
        /// LoadTestsAsync catches its own exceptions, so none escape from here.
        /// </summary>
        private async void OnTestSaved(Exam savedExam)
        {
            // Refresh the test list to show the newly created test
            await LoadTestsAsync();
        }

        /// <summary>
        /// Same reload as OnTestSaved; the parameter is not needed because the whole list is
        /// fetched again.
        /// </summary>
        private async void OnTestUpdated(Exam updatedExam)
        {
            // Refresh the test list immediately to show updated name and description
            await LoadTestsAsync();
        }
    }
}
