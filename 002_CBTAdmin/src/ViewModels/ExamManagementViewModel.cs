/*
 * Keeps an in-memory list of exams loaded through the unit of work and exposes one filtered,
 * sorted page of it to a WPF view. LoadExamsAsync fills the master list and the per-exam question
 * counts, then calls FilterExams. FilterExams narrows the list by search text, status and mode,
 * sorts it newest first, recomputes the page totals, and then runs ApplyPagination and
 * UpdatePageNumbers. Changing a filter or the page size resets CurrentPage to 1 before filtering
 * again. Changing CurrentPage only re-slices the list and rebuilds the page strip. The create,
 * edit and delete commands open dialogs or remove an exam, and then reload the whole list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CBT.Admin.ViewModels;

public partial class ExamManagementViewModel : ObservableObject
{
    /// <summary>
    /// Every database read and write in this view model goes through this unit of work, including
    /// the exam reads, the question counts and the deletes.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// May be null, because the constructor accepts a null argument, so every call on it uses the
    /// null-conditional operator.
    /// </summary>
    private readonly IToastService _toastService;
    private readonly IUserContextService _userContextService;

    /// <summary>
    /// Holds only the exams on the current page. ApplyPagination clears and refills it, so the full
    /// set lives in _allExams and _filteredExams instead.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Exam> _exams = new();

    [ObservableProperty]
    private Exam? _selectedExam;

    /// <summary>
    /// Set to true while LoadExamsAsync runs. The finally block resets it even if loading fails.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// A null value disables the status filter. True or false keeps only exams whose IsActive
    /// matches.
    /// </summary>
    [ObservableProperty]
    private bool? _selectedStatus;

    /// <summary>
    /// A null value disables the mode filter. Any other value also keeps exams whose mode is Both.
    /// </summary>
    [ObservableProperty]
    private ExamMode? _selectedExamMode;

    // Pagination properties
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// Used as the divisor in TotalPages and as the slice length in ApplyPagination. Changing it
    /// sends the view back to page 1.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 10; // Default to 10 per page

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalItems;

    [ObservableProperty]
    private ObservableCollection<int> _pageNumbers = new();

    // Store all exams for filtering and pagination
    private ObservableCollection<Exam> _allExams = new();
    /// <summary>
    /// Holds the result of the last FilterExams run, sorted by CreatedAt descending.
    /// ApplyPagination slices pages from it by index.
    /// </summary>
    private ObservableCollection<Exam> _filteredExams = new();
    /// <summary>
    /// Rebuilt from scratch on each LoadExamsAsync, keyed by exam Id.
    /// </summary>
    private Dictionary<int, int> _questionCounts = new(); // Cache question counts per exam

    /// <summary>
    /// Returns 0 for any exam id that has no cached count, such as an exam loaded after the last
    /// refresh.
    /// </summary>
    public int GetQuestionCount(int examId)
    {
        return _questionCounts.TryGetValue(examId, out int count) ? count : 0;
    }

    /// <summary>
    /// These four values are computed, not generated properties, so FilterExams and
    /// OnCurrentPageChanged raise their change notifications by hand.
    /// </summary>
    public bool CanGoToPreviousPage => CurrentPage > 1;
    public bool CanGoToNextPage => CurrentPage < TotalPages;
    /// <summary>
    /// Gives the 1-based range shown on the page. For example, page 3 with size 10 and 25 items
    /// gives 21 to 25. With no items it gives 1 to 0.
    /// </summary>
    public int StartIndex => (CurrentPage - 1) * PageSize + 1;
    public int EndIndex => Math.Min(CurrentPage * PageSize, TotalItems);

    /// <summary>
    /// The toast and user-context services are optional, and the null-forgiving operator stores
    /// them even when they are null.
    /// </summary>
    public ExamManagementViewModel(IUnitOfWork unitOfWork, IToastService? toastService = null, IUserContextService? userContextService = null)
    {
        _unitOfWork = unitOfWork;
        _toastService = toastService!;
        _userContextService = userContextService!;
    }
    
    /// <summary>
    /// Rebuilds _filteredExams from _allExams and then clamps CurrentPage into range. A filter that
    /// shrinks the result from 5 pages to 2 while on page 4 therefore lands on page 2.
    /// </summary>
    private void FilterExams()
    {
        var filtered = _allExams.AsEnumerable();

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Both sides are lower-cased, so the match ignores case. The Id is matched as text, so
            // searching "1" also matches ids 10 and 21.
            var searchLower = SearchText.ToLowerInvariant();
            filtered = filtered.Where(e =>
                e.Title.ToLowerInvariant().Contains(searchLower) ||
                (e.Description != null && e.Description.ToLowerInvariant().Contains(searchLower)) ||
                e.Id.ToString().Contains(searchLower));
        }

        // Apply status filter
        if (SelectedStatus.HasValue)
        {
            // The filters stack, so an exam must pass every active one to remain.
            filtered = filtered.Where(e => e.IsActive == SelectedStatus.Value);
        }

        // Apply ExamMode filter
        if (SelectedExamMode.HasValue)
        {
            // An exam marked Both passes whichever mode is selected.
            filtered = filtered.Where(e =>
                e.ExamMode == SelectedExamMode.Value || 
                e.ExamMode == ExamMode.Both); // ExamMode.Both contains all exams
        }

        // Update filtered collection
        _filteredExams.Clear();
        // The newest exams come first. That order decides which exams fall on page 1.
        foreach (var exam in filtered.OrderByDescending(e => e.CreatedAt))
        {
            _filteredExams.Add(exam);
        }

        // Update pagination info
        TotalItems = _filteredExams.Count;
        // Rounds up, so 25 items at size 10 gives 3 pages. Zero items gives 0, which the next line
        // raises to 1, so page 1 always exists.
        TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
        if (TotalPages == 0) TotalPages = 1;
        // Assigning CurrentPage here also fires OnCurrentPageChanged, which re-slices the page
        // before the explicit calls below run.
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;
        if (CurrentPage < 1) CurrentPage = 1;

        // Apply pagination
        ApplyPagination();
        
        // Update page numbers display
        UpdatePageNumbers();
        
        OnPropertyChanged(nameof(CanGoToPreviousPage));
        OnPropertyChanged(nameof(CanGoToNextPage));
        OnPropertyChanged(nameof(StartIndex));
        OnPropertyChanged(nameof(EndIndex));
    }

    /// <summary>
    /// Copies the slice for CurrentPage from _filteredExams into Exams. The upper bound is capped
    /// at the list length, so the last page may be short.
    /// </summary>
    private void ApplyPagination()
    {
        Exams.Clear();
        
        if (_filteredExams.Count == 0)
        {
            return;
        }
        
        var skip = (CurrentPage - 1) * PageSize;
        // Despite its name, this holds the exclusive end index, not a count. For example, page 3
        // at size 10 with 25 items loops over indexes 20 to 24.
        var take = Math.Min(skip + PageSize, _filteredExams.Count);
        
        for (int i = skip; i < take; i++)
        {
            Exams.Add(_filteredExams[i]);
        }
    }

    /// <summary>
    /// Builds the page-button strip for the view, in which -1 stands for an ellipsis slot rather
    /// than a page.
    /// </summary>
    private void UpdatePageNumbers()
    {
        PageNumbers.Clear();
        
        var totalPages = TotalPages;
        var currentPage = CurrentPage;
        
        // Show smart page numbers with ellipses (e.g. 1, ..., 20, 21, 22, ..., 100)
        var pages = new List<int>();
        
        // Up to 7 pages fit without ellipses, so every page is listed.
        if (totalPages <= 7)
        {
            // Show all pages if 7 or less
            for (int i = 1; i <= totalPages; i++)
            {
                pages.Add(i);
            }
        }
        else
        {
            // Always show first page
            pages.Add(1);
            
            // Calculate visible range around current page
            int startPage, endPage;
            
            // For example, with 100 pages and current page 2, the strip is 1, 2, 3, 4, 5, -1, 100.
            if (currentPage <= 3)
            {
                // Near start: show 1, 2, 3, 4, 5, ..., total
                startPage = 2;
                endPage = 5;
            }
            else if (currentPage >= totalPages - 2)
            {
                // Near end: show 1, ..., total-4, total-3, total-2, total-1, total
                startPage = totalPages - 4;
                // For example, with 100 pages and current page 99, startPage is 96 and the strip
                // is 1, -1, 96, 97, 98, 99, 100.
                endPage = totalPages - 1;
            }
            else
            {
                // Middle: show 1, ..., current-1, current, current+1, ..., total
                startPage = currentPage - 1;
                // For example, with 100 pages and current page 50, the strip is 1, -1, 49, 50, 51,
                // -1, 100.
                endPage = currentPage + 1;
            }
            
            // Add ellipsis between 1 and startPage
            if (startPage > 2)
            {
                pages.Add(-1); // Use -1 to represent ellipsis
            }
            
            // Add visible page numbers
            for (int i = startPage; i <= endPage; i++)
            {
                // Skips page 1 and the last page, because both are added outside this loop.
                if (i > 1 && i < totalPages) // Don't duplicate first/last pages
                {
                    pages.Add(i);
                }
            }
            
            // Add ellipsis between endPage and last page
            if (endPage < totalPages - 1)
            {
                pages.Add(-1); // Use -1 to represent ellipsis
            }
            
            // Always show last page
            pages.Add(totalPages);
        }
        
        foreach (var page in pages)
        {
            PageNumbers.Add(page);
        }
    }

    /// <summary>
    /// The toolkit calls this hook after SearchText changes, so every keystroke filters again from
    /// page 1.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CurrentPage = 1; // Reset to first page when searching
        FilterExams();
    }

    partial void OnSelectedStatusChanged(bool? value)
    {
        CurrentPage = 1; // Reset to first page when filtering
        FilterExams();
    }

    partial void OnSelectedExamModeChanged(ExamMode? value)
    {
        CurrentPage = 1; // Reset to first page when filtering
        FilterExams();
    }

    /// <summary>
    /// Runs whenever CurrentPage actually changes value. It re-slices the existing filtered list
    /// without filtering it again.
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
        CurrentPage = 1; // Reset to first page when page size changes
        FilterExams();
    }

    /// <summary>
    /// Resets every filter and then runs one final filter pass. Each reset above already filters
    /// again through its own change hook.
    /// </summary>
    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        SelectedStatus = null;
        SelectedExamMode = null;
        CurrentPage = 1;
        FilterExams();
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
        // Ignores page numbers outside 1 to TotalPages, including the -1 ellipsis marker from
        // PageNumbers.
        if (page > 0 && page <= TotalPages)
        {
            CurrentPage = page;
        }
    }

    /// <summary>
    /// Replaces the whole cached exam set with fresh data. It also runs after every create, edit
    /// and delete, because those pass it as the save callback.
    /// </summary>
    [RelayCommand]
    public async Task LoadExamsAsync()
    {
        try
        {
            IsLoading = true;
            if (_unitOfWork != null)
            {
                // If this call throws, the existing lists stay untouched and the catch block
                // reports the error.
                var examList = await _unitOfWork.Exams.GetAllAsync();
                
                _allExams.Clear();
                Exams.Clear();
                
                // Get exam IDs for batch question count query
                var examIds = examList.Select(e => e.Id).ToList();
                _questionCounts.Clear();
                
                // Count questions for all exams without loading the question data
                if (examIds.Any() && _unitOfWork != null)
                {
                    // Runs one count query per exam, in sequence. A failure for one exam records 0
                    // for that exam and does not stop the load.
                    foreach (var examId in examIds)
                    {
                        try
                        {
                            var count = await _unitOfWork.Questions.CountAsync(q => q.ExamId == examId);
                            _questionCounts[examId] = count;
                        }
                        catch
                        {
                            _questionCounts[examId] = 0;
                        }
                    }
                }
                
                // Use cached question counts instead of loading all question data
                foreach (var exam in examList.OrderByDescending(e => e.CreatedAt))
                {
                    // Set cached question count (no need to load questions!)
                    exam.QuestionCount = _questionCounts.TryGetValue(exam.Id, out int cachedCount) ? cachedCount : 0;
                    // Clear question data to save memory and improve performance
                    if (exam.Questions != null && exam.Questions.Any())
                    {
                        exam.Questions = null!;
                    }
                    _allExams.Add(exam);
                }
                
                // Filtering and paging happen only after _allExams is complete, so the view sees
                // the final result in one pass.
                FilterExams();
            }
        }
        catch (Exception ex)
        {
            // Shows the error both as a toast, when a toast service exists, and as a modal message
            // box.
            _toastService?.ShowError($"Error loading exams: {ex.Message}", 5);
            MessageBox.Show(
                $"Error loading exams: {ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Checks the subscription before opening the create dialog. If that check itself throws,
    /// creation goes ahead anyway.
    /// </summary>
    [RelayCommand]
    private async Task CreateExamAsync()
    {
        // Check subscription status before allowing exam creation
        try
        {
            var app = System.Windows.Application.Current as App;
            // Resolves the service from the application's service provider at call time. If the
            // service is not registered, the check is skipped.
            var subscriptionStatusService = app?.GetServiceProvider()?.GetService(typeof(ISubscriptionStatusService)) as ISubscriptionStatusService;
            
            if (subscriptionStatusService != null)
            {
                var status = await subscriptionStatusService.GetSubscriptionStatusAsync();
                if (status.IsExpired || !status.CanCreateContent)
                {
                    string message;
                    if (status.IsExpired)
                    {
                        // Pluralises the day count, so 1 gives "1 day" and 3 gives "3 days".
                        message = $"Your subscription has expired {status.DaysExpired} day{(status.DaysExpired == 1 ? "" : "s")} ago. " +
                                 "Please renew your subscription to create new exams.\n\n" +
                                 "Please renew your subscription on the Subscription Account page.";
                    }
                    else
                    {
                        message = "Your subscription does not allow creating exams. Please renew your subscription.\n\n" +
                                "Please renew your subscription on the Subscription Account page.";
                    }
                    
                    _toastService?.ShowError(
                        status.IsExpired ? "Subscription Expired" : "Subscription Required", 
                        5);
                    
                    // Shows the warning on the UI thread, and the return stops the create dialog
                    // from opening.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModernDialogService.ShowWarning(
                            "Subscription Required",
                            message,
                            "OK");
                    });
                    
                    return;
                }
            }
        }
        catch
        {
            // If we can't check subscription, allow creation (graceful fallback)
        }
        
        // Proceed with exam creation
        try
        {
            // Get services from application service provider
            var authService2 = (System.Windows.Application.Current as App)?.GetServiceProvider()?.GetService(typeof(ISubscriptionAccountService)) as ISubscriptionAccountService;
            // The save callback starts LoadExamsAsync without awaiting it, so the list refreshes
            // in the background after the dialog saves.
            var viewModel = new TestDialogViewModel(_unitOfWork!, null, (saved) => _ = LoadExamsAsync(), _toastService, _userContextService, authService2);
            var dialog = new CBT.Admin.Views.TestDialog(viewModel);
            
            // Only set owner if we have a valid visible window
            var ownerWindow = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive && w != dialog);
                
            if (ownerWindow == null)
            {
                ownerWindow = System.Windows.Application.Current?.MainWindow;
            }
            
            if (ownerWindow != null && ownerWindow != dialog)
            {
                dialog.Owner = ownerWindow;
            }
            
            // Blocks until the user closes the dialog.
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error opening dialog: {ex.Message}", 5);
            MessageBox.Show(
                $"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        // Here the method has already awaited the subscription check, so this extra await changes
        // no behaviour.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task EditExamAsync(Exam exam)
    {
        if (exam == null)
        {
            return;
        }

        try
        {
            // Don't pass toast notification for updates - user doesn't want notification when updating exam
            var viewModel = new TestDialogViewModel(_unitOfWork!, exam, (saved) => _ = LoadExamsAsync(), null, _userContextService);
            var dialog = new CBT.Admin.Views.TestDialog(viewModel);
            
            // Only set owner if we have a valid visible window
            var ownerWindow = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>()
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
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error opening dialog: {ex.Message}", 5);
            MessageBox.Show(
                $"Error opening dialog: {ex.Message}\n\n{ex.InnerException?.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        // This is the method's only await, which lets it compile as an async Task without a
        // warning.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Asks for confirmation before deleting. Clicking No does nothing.
    /// </summary>
    [RelayCommand]
    private async Task DeleteExamAsync(Exam exam)
    {
        if (exam == null) return;
        
        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to delete exam '{exam.Title}'?\n\n" +
            "This action cannot be undone. All exam data, questions, and results will be permanently removed.",
            "Confirm Delete",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        
        if (result == System.Windows.MessageBoxResult.Yes)
        {
            if (_unitOfWork != null)
            {
                try
                {
                    // Marks the exam for removal, commits the change, and then reloads the list so
                    // that the counts and pages reflect the deletion.
                    _unitOfWork.Exams.Remove(exam);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadExamsAsync();
                    _toastService?.ShowSuccess("Exam deleted successfully!", 3);
                }
                catch (Exception ex)
                {
                    // A failure in the save step or the reload lands here, so the success toast is
                    // shown only after both succeed.
                    _toastService?.ShowError($"Error deleting exam: {ex.Message}", 5);
                    System.Windows.MessageBox.Show(
                        $"Error deleting exam: {ex.Message}",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
        }
        await Task.CompletedTask;
    }
}
