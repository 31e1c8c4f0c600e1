/*
 * Backs an admin screen that lists submitted and graded exam sessions as a filterable, paged table
 * of candidate results, grouped by exam. LoadResultsAsync reads sessions, per-session question
 * counts and answer tallies through the unit of work. On the dispatcher thread it then rebuilds
 * per-exam summaries and a flat candidate list in which each candidate links back to its summary.
 * ApplyFilters narrows that flat list by search text, exam and date range into a newest-first
 * list, and ApplyPagination and UpdatePageNumbers turn it into the visible rows and pager buttons.
 * Property-change handlers re-run filtering or paging but stay inert until the first load sets
 * _hasLoadedOnce, and row commands resolve the candidate's exam summary to export CSV files or
 * open dialogs for that exam.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Admin.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CBT.Admin.ViewModels
{
    public partial class TestResultViewModel : ObservableObject
    {
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Lets one load run at a time; a second LoadResultsAsync call waits here until the first
        /// releases it in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _loadSemaphore = new(1, 1);
        private readonly IToastService? _toastService;
        /// <summary>
        /// One summary per exam from the last load; FindSummary searches it by exam id when a
        /// candidate has no ParentSummary.
        /// </summary>
        private readonly List<TestResultSummaryViewModel> _allSummaries = new();
        /// <summary>
        /// Every loaded candidate across all exams, in exam-group order; it is the source for
        /// filtering and for the all-results export.
        /// </summary>
        private readonly List<CandidateResultViewModel> _allCandidates = new();
        /// <summary>
        /// Result of the last ApplyFilters, newest submission first; pagination slices this list
        /// and OnPageSizeChanged recounts pages from it.
        /// </summary>
        private readonly List<CandidateResultViewModel> _filteredCandidates = new();
        /// <summary>
        /// Stays false until a load finishes, so the selections made in the constructor and any
        /// paging changes made before data exists do not filter an empty list.
        /// </summary>
        private bool _hasLoadedOnce;
        /// <summary>
        /// Set around internal writes to CurrentPage so that OnCurrentPageChanged returns at once
        /// instead of paginating again in the middle of a clamp.
        /// </summary>
        private bool _suppressPageChange;

        /// <summary>
        /// Holds only the rows of the current page; ApplyPagination clears and refills it each
        /// time.
        /// </summary>
        public ObservableCollection<CandidateResultViewModel> PagedResults { get; } = new();
        public ObservableCollection<ExamFilterOption> ExamOptions { get; } = new();
        public ObservableCollection<DateRangeOption> DateRangeOptions { get; } = new();
        /// <summary>
        /// Pager entries built by UpdatePageNumbers, where a value of -1 marks a gap between page
        /// numbers that are not adjacent.
        /// </summary>
        public ObservableCollection<int> PageNumbers { get; } = new();
        public ObservableCollection<int> PageSizeOptions { get; } = new(new[] { 10, 25, 50, 100 });

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ExamFilterOption? _selectedExamOption;

        [ObservableProperty]
        private DateRangeOption? _selectedDateRangeOption;

        [ObservableProperty]
        private DateTime? _customStartDate;

        [ObservableProperty]
        private DateTime? _customEndDate;

        [ObservableProperty]
        private bool _isCustomDateRangeVisible;

        /// <summary>
        /// 1-based; ApplyFilters and OnCurrentPageChanged pull it back into the range 1 to
        /// TotalPages.
        /// </summary>
        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _pageSize = 10;

        /// <summary>
        /// Never below 1, so an empty result still reports one page.
        /// </summary>
        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalItems;

        /// <summary>
        /// StartIndex and EndIndex are the 1-based positions of the first and last shown rows
        /// within the filtered list, and both are 0 when that list is empty.
        /// </summary>
        [ObservableProperty]
        private int _startIndex;

        [ObservableProperty]
        private int _endIndex;

        [ObservableProperty]
        private bool _isEmptyStateVisible;

        public TestResultViewModel(IUnitOfWork unitOfWork, IToastService? toastService = null)
        {
            _unitOfWork = unitOfWork;
            _toastService = toastService;

            // Options are added in this order, and the first entry of each list becomes the
            // default selection below.
            DateRangeOptions.Add(DateRangeOption.AllTime());
            DateRangeOptions.Add(DateRangeOption.Today());
            DateRangeOptions.Add(DateRangeOption.Last7Days());
            DateRangeOptions.Add(DateRangeOption.Last30Days());
            DateRangeOptions.Add(DateRangeOption.ThisMonth());
            DateRangeOptions.Add(DateRangeOption.Custom());

            ExamOptions.Add(ExamFilterOption.All());

            // These selections fire the change handlers, which return early because nothing has
            // loaded yet; data arrives only once LoadResultsAsync is called.
            SelectedDateRangeOption = DateRangeOptions.FirstOrDefault();
            SelectedExamOption = ExamOptions.FirstOrDefault();
        }

        /// <summary>
        /// Reloads everything from the database and rebuilds summaries, candidates, exam options
        /// and the current page; forceReload lets a refresh skip the IsLoading check.
        /// </summary>
        public async Task LoadResultsAsync(bool forceReload = false)
        {
            if (_unitOfWork == null)
            {
                _toastService?.ShowWarning("Database connection is not available.", 4);
                return;
            }

            await _loadSemaphore.WaitAsync();

            try
            {
                // After the semaphore is acquired, a non-forced call still returns when IsLoading
                // is already set, while RefreshAsync passes true to skip this check.
                if (IsLoading && !forceReload)
                {
                    return;
                }

                IsLoading = true;

                var context = _unitOfWork.Context;

                // Reads untracked sessions with their exam and student, limited to Submitted or
                // Graded status and ordered newest first by submitted time, then end time, then
                // start time.
                var sessions = await context.ExamSessions
                    .AsNoTracking()
                    .Include(s => s.Exam)
                    .Include(s => s.Student)
                    .Where(s => s.Status == ExamSessionStatus.Submitted ||
                                s.Status == ExamSessionStatus.Graded)
                    .OrderByDescending(s => s.SubmittedTime ?? s.EndTime ?? s.StartTime)
                    .ToListAsync();

                var sessionIds = sessions.Select(s => s.Id).ToList();

                // Counts the questions assigned to each session in one grouped query;
                // sessionIds.Contains becomes an IN filter, and sessions with no question rows get
                // no key in the dictionary.
                var questionCounts = await context.ExamSessionQuestions
                    .Where(q => sessionIds.Contains(q.ExamSessionId))
                    .GroupBy(q => q.ExamSessionId)
                    .Select(g => new
                    {
                        SessionId = g.Key,
                        Count = g.Count()
                    })
                    .ToDictionaryAsync(g => g.SessionId, g => g.Count);

                // Tallies correct and total answers per session in one grouped query, keyed by
                // session id.
                var answersLookup = await context.Answers
                    .Where(a => sessionIds.Contains(a.ExamSessionId))
                    .GroupBy(a => a.ExamSessionId)
                    .Select(g => new
                    {
                        SessionId = g.Key,
                        Correct = g.Count(a => a.IsCorrect),
                        Total = g.Count()
                    })
                    .ToDictionaryAsync(g => g.SessionId, g => (Correct: g.Correct, Total: g.Total));

                // Everything that touches bound collections and properties runs through the UI
                // dispatcher, whichever thread the awaits above resumed on.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _allSummaries.Clear();
                    _allCandidates.Clear();

                    // With no sessions, only the all-exams option remains; ApplyFilters then
                    // empties the page and shows the empty state.
                    if (!sessions.Any())
                    {
                        ExamOptions.Clear();
                        ExamOptions.Add(ExamFilterOption.All());
                        SelectedExamOption = ExamOptions.First();
                        _hasLoadedOnce = true;
                        ApplyFilters();
                        return;
                    }

                    // Groups by exam id plus a title that falls back to "Exam #id" when the exam
                    // is missing; each group becomes one summary.
                    var grouped = sessions
                        .GroupBy(s => new { s.ExamId, Title = s.Exam?.Title ?? $"Exam #{s.ExamId}" });

                    foreach (var group in grouped)
                    {
                        var candidates = new List<CandidateResultViewModel>();
                        var percentages = new List<double>();
                        DateTime? latestSubmission = null;

                        foreach (var session in group)
                        {
                            var exam = session.Exam;
                            var student = session.Student;

                            // Session totals win over the exam's totals, and missing values count
                            // as 0.
                            var totalMarks = session.TotalMarks ?? exam?.TotalMarks ?? 0;
                            var score = session.Score ?? 0;
                            // A stored percentage is used as is; otherwise it is score over total
                            // marks, e.g. 45 of 60 gives 45*100/60 = 75.00, and a total of 0 gives
                            // 0 instead of dividing by zero.
                            var percentage = session.Percentage != null
                                ? (double)session.Percentage.Value
                                : totalMarks > 0
                                    ? Math.Round((score * 100.0) / totalMarks, 2)
                                    : 0d;

                            percentages.Add(percentage);

                            // A missing key leaves totalQuestions at 0 and answerStats at (0, 0).
                            questionCounts.TryGetValue(session.Id, out var totalQuestions);
                            answersLookup.TryGetValue(session.Id, out var answerStats);

                            // With no question rows but some answers, the answer count stands in
                            // as the question count.
                            if (totalQuestions == 0 && answerStats.Total > 0)
                            {
                                totalQuestions = answerStats.Total;
                            }

                            // The same fallback chain as the query ordering, so sorting and date
                            // filtering agree on one time per session.
                            var submissionTime = session.SubmittedTime ?? session.EndTime ?? session.StartTime;

                            if (latestSubmission == null || submissionTime > latestSubmission)
                            {
                                latestSubmission = submissionTime;
                            }

                            // TimeTaken uses the stored minutes when present, otherwise the
                            // rounded minutes from start to submission, e.g. 10:00 to 10:42:40 is
                            // 42.67 and rounds to 43; Math.Max stops negative spans.
                            var candidate = new CandidateResultViewModel
                            {
                                ExamSessionId = session.Id,
                                StudentId = session.StudentId,
                                ExamId = session.ExamId,
                                ExamTitle = group.Key.Title,
                                CandidateName = student?.FullName ?? "Unknown Candidate",
                                RegistrationNumber = student?.RegistrationNumber ?? student?.Username ?? "-",
                                Score = score,
                                TotalMarks = totalMarks,
                                Percentage = percentage,
                                QuestionCount = totalQuestions,
                                CorrectAnswers = answerStats.Correct,
                                TotalAnswers = answerStats.Total,
                                SubmissionTimeUtc = submissionTime,
                                TimeTaken = TimeSpan.FromMinutes(Math.Max(0, session.TimeSpentMinutes ?? (int)Math.Round((submissionTime - session.StartTime).TotalMinutes))),
                                Phone = student?.Phone,
                                Email = student?.Email,
                                SeatNumber = student?.SeatNumber
                            };

                            candidates.Add(candidate);
                        }

                        // Orders each exam's candidates newest first; the per-exam CSV download
                        // writes them in this order.
                        var sortedCandidates = candidates
                            .OrderByDescending(c => c.SubmissionTimeUtc)
                            .ToList();

                        var summary = new TestResultSummaryViewModel
                        {
                            ExamId = group.Key.ExamId,
                            ExamTitle = group.Key.Title,
                            TotalSubmissions = sortedCandidates.Count,
                            AveragePercentage = sortedCandidates.Count > 0 ? percentages.Average() : 0,
                            LastSubmissionUtc = latestSubmission,
                            Candidates = sortedCandidates
                        };

                        // Links each candidate back to its summary so row commands can find the
                        // exam without searching, and adds it to the flat list used for filtering.
                        foreach (var candidate in sortedCandidates)
                        {
                            candidate.ParentSummary = summary;
                            _allCandidates.Add(candidate);
                        }

                        _allSummaries.Add(summary);
                    }

                    // On the first load _hasLoadedOnce is still false here, so restoring the exam
                    // selection does not filter; the single filter pass then runs with the page
                    // reset to 1.
                    BuildExamOptions();
                    _hasLoadedOnce = true;
                    CurrentPage = 1;
                    ApplyFilters();
                });
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Failed to load test results: {ex.Message}", 5);
            }
            finally
            {
                IsLoading = false;
                _loadSemaphore.Release();
            }
        }

        /// <summary>
        /// Rebuilds the exam dropdown as the all-exams entry followed by one entry per loaded exam
        /// sorted by title, keeping the previous selection when that exam still exists.
        /// </summary>
        private void BuildExamOptions()
        {
            var previouslySelected = SelectedExamOption?.ExamId;

            ExamOptions.Clear();
            ExamOptions.Add(ExamFilterOption.All());

            foreach (var summary in _allSummaries.OrderBy(s => s.ExamTitle))
            {
                ExamOptions.Add(new ExamFilterOption(summary.ExamTitle, summary.ExamId));
            }

            // Matches the old selection by exam id; if that exam is gone, it falls back to the
            // first entry.
            SelectedExamOption = ExamOptions.FirstOrDefault(option => option.ExamId == previouslySelected)
                                  ?? ExamOptions.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds the filtered list from all candidates, recomputes page counts, clamps the
        /// current page and refreshes the visible page, pager and navigation flags. It does nothing
        /// before the first load.
        /// </summary>
        private void ApplyFilters()
        {
            if (!_hasLoadedOnce)
            {
                return;
            }

            // The filters compose lazily on this sequence and only run when AddRange materializes
            // them below.
            IEnumerable<CandidateResultViewModel> filtered = _allCandidates;

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search is case-insensitive and trimmed, and matches a substring of name,
                // registration number or exam title.
                var term = SearchText.Trim().ToLowerInvariant();
                filtered = filtered.Where(candidate =>
                    candidate.CandidateName.ToLowerInvariant().Contains(term) ||
                    candidate.RegistrationNumber.ToLowerInvariant().Contains(term) ||
                    candidate.ExamTitle.ToLowerInvariant().Contains(term));
            }

            // Only an option that carries an exam id narrows the list; an option without one
            // leaves all exams in.
            if (SelectedExamOption?.ExamId is int examId)
            {
                filtered = filtered.Where(candidate => candidate.ExamId == examId);
            }

            DateTime? rangeStartUtc = null;
            DateTime? rangeEndUtc = null;

            if (SelectedDateRangeOption is { } dateRange)
            {
                // A custom range applies only when both dates are set and in order; otherwise no
                // date filter is used.
                if (dateRange.Type == DateRangeType.Custom)
                {
                    IsCustomDateRangeVisible = true;

                    if (CustomStartDate.HasValue && CustomEndDate.HasValue)
                    {
                        // A reversed range shows a warning and leaves both bounds null, so every
                        // date passes.
                        if (CustomEndDate.Value < CustomStartDate.Value)
                        {
                            _toastService?.ShowWarning("End date must be after start date.", 4);
                        }
                        else
                        {
                            // Whole local days are used, from midnight of the start day to the
                            // last tick of the end day, then converted to UTC to compare with
                            // stored times; picking one day for both covers that entire day.
                            var localStart = DateTime.SpecifyKind(CustomStartDate.Value.Date, DateTimeKind.Local);
                            var localEnd = DateTime.SpecifyKind(CustomEndDate.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Local);

                            rangeStartUtc = localStart.ToUniversalTime();
                            rangeEndUtc = localEnd.ToUniversalTime();
                        }
                    }
                }
                else
                {
                    IsCustomDateRangeVisible = false;
                    // Preset ranges supply their own UTC bounds.
                    rangeStartUtc = dateRange.StartUtc;
                    rangeEndUtc = dateRange.EndUtc;
                }
            }
            else
            {
                IsCustomDateRangeVisible = false;
            }

            // Both bounds give an inclusive range and a start alone gives an open-ended range; an
            // end without a start applies no filter.
            if (rangeStartUtc.HasValue && rangeEndUtc.HasValue)
            {
                filtered = filtered.Where(candidate =>
                    candidate.SubmissionTimeUtc >= rangeStartUtc.Value &&
                    candidate.SubmissionTimeUtc <= rangeEndUtc.Value);
            }
            else if (rangeStartUtc.HasValue)
            {
                filtered = filtered.Where(candidate => candidate.SubmissionTimeUtc >= rangeStartUtc.Value);
            }

            _filteredCandidates.Clear();
            // Newest first, so page 1 always shows the latest submissions.
            _filteredCandidates.AddRange(filtered.OrderByDescending(c => c.SubmissionTimeUtc));

            TotalItems = _filteredCandidates.Count;
            // E.g. 23 matches at 10 per page gives ceil(2.3) = 3 pages; 0 matches still gives 1.
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalItems / (double)PageSize));

            // Clamping with the flag set keeps OnCurrentPageChanged from paginating here; the
            // calls below do that once.
            if (CurrentPage > TotalPages)
            {
                _suppressPageChange = true;
                CurrentPage = TotalPages;
                _suppressPageChange = false;
            }

            if (CurrentPage < 1)
            {
                _suppressPageChange = true;
                CurrentPage = 1;
                _suppressPageChange = false;
            }

            // The page is refilled before the pager is rebuilt and the empty state is read, since
            // both depend on the new page.
            ApplyPagination();
            UpdatePageNumbers();
            IsEmptyStateVisible = PagedResults.Count == 0;
            // CanGoToPreviousPage and CanGoToNextPage are computed properties, so bindings learn
            // of changes only through these notifications.
            OnPropertyChanged(nameof(CanGoToPreviousPage));
            OnPropertyChanged(nameof(CanGoToNextPage));
        }

        /// <summary>
        /// Copies the current page's slice of the filtered list into PagedResults and sets the
        /// shown range.
        /// </summary>
        private void ApplyPagination()
        {
            PagedResults.Clear();

            if (_filteredCandidates.Count == 0)
            {
                StartIndex = 0;
                EndIndex = 0;
                return;
            }

            // E.g. 23 items, page 3 of size 10: skip 20, take min(10, 3) = 3, so rows 21 to 23 are
            // shown.
            var skip = (CurrentPage - 1) * PageSize;
            var take = Math.Min(PageSize, _filteredCandidates.Count - skip);

            for (int i = skip; i < skip + take; i++)
            {
                var candidate = _filteredCandidates[i];
                // The number counts across the whole filtered list, so page 2 of size 10 starts at
                // 11.
                candidate.DisplayIndex = i + 1;
                PagedResults.Add(candidate);
            }

            StartIndex = skip + 1;
            EndIndex = skip + PagedResults.Count;
        }

        /// <summary>
        /// Builds the pager: every page when there are at most 7, otherwise the first and last
        /// pages, up to two neighbours on each side of the current page, and -1 markers for the
        /// skipped stretches.
        /// </summary>
        private void UpdatePageNumbers()
        {
            PageNumbers.Clear();

            if (TotalPages <= 7)
            {
                for (int i = 1; i <= TotalPages; i++)
                {
                    PageNumbers.Add(i);
                }
                return;
            }

            PageNumbers.Add(1);

            // E.g. 20 pages on page 10 gives 1, -1, 8, 9, 10, 11, 12, -1, 20; on page 2 it gives
            // 1, 2, 3, 4, -1, 20.
            var start = Math.Max(2, CurrentPage - 2);
            var end = Math.Min(TotalPages - 1, CurrentPage + 2);

            if (start > 2)
            {
                PageNumbers.Add(-1);
            }

            for (int i = start; i <= end; i++)
            {
                PageNumbers.Add(i);
            }

            if (end < TotalPages - 1)
            {
                PageNumbers.Add(-1);
            }

            PageNumbers.Add(TotalPages);
        }

        [RelayCommand]
        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        [RelayCommand]
        private void ResetFilters()
        {
            // Each assignment may trigger its own change handler and filter pass; the closing
            // ApplyFilters call makes the list match the reset state even when no property
            // actually changed.
            SearchText = string.Empty;
            SelectedExamOption = ExamOptions.FirstOrDefault();
            SelectedDateRangeOption = DateRangeOptions.FirstOrDefault();
            // These are set after the range goes back to its first option, so their handlers skip
            // filtering unless that option is the custom one.
            CustomStartDate = DateTime.Today;
            CustomEndDate = DateTime.Today;
            CurrentPage = 1;
            ApplyFilters();
        }

        [RelayCommand]
        private void GoToPreviousPage()
        {
            if (CanGoToPreviousPage)
                CurrentPage--;
        }

        [RelayCommand]
        private void GoToNextPage()
        {
            if (CanGoToNextPage)
                CurrentPage++;
        }

        [RelayCommand]
        private void GoToPage(int pageNumber)
        {
            // Rejects the -1 gap markers from PageNumbers as well as any page beyond TotalPages.
            if (pageNumber > 0 && pageNumber <= TotalPages)
                CurrentPage = pageNumber;
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Forces the reload past the IsLoading check.
            await LoadResultsAsync(true);
        }

        [RelayCommand]
        private async Task ExportResultsAsync()
        {
            // Exports every loaded candidate newest first, whatever the current filters are.
            if (_allCandidates.Count == 0)
            {
                _toastService?.ShowInfo("No results available to export.", 3);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"TestResults_{DateTime.Now:yyyyMMddHHmmss}.csv"
            };

            // ShowDialog returns a nullable bool; both null and false mean the user cancelled.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var builder = new StringBuilder();
                // The header order must match the value order in each row below.
                builder.AppendLine("Candidate,Registration,Exam,Score,Total Marks,Percentage,Submission Time,Time Taken,Correct Answers,Total Questions,Phone,Email,Seat Number");

                foreach (var candidate in _allCandidates.OrderByDescending(c => c.SubmissionTimeUtc))
                {
                    // Text fields are quoted; the percentage is formatted with the invariant
                    // culture so a comma decimal separator cannot break the column layout.
                    builder.AppendLine(string.Join(",", new object[]
                    {
                        Quote(candidate.CandidateName),
                        Quote(candidate.RegistrationNumber),
                        Quote(candidate.ExamTitle),
                        candidate.Score,
                        candidate.TotalMarks,
                        candidate.Percentage.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                        Quote(candidate.SubmissionTimeLocal.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
                        Quote(candidate.TimeTakenDisplay),
                        candidate.CorrectAnswers,
                        candidate.QuestionCount,
                        Quote(candidate.Phone ?? string.Empty),
                        Quote(candidate.Email ?? string.Empty),
                        Quote(candidate.SeatNumber ?? string.Empty)
                    }));
                }

                await File.WriteAllTextAsync(dialog.FileName, builder.ToString(), Encoding.UTF8);
                _toastService?.ShowSuccess("Results exported successfully.", 3);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Failed to export results: {ex.Message}", 5);
            }
        }

        [RelayCommand]
        private async Task DownloadExamAsync(CandidateResultViewModel? candidate)
        {
            // A null candidate or a missing summary ends the command; FindSummary shows the
            // warning for the second case.
            var summary = FindSummary(candidate);
            if (summary == null)
            {
                return;
            }

            if (summary.Candidates.Count == 0)
            {
                _toastService?.ShowInfo("There are no candidate submissions to export for this test.", 3);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"{SafeFileName(summary.ExamTitle)}_{DateTime.Now:yyyyMMddHHmmss}.csv"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var builder = new StringBuilder();
                builder.AppendLine("Candidate,Registration,Score,Total Marks,Percentage,Submission Time,Time Taken,Correct Answers,Total Questions,Phone,Email,Seat Number");

                // Rows come out in the newest-first order set during load.
                foreach (var result in summary.Candidates)
                {
                    builder.AppendLine(string.Join(",", new object[]
                    {
                        Quote(result.CandidateName),
                        Quote(result.RegistrationNumber),
                        result.Score,
                        result.TotalMarks,
                        result.Percentage.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                        Quote(result.SubmissionTimeLocal.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
                        Quote(result.TimeTakenDisplay),
                        result.CorrectAnswers,
                        result.QuestionCount,
                        Quote(result.Phone ?? string.Empty),
                        Quote(result.Email ?? string.Empty),
                        Quote(result.SeatNumber ?? string.Empty)
                    }));
                }

                await File.WriteAllTextAsync(dialog.FileName, builder.ToString(), Encoding.UTF8);
                _toastService?.ShowSuccess("Download completed.", 3);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Failed to download results: {ex.Message}", 5);
            }
        }

        [RelayCommand]
        private void ViewResult(CandidateResultViewModel? candidate)
        {
            var summary = FindSummary(candidate);
            if (summary == null)
            {
                return;
            }

            // The window is built and shown modally on the UI thread and belongs to the main
            // window; Invoke returns only after it closes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var viewModel = new TestResultDetailViewModel(summary, _toastService);
                var window = new TestResultDetailWindow(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };
                window.ShowDialog();
            });
        }

        [RelayCommand]
        private void SendSms(CandidateResultViewModel? candidate)
        {
            var summary = FindSummary(candidate);
            if (summary == null)
            {
                return;
            }

            if (_unitOfWork == null)
            {
                _toastService?.ShowWarning("Database connection is not available.", 4);
                return;
            }

            // A quick check on raw phone values before the dialog's view model is built.
            if (!summary.Candidates.Any(c => !string.IsNullOrWhiteSpace(c.Phone)))
            {
                _toastService?.ShowInfo("No candidates have phone numbers on file for this exam.", 3);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var viewModel = new TestResultBulkSmsViewModel(summary, _unitOfWork, _toastService);

                // The dialog's view model may still find no usable recipients, in which case no
                // dialog opens.
                if (viewModel.Recipients.Count == 0)
                {
                    _toastService?.ShowInfo("No valid phone numbers found for the selected exam.", 3);
                    return;
                }

                var dialog = new TestResultBulkSmsDialog(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };

                dialog.ShowDialog();
            });
        }

        [RelayCommand]
        private void SendEmail(CandidateResultViewModel? candidate)
        {
            var summary = FindSummary(candidate);
            if (summary == null)
            {
                return;
            }

            // A quick check on raw email values before the dialog's view model is built.
            if (!summary.Candidates.Any(c => !string.IsNullOrWhiteSpace(c.Email)))
            {
                _toastService?.ShowInfo("No candidates have email addresses on file for this exam.", 3);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var viewModel = new TestResultBulkEmailViewModel(summary, _toastService);

                if (viewModel.Recipients.Count == 0)
                {
                    _toastService?.ShowInfo("No valid email addresses found for the selected exam.", 3);
                    return;
                }

                var dialog = new TestResultBulkEmailDialog(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };

                dialog.ShowDialog();
            });
        }

        [RelayCommand]
        private void ViewSnapshots(CandidateResultViewModel? candidate)
        {
            var summary = FindSummary(candidate);
            if (summary == null)
            {
                return;
            }

            if (_unitOfWork == null)
            {
                _toastService?.ShowWarning("Database connection is not available.", 4);
                return;
            }

            // The snapshots window gets the unit of work along with the summary, so the null check
            // above must come first.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var viewModel = new TestResultSnapshotsViewModel(summary, _unitOfWork, _toastService);
                var window = new TestResultSnapshotsWindow(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };
                window.ShowDialog();
            });
        }

        /// <summary>
        /// Returns the summary linked during load; for a candidate without that link, it searches
        /// by exam id and warns when nothing matches.
        /// </summary>
        private TestResultSummaryViewModel? FindSummary(CandidateResultViewModel? candidate)
        {
            if (candidate == null)
            {
                return null;
            }

            if (candidate.ParentSummary != null)
            {
                return candidate.ParentSummary;
            }

            var summary = _allSummaries.FirstOrDefault(s => s.ExamId == candidate.ExamId);
            if (summary == null)
            {
                _toastService?.ShowWarning("Unable to locate the exam summary for this result.", 4);
            }

            return summary;
        }

        /// <summary>
        /// Wraps a CSV field in quotes and doubles inner quotes, e.g. He said "hi" becomes "He said
        /// ""hi"""; null becomes an empty quoted field.
        /// </summary>
        private static string Quote(string value)
        {
            return $"\"{value?.Replace("\"", "\"\"") ?? string.Empty}\"";
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore, e.g.
        /// "Math: Part 1/2" becomes "Math_ Part 1_2" on Windows.
        /// </summary>
        private static string SafeFileName(string value)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalid, '_');
            }

            return value;
        }

        public bool CanGoToPreviousPage => CurrentPage > 1;
        public bool CanGoToNextPage => CurrentPage < TotalPages;

        /// <summary>
        /// Not guarded by _hasLoadedOnce, but ApplyFilters and OnCurrentPageChanged both return
        /// early before the first load.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            CurrentPage = 1;
            ApplyFilters();
        }

        partial void OnSelectedExamOptionChanged(ExamFilterOption? value)
        {
            // Ignores the constructor's initial selection and any change made before data exists.
            if (!_hasLoadedOnce)
            {
                return;
            }

            CurrentPage = 1;
            ApplyFilters();
        }

        partial void OnSelectedDateRangeOptionChanged(DateRangeOption? value)
        {
            if (!_hasLoadedOnce)
            {
                return;
            }

            // Choosing the custom range fills empty dates with today, so the range covers today
            // until the user picks other days.
            if (value?.Type == DateRangeType.Custom)
            {
                IsCustomDateRangeVisible = true;
                CustomStartDate ??= DateTime.Today;
                CustomEndDate ??= DateTime.Today;
            }
            else
            {
                IsCustomDateRangeVisible = false;
            }

            CurrentPage = 1;
            ApplyFilters();
        }

        /// <summary>
        /// Date edits only refilter while the custom range is selected.
        /// </summary>
        partial void OnCustomStartDateChanged(DateTime? value)
        {
            if (SelectedDateRangeOption?.Type == DateRangeType.Custom)
            {
                CurrentPage = 1;
                ApplyFilters();
            }
        }

        partial void OnCustomEndDateChanged(DateTime? value)
        {
            if (SelectedDateRangeOption?.Type == DateRangeType.Custom)
            {
                CurrentPage = 1;
                ApplyFilters();
            }
        }

        /// <summary>
        /// Refreshes the page after navigation and clamps values outside 1 to TotalPages; clamping
        /// sets the suppress flag so the nested change returns at once.
        /// </summary>
        partial void OnCurrentPageChanged(int value)
        {
            if (_suppressPageChange || !_hasLoadedOnce)
            {
                return;
            }

            if (value < 1)
            {
                _suppressPageChange = true;
                CurrentPage = 1;
                _suppressPageChange = false;
                return;
            }

            if (value > TotalPages)
            {
                _suppressPageChange = true;
                CurrentPage = TotalPages;
                _suppressPageChange = false;
                return;
            }

            ApplyPagination();
            UpdatePageNumbers();
            OnPropertyChanged(nameof(CanGoToPreviousPage));
            OnPropertyChanged(nameof(CanGoToNextPage));
        }

        /// <summary>
        /// A size of 0 or less is replaced with 10, which re-enters this handler with the valid
        /// value.
        /// </summary>
        partial void OnPageSizeChanged(int value)
        {
            if (value <= 0)
            {
                PageSize = 10;
                return;
            }

            // Back to page 1, then the page count is recomputed from the current filtered list
            // without filtering again, e.g. 23 items at 25 per page gives 1 page.
            CurrentPage = 1;
            TotalPages = Math.Max(1, (int)Math.Ceiling(_filteredCandidates.Count / (double)PageSize));
            ApplyPagination();
            UpdatePageNumbers();
            OnPropertyChanged(nameof(CanGoToPreviousPage));
            OnPropertyChanged(nameof(CanGoToNextPage));
        }
    }
}
