/*
 * Loads one exam and its finished exam sessions through the unit of work's DbContext, works out
 * each candidate's score, percentage, time taken and pending short-answer marking, and shows them
 * as a searchable list with summary totals. InitializeAsync, the refresh command and a confirmed
 * grading window all go through LoadDataAsync, which reads the exam only when needed and then has
 * LoadCandidateDataAsync rebuild the master list and the summary. ApplyFilters copies the master
 * list into the bound Candidates collection. Export, SMS, email and grading commands read the
 * master list, the summary and the counts, and are enabled only while IsLoading is false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Services;
using CBT.Admin.Views;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CBT.Admin.ViewModels
{
    public partial class TestResultsForExamViewModel : ObservableObject
    {
        /// <summary>
        /// Supplies the DbContext for every query, and is passed on to the SMS and grading view
        /// models.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IToastService _toastService;

        private Exam? _examDetails;
        /// <summary>
        /// Set only after the exam row is found, so a refresh re-reads the exam if the first read
        /// failed.
        /// </summary>
        private bool _examLoaded;
        /// <summary>
        /// Fallback total for sessions without their own positive total; also passed to the grading
        /// window.
        /// </summary>
        private int _examTotalMarks;
        private int _examPassingScore;
        /// <summary>
        /// Unfiltered master list; Candidates holds only the search matches, while export and the
        /// eligibility counts use this list.
        /// </summary>
        private readonly List<CandidateResultViewModel> _allCandidates = new();
        /// <summary>
        /// Replaced on every candidate load and null until the first one finishes; the SMS and
        /// email commands need it.
        /// </summary>
        private TestResultSummaryViewModel? _summary;

        /// <summary>
        /// Starts with the constructor argument and is replaced by the stored title once the exam
        /// loads.
        /// </summary>
        [ObservableProperty]
        private string _examTitle;

        [ObservableProperty]
        private string _examDescription = string.Empty;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private int _totalSubmissions;

        [ObservableProperty]
        private double _averagePercentage;

        /// <summary>
        /// Sum of pending short answers across all sessions, not a count of candidates.
        /// </summary>
        [ObservableProperty]
        private int _manualGradingPendingCount;

        /// <summary>
        /// Counts candidates whose HasPhone is true; the SMS dialog may still find no valid
        /// recipient among them.
        /// </summary>
        [ObservableProperty]
        private int _smsEligibleCount;

        [ObservableProperty]
        private int _emailEligibleCount;

        [ObservableProperty]
        private bool _hasShortAnswerQuestions;

        [ObservableProperty]
        private bool _isSummaryVisible;

        [ObservableProperty]
        private bool _isEmptyStateVisible;

        [ObservableProperty]
        private int _filteredCount;

        public int ExamId { get; }

        public string WindowTitle => $"Test Results • {ExamTitle}";

        public bool HasSummary => _summary != null;

        public bool HasManualGradingPending => ManualGradingPendingCount > 0;

        public TestResultSummaryViewModel? Summary => _summary;

        public ObservableCollection<CandidateResultViewModel> Candidates { get; } = new();

        public TestResultsForExamViewModel(IUnitOfWork unitOfWork, IToastService toastService, int examId, string examTitle)
        {
            _unitOfWork = unitOfWork;
            _toastService = toastService;
            ExamId = examId;
            _examTitle = examTitle;
        }

        /// <summary>
        /// Forces the exam row to be read, unlike the refresh command.
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadDataAsync(includeExamDetails: true);
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Re-reads only the candidate data, plus the exam if it never loaded.
            await LoadDataAsync(includeExamDetails: false);
        }

        private bool CanExport()
        {
            return !IsLoading && _allCandidates.Count > 0;
        }

        [RelayCommand(CanExecute = nameof(CanExport))]
        private async Task ExportAsync()
        {
            // Repeats the CanExport count check inside the command body.
            if (_allCandidates.Count == 0)
            {
                _toastService?.ShowInfo("There are no results to export.", 3);
                return;
            }

            // Default name is the exam title with invalid file-name characters turned into
            // underscores, then a local timestamp to the second.
            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"{SafeFileName(ExamTitle)}_Results_{DateTime.Now:yyyyMMddHHmmss}.csv",
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var csv = new StringBuilder();
                // The column order here must match the value order built for each row below.
                csv.AppendLine("Candidate,Registration,Score,Total Marks,Percentage,Submission Time,Time Taken,Manual Grading,Pending Items,Phone,Email,Seat Number");

                foreach (var candidate in _allCandidates.OrderByDescending(c => c.SubmissionTimeUtc))
                {
                    // Text fields are quoted, numbers are not. Percentage keeps two decimals, so
                    // 66.666 is written as 66.67.
                    csv.AppendLine(string.Join(",", new[]
                    {
                        Quote(candidate.CandidateName),
                        Quote(candidate.RegistrationNumber),
                        candidate.Score.ToString(),
                        candidate.TotalMarks.ToString(),
                        candidate.Percentage.ToString("F2"),
                        Quote(candidate.SubmissionTimeLocal.ToString("yyyy-MM-dd HH:mm")),
                        Quote(candidate.TimeTakenDisplay),
                        Quote(candidate.ManualGradingStatus),
                        candidate.ShortAnswerPendingCount.ToString(),
                        Quote(candidate.Phone ?? string.Empty),
                        Quote(candidate.Email ?? string.Empty),
                        Quote(candidate.SeatNumber ?? string.Empty)
                    }));
                }

                await File.WriteAllTextAsync(dialog.FileName, csv.ToString(), Encoding.UTF8);
                _toastService?.ShowSuccess("Results exported successfully.", 3);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError("Failed to export results: " + ex.Message, 5);
            }
        }

        private bool CanSendSms()
        {
            return !IsLoading && _summary != null && SmsEligibleCount > 0;
        }

        [RelayCommand(CanExecute = nameof(CanSendSms))]
        private void SendSms()
        {
            // The local copy keeps the dialog on the summary that existed when the command
            // started, even if a reload later replaces _summary.
            var summary = _summary;
            if (summary == null)
            {
                _toastService?.ShowInfo("No results available to send.", 3);
                return;
            }

            if (SmsEligibleCount == 0)
            {
                _toastService?.ShowInfo("No candidates have phone numbers for SMS.", 3);
                return;
            }

            // Shows the dialog on the UI thread. If there is no current Application, nothing
            // opens.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                var viewModel = new TestResultBulkSmsViewModel(summary, _unitOfWork, _toastService);
                // The dialog view model builds its own recipient list, which can be empty even
                // when SmsEligibleCount is positive, so the count is checked again.
                if (viewModel.Recipients.Count == 0)
                {
                    _toastService?.ShowInfo("No candidates have valid phone numbers.", 3);
                    return;
                }

                var dialog = new TestResultBulkSmsDialog(viewModel)
                {
                    Owner = Application.Current?.MainWindow,
                };

                // ShowDialog blocks until the dialog view model asks to close.
                viewModel.RequestClose += (_, _) => dialog.Close();
                dialog.ShowDialog();
            });
        }

        private bool CanSendEmail()
        {
            return !IsLoading && _summary != null && EmailEligibleCount > 0;
        }

        [RelayCommand(CanExecute = nameof(CanSendEmail))]
        private void SendEmail()
        {
            var summary = _summary;
            if (summary == null)
            {
                _toastService?.ShowInfo("No results available to send.", 3);
                return;
            }

            if (EmailEligibleCount == 0)
            {
                _toastService?.ShowInfo("No candidates have email addresses.", 3);
                return;
            }

            Application.Current?.Dispatcher?.Invoke(() =>
            {
                // Unlike the SMS dialog, this view model gets no unit of work.
                var viewModel = new TestResultBulkEmailViewModel(summary, _toastService);
                if (viewModel.Recipients.Count == 0)
                {
                    _toastService?.ShowInfo("No candidates have valid email addresses.", 3);
                    return;
                }

                var dialog = new TestResultBulkEmailDialog(viewModel)
                {
                    Owner = Application.Current?.MainWindow,
                };

                viewModel.RequestClose += (_, _) => dialog.Close();
                dialog.ShowDialog();
            });
        }

        private bool CanGradeCandidate(CandidateResultViewModel? candidate)
        {
            // Enabled only for a candidate who has short-answer questions and still has marks
            // pending.
            return !IsLoading && candidate?.HasShortAnswer == true && candidate.RequiresManualGrading;
        }

        [RelayCommand(CanExecute = nameof(CanGradeCandidate))]
        private async Task GradeCandidateAsync(CandidateResultViewModel? candidate)
        {
            if (candidate == null)
            {
                return;
            }

            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection not available.", 5);
                return;
            }

            // Set inside the RequestClose handler. ShowDialog blocks inside the dispatcher call,
            // so the flag is final once InvokeAsync completes.
            var shouldReload = false;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Passes the exam totals from the last exam load. They stay zero if the exam never
                // loaded.
                var viewModel = new ManualGradingViewModel(
                    _unitOfWork,
                    _toastService,
                    ExamId,
                    candidate.ExamSessionId,
                    ExamTitle,
                    candidate.CandidateName,
                    candidate.RegistrationNumber,
                    _examTotalMarks,
                    _examPassingScore);

                var window = new ManualGradingWindow(viewModel)
                {
                    Owner = Application.Current?.MainWindow
                };

                viewModel.RequestClose += (_, result) =>
                {
                    // Only an explicit true result triggers a reload. If RequestClose fires more
                    // than once, the last result wins.
                    shouldReload = result == true;
                };

                window.ShowDialog();
            });

            if (shouldReload)
            {
                await LoadDataAsync(includeExamDetails: false);
            }
        }

        private async Task LoadDataAsync(bool includeExamDetails)
        {
            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection not available.", 5);
                return;
            }

            try
            {
                // Raising IsLoading runs OnIsLoadingChanged, which disables every command until
                // the finally block clears it.
                IsLoading = true;

                var context = _unitOfWork.Context;

                if (includeExamDetails || !_examLoaded)
                {
                    // Questions are included so the total-marks fallback below can add up their
                    // marks.
                    _examDetails = await context.Exams
                        .AsNoTracking()
                        .Include(e => e.Questions)
                        .FirstOrDefaultAsync(e => e.Id == ExamId);

                    if (_examDetails == null)
                    {
                        _toastService?.ShowError("Test not found.", 5);
                        // Returning here still runs the finally block, and the candidate data from
                        // the previous load stays in place.
                        return;
                    }

                    ExamTitle = _examDetails.Title;
                    ExamDescription = _examDetails.Description ?? string.Empty;
                    // The total is always positive. With TotalMarks 0 and questions worth 2, 3 and
                    // 5, it becomes 10. If every question is worth 0 and there are 4 questions, it
                    // becomes 4. With no questions, it becomes 1.
                    var totalMarks = _examDetails.TotalMarks;
                    if (totalMarks <= 0)
                    {
                        totalMarks = _examDetails.Questions.Sum(q => q.Marks);
                    }

                    if (totalMarks <= 0)
                    {
                        totalMarks = Math.Max(1, _examDetails.Questions.Count);
                    }

                    _examTotalMarks = totalMarks;
                    _examPassingScore = _examDetails.PassingScore;
                    _examLoaded = true;
                }

                // Runs on every load, whether or not the exam row was re-read.
                await LoadCandidateDataAsync(context);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError("Failed to load test results: " + ex.Message, 5);
            }
            finally
            {
                IsLoading = false;
                RefreshCommand.NotifyCanExecuteChanged();
                ExportCommand.NotifyCanExecuteChanged();
                SendSmsCommand.NotifyCanExecuteChanged();
                SendEmailCommand.NotifyCanExecuteChanged();
            }
        }

        private async Task LoadCandidateDataAsync(DbContext context)
        {
            // Both lists are emptied before querying, so a failed query leaves them empty while
            // _summary keeps its previous value.
            Candidates.Clear();
            _allCandidates.Clear();

            // Only completed, submitted, graded and terminated sessions count as results. They are
            // ordered newest first, using the same time fallback as the loop below.
            var sessions = await context.Set<ExamSession>()
                .AsNoTracking()
                .Include(s => s.Student)
                .Where(s => s.ExamId == ExamId && (s.Status == ExamSessionStatus.Completed || s.Status == ExamSessionStatus.Submitted || s.Status == ExamSessionStatus.Graded || s.Status == ExamSessionStatus.Terminated))
                .OrderByDescending(s => s.SubmittedTime ?? s.EndTime ?? s.StartTime)
                .ToListAsync();

            var sessionIds = sessions.Select(s => s.Id).ToList();

            // EF Core turns the Contains over the id list into an IN filter, so answers for all
            // sessions load in one query.
            var answers = await context.Set<Answer>()
                .AsNoTracking()
                .Include(a => a.Question)
                .Where(a => sessionIds.Contains(a.ExamSessionId))
                .ToListAsync();

            // Sessions with no answers are absent from this dictionary and get an empty list in
            // the loop.
            var answersBySession = answers
                .GroupBy(a => a.ExamSessionId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var displayIndex = 1;
            var hasShortAnswerQuestions = false;
            var manualGradingPending = 0;
            DateTime? lastSubmissionUtc = null;

            foreach (var session in sessions)
            {
                var sessionAnswers = answersBySession.TryGetValue(session.Id, out var list)
                    ? list
                    : new List<Answer>();

                var shortAnswers = sessionAnswers.Where(a => a.Question is { Type: QuestionType.ShortAnswer }).ToList();
                var hasShort = shortAnswers.Any();
                hasShortAnswerQuestions |= hasShort;
                // A Graded session never counts as pending. Otherwise, a short answer on a
                // question worth 5 marks is pending at 3 marks and cleared at 5. Questions worth 0
                // marks never count.
                var shortPendingCount = session.Status == ExamSessionStatus.Graded ? 0 : shortAnswers.Count(a => (a.Question?.Marks ?? 0) > 0 && a.MarksObtained < (a.Question?.Marks ?? 0));
                manualGradingPending += shortPendingCount;

                var student = session.Student;
                // Submission time falls back to EndTime and then StartTime, so it is never null.
                var submissionTimeUtc = session.SubmittedTime ?? session.EndTime ?? session.StartTime;

                if (!lastSubmissionUtc.HasValue || submissionTimeUtc > lastSubmissionUtc)
                {
                    lastSubmissionUtc = submissionTimeUtc;
                }

                // The session's own positive total wins, then the exam total, then the sum of the
                // answered questions' marks with a floor of 1.
                var totalMarks = session.TotalMarks is > 0
                    ? session.TotalMarks.Value
                    : (_examTotalMarks > 0
                        ? _examTotalMarks
                        : Math.Max(sessionAnswers.Sum(a => a.Question?.Marks ?? 0), 1));

                // A stored session score overrides the sum of marks obtained per answer.
                var score = session.Score ?? sessionAnswers.Sum(a => a.MarksObtained);

                // Rounded to two places, so 37 of 50 gives 74 and 2 of 3 gives 66.67.
                var percentage = totalMarks > 0 ? Math.Round(score * 100.0 / totalMarks, 2) : 0;

                // Without a stored value, 42 minutes 40 seconds between start and submission
                // rounds to 43. A negative gap from out-of-order times is clamped to 0.
                var timeTakenMinutes = session.TimeSpentMinutes ?? (int)Math.Round((submissionTimeUtc - session.StartTime).TotalMinutes);
                if (timeTakenMinutes < 0)
                {
                    timeTakenMinutes = 0;
                }

                var candidateResult = new CandidateResultViewModel
                {
                    ExamSessionId = session.Id,
                    StudentId = session.StudentId,
                    ExamId = session.ExamId,
                    ExamTitle = ExamTitle,
                    CandidateName = student?.FullName ?? "Unknown Candidate",
                    RegistrationNumber = student?.RegistrationNumber ?? student?.Username ?? "-",
                    Score = score,
                    TotalMarks = totalMarks,
                    Percentage = percentage,
                    QuestionCount = sessionAnswers.Count,
                    CorrectAnswers = sessionAnswers.Count(a => a.IsCorrect),
                    TotalAnswers = sessionAnswers.Count,
                    SubmissionTimeUtc = submissionTimeUtc,
                    TimeTaken = TimeSpan.FromMinutes(timeTakenMinutes),
                    Phone = student?.Phone,
                    Email = student?.Email,
                    SeatNumber = student?.SeatNumber,
                    DisplayIndex = displayIndex++,
                    HasShortAnswer = hasShort,
                    RequiresManualGrading = shortPendingCount > 0,
                    ShortAnswerPendingCount = shortPendingCount
                };

                _allCandidates.Add(candidateResult);
            }

            // The summary's candidate list is a newly ordered list of the same instances held in
            // _allCandidates.
            _summary = new TestResultSummaryViewModel
            {
                ExamId = ExamId,
                ExamTitle = ExamTitle,
                TotalSubmissions = _allCandidates.Count,
                AveragePercentage = _allCandidates.Count > 0
                    ? Math.Round(_allCandidates.Average(c => c.Percentage), 2)
                    : 0,
                LastSubmissionUtc = lastSubmissionUtc,
                Candidates = _allCandidates
                    .OrderByDescending(c => c.SubmissionTimeUtc)
                    .ToList()
            };

            // Gives each candidate a back-reference to the summary built for this load.
            foreach (var candidate in _allCandidates)
            {
                candidate.ParentSummary = _summary;
            }

            TotalSubmissions = _allCandidates.Count;
            AveragePercentage = _summary.AveragePercentage;
            ManualGradingPendingCount = manualGradingPending;
            HasShortAnswerQuestions = hasShortAnswerQuestions;
            SmsEligibleCount = _allCandidates.Count(c => c.HasPhone);
            EmailEligibleCount = _allCandidates.Count(c => c.HasEmail);
            IsSummaryVisible = _allCandidates.Count > 0;
            IsEmptyStateVisible = _allCandidates.Count == 0;

            // Rebuilds the visible list with whatever search text is current, including text typed
            // during the load.
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            IEnumerable<CandidateResultViewModel> filtered = _allCandidates;

            // Case-insensitive substring match on the trimmed term against name, registration or
            // seat. For example, " ab12 " matches "AB123".
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var term = SearchText.Trim().ToLowerInvariant();
                filtered = filtered.Where(c =>
                    (!string.IsNullOrWhiteSpace(c.CandidateName) && c.CandidateName.ToLowerInvariant().Contains(term)) ||
                    (!string.IsNullOrWhiteSpace(c.RegistrationNumber) && c.RegistrationNumber.ToLowerInvariant().Contains(term)) ||
                    (!string.IsNullOrWhiteSpace(c.SeatNumber) && c.SeatNumber.ToLowerInvariant().Contains(term)));
            }

            // The get-only bound collection is cleared and refilled rather than replaced.
            Candidates.Clear();
            foreach (var candidate in filtered)
            {
                Candidates.Add(candidate);
            }

            FilteredCount = Candidates.Count;

            // Grading availability depends on the visible candidates, so the command is
            // re-evaluated after each rebuild.
            GradeCandidateCommand.NotifyCanExecuteChanged();
        }

        private static string SafeFileName(string value)
        {
            // Each character the platform forbids in file names becomes an underscore.
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalid, '_');
            }

            return value;
        }

        private static string Quote(string value)
        {
            // Doubles embedded quotes and wraps the value. He said "hi" becomes "He said ""hi""",
            // and null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        partial void OnExamTitleChanged(string value)
        {
            // WindowTitle is derived from ExamTitle and has to be raised by hand.
            OnPropertyChanged(nameof(WindowTitle));
        }

        partial void OnIsLoadingChanged(bool value)
        {
            // Every CanExecute here checks IsLoading, so all commands are re-queried on each
            // change.
            RefreshCommand.NotifyCanExecuteChanged();
            ExportCommand.NotifyCanExecuteChanged();
            SendSmsCommand.NotifyCanExecuteChanged();
            SendEmailCommand.NotifyCanExecuteChanged();
            GradeCandidateCommand.NotifyCanExecuteChanged();
        }

        partial void OnSearchTextChanged(string value)
        {
            // Skipped while loading because the load ends with ApplyFilters, which picks up the
            // new text.
            if (!IsLoading)
            {
                ApplyFilters();
            }
        }

        partial void OnManualGradingPendingCountChanged(int value)
        {
            // HasManualGradingPending is derived from this count and has to be raised by hand.
            OnPropertyChanged(nameof(HasManualGradingPending));
        }
    }
}
