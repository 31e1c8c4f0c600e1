/*
 * Loads one exam session's essay answers so a grader can set marks per question, keeps a live
 * total and percentage as marks change, and writes the results back to the session.
 * InitializeAsync must run first. It reads the session and all its answers, wraps each essay
 * answer in a ManualGradingQuestionViewModel, and stores the sum of the other answers' marks as a
 * fixed base score. Each change to a question's MarksAwarded recomputes CurrentScore, which in
 * turn recomputes CurrentPercentage. RequestClose signals the outcome: true only after a
 * successful save, false for cancel, load failure or nothing to grade.
 */
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CBT.Admin.ViewModels
{
    /// <summary>
    /// Represents an individual subjective question that requires manual grading.
    /// </summary>
    public partial class ManualGradingQuestionViewModel : ObservableObject
    {
        /// <summary>
        /// MarksAwarded is the only observable value on a question, and the parent view model
        /// listens for its changes to keep CurrentScore up to date.
        /// </summary>
        [ObservableProperty]
        private int _marksAwarded;

        public int AnswerId { get; init; }
        public string QuestionText { get; init; } = string.Empty;
        public string CandidateAnswer { get; init; } = string.Empty;
        public int MaxMarks { get; init; }
        /// <summary>
        /// OriginalMarks holds the mark stored when the question loaded and feeds InitialScore, so
        /// the starting total stays available after edits.
        /// </summary>
        public int OriginalMarks { get; init; }
    }

    /// <summary>
    /// ViewModel responsible for loading a candidate's subjective answers and
    /// applying manual scores for essay questions.
    /// </summary>
    public partial class ManualGradingViewModel : ObservableObject
    {
        private readonly IUnitOfWork? _unitOfWork;
        private readonly IToastService? _toastService;
        private readonly int _examId;
        private readonly int _examSessionId;
        private readonly string _examTitle;
        private readonly int _examTotalMarks;
        private readonly int _passingScore;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _isSaving;

        [ObservableProperty]
        private string _candidateName;

        [ObservableProperty]
        private string _registrationNumber = string.Empty;

        [ObservableProperty]
        private int _initialScore;

        [ObservableProperty]
        private int _currentScore;

        [ObservableProperty]
        private decimal _currentPercentage;

        [ObservableProperty]
        private int _totalMarksAvailable;

        [ObservableProperty]
        private bool _hasQuestions;

        public string ExamTitle => _examTitle;

        public ObservableCollection<ManualGradingQuestionViewModel> Questions { get; } = new();

        public event EventHandler<bool?>? RequestClose;

        /// <summary>
        /// Sum of marks from every answer that is not an essay, set once in InitializeAsync; each
        /// CurrentScore recompute adds the essay marks to it, and it stays zero if loading stops
        /// early.
        /// </summary>
        private int _baseScore;

        public ManualGradingViewModel(
            IUnitOfWork? unitOfWork,
            IToastService? toastService,
            int examId,
            int examSessionId,
            string examTitle,
            string candidateName,
            string registrationNumber,
            int examTotalMarks,
            int passingScore)
        {
            _unitOfWork = unitOfWork;
            _toastService = toastService;
            _examId = examId;
            _examSessionId = examSessionId;
            _examTitle = examTitle;
            _candidateName = candidateName;
            _registrationNumber = registrationNumber;
            _examTotalMarks = examTotalMarks;
            _passingScore = passingScore;
        }

        /// <summary>
        /// Closes the dialog with false when there is no unit of work, no matching session, no
        /// essay answers, or any exception during loading.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection not available.", 5);
                RequestClose?.Invoke(this, false);
                return;
            }

            try
            {
                IsLoading = true;

                var context = _unitOfWork.Context;

                var session = await context.ExamSessions
                    .AsNoTracking()
                    .Include(s => s.Student)
                    .FirstOrDefaultAsync(s => s.Id == _examSessionId);

                if (session == null)
                {
                    _toastService?.ShowError("Exam session not found.", 5);
                    RequestClose?.Invoke(this, false);
                    return;
                }

                // The loaded student's details replace the constructor values only when the
                // navigation property and the field are not null.
                CandidateName = session.Student?.FullName ?? CandidateName;
                RegistrationNumber = session.Student?.RegistrationNumber ?? RegistrationNumber;

                // Answers are ordered by the question's OrderIndex, so Questions shows essays in
                // exam order.
                var answers = await context.Answers
                    .AsNoTracking()
                    .Where(a => a.ExamSessionId == _examSessionId)
                    .Include(a => a.Question)
                    .OrderBy(a => a.Question.OrderIndex)
                    .ToListAsync();

                // Only essay answers are gradable here; answers with no loaded question fall into
                // the base score instead.
                var manualAnswers = answers
                    .Where(a => a.Question != null && a.Question.Type == QuestionType.Essay)
                    .ToList();

                if (!manualAnswers.Any())
                {
                    _toastService?.ShowInfo("There are no manually graded questions for this candidate.", 3);
                    RequestClose?.Invoke(this, false);
                    return;
                }

                Questions.Clear();
                foreach (var answer in manualAnswers)
                {
                    var vm = new ManualGradingQuestionViewModel
                    {
                        AnswerId = answer.Id,
                        QuestionText = answer.Question?.QuestionText ?? "(Question text not available)",
                        CandidateAnswer = string.IsNullOrWhiteSpace(answer.TextAnswer)
                            ? "(No response provided)"
                            : answer.TextAnswer!,
                        MaxMarks = answer.Question?.Marks ?? 0,
                        MarksAwarded = answer.MarksObtained,
                        OriginalMarks = answer.MarksObtained
                    };

                    vm.PropertyChanged += QuestionViewModelOnPropertyChanged;
                    Questions.Add(vm);
                }

                // Compute base score from automatically graded questions
                _baseScore = answers
                    .Where(a => a.Question == null || a.Question.Type != QuestionType.Essay)
                    .Sum(a => a.MarksObtained);

                // Session total wins if positive, then exam total if positive, else the sum of
                // question marks; e.g. session null, exam 0, questions worth 5 and 10 gives 15.
                var totalAvailable = (session.TotalMarks.HasValue && session.TotalMarks.Value > 0)
                    ? session.TotalMarks.Value
                    : (_examTotalMarks > 0
                        ? _examTotalMarks
                        : answers.Sum(a => a.Question?.Marks ?? 0));

                // Clamped to at least 1 so the percentage division can never be by zero; a
                // computed 0 becomes 1.
                TotalMarksAvailable = Math.Max(totalAvailable, 1);
                // Example: base 30 and essays originally marked 4 and 0 give InitialScore 34.
                InitialScore = _baseScore + Questions.Sum(q => q.OriginalMarks);
                CurrentScore = _baseScore + Questions.Sum(q => q.MarksAwarded);
                HasQuestions = Questions.Count > 0;
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Failed to load manual grading information: {ex.Message}", 5);
                RequestClose?.Invoke(this, false);
            }
            finally
            {
                // The finally block also runs on the early returns inside try, so the percentage
                // is recalculated and IsLoading cleared on every path.
                UpdatePercentage();
                IsLoading = false;
            }
        }

        /// <summary>
        /// Filters change notifications to MarksAwarded only and re-sums all questions rather than
        /// applying a delta.
        /// </summary>
        private void QuestionViewModelOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(ManualGradingQuestionViewModel.MarksAwarded), StringComparison.Ordinal))
            {
                CurrentScore = _baseScore + Questions.Sum(q => q.MarksAwarded);
            }
        }

        /// <summary>
        /// Hook generated by the toolkit for the CurrentScore property, keeping the percentage in
        /// step with every score change.
        /// </summary>
        partial void OnCurrentScoreChanged(int value)
        {
            UpdatePercentage();
        }

        partial void OnTotalMarksAvailableChanged(int value)
        {
            UpdatePercentage();
        }

        private void UpdatePercentage()
        {
            // Rounded to two decimals; 34 of 50 gives 68.00 and 2 of 3 gives 66.67.
            CurrentPercentage = TotalMarksAvailable > 0
                ? Math.Round(CurrentScore * 100m / TotalMarksAvailable, 2)
                : 0m;
        }

        /// <summary>
        /// Setting MarksAwarded raises its change notification, so the total updates without
        /// further calls here.
        /// </summary>
        [RelayCommand]
        private void AwardFullMarks(ManualGradingQuestionViewModel question)
        {
            if (question == null)
                return;

            question.MarksAwarded = question.MaxMarks;
        }

        [RelayCommand]
        private void AwardZeroMarks(ManualGradingQuestionViewModel question)
        {
            if (question == null)
                return;

            question.MarksAwarded = 0;
        }

        [RelayCommand]
        private void Close()
        {
            RequestClose?.Invoke(this, false);
        }

        /// <summary>
        /// Persists the grader's marks and updated session totals in a single save.
        /// </summary>
        [RelayCommand]
        private async Task SaveAsync()
        {
            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection not available.", 5);
                return;
            }

            try
            {
                IsSaving = true;

                // Ensure every value lies between zero and the maximum for its question
                foreach (var question in Questions)
                {
                    // Validation runs before any entity is touched, so one out-of-range mark stops
                    // the whole save with nothing changed.
                    if (question.MarksAwarded < 0 || question.MarksAwarded > question.MaxMarks)
                    {
                        _toastService?.ShowWarning($"Marks for \"{question.QuestionText}\" must be between 0 and {question.MaxMarks}.", 4);
                        return;
                    }
                }

                // Update tracked entities
                foreach (var question in Questions)
                {
                    // An answer that cannot be found is skipped, and the session totals are still
                    // written.
                    var answer = await _unitOfWork.Answers.FindTrackedAsync(a => a.Id == question.AnswerId);
                    if (answer == null)
                        continue;

                    answer.MarksObtained = question.MarksAwarded;
                    // Counts as correct only at full marks; with MaxMarks 10, 7 gives false and 10
                    // gives true, while a zero-mark question counts any positive mark.
                    if (question.MaxMarks > 0)
                    {
                        answer.IsCorrect = question.MarksAwarded >= question.MaxMarks;
                    }
                    else
                    {
                        answer.IsCorrect = question.MarksAwarded > 0;
                    }
                }

                var session = await _unitOfWork.ExamSessions.FindTrackedAsync(s => s.Id == _examSessionId);
                if (session != null)
                {
                    // CurrentScore already includes the base score from the other answers, so it
                    // replaces the session score as a whole.
                    session.Score = CurrentScore;
                    session.TotalMarks = TotalMarksAvailable;
                    session.Percentage = TotalMarksAvailable > 0
                        ? Math.Round(CurrentScore * 100m / TotalMarksAvailable, 2)
                        : session.Percentage;
                    // Pass is judged on raw marks, not percentage; with a passing score of 40, a
                    // score of 39 fails.
                    session.IsPassed = CurrentScore >= _passingScore;
                    session.Status = ExamSessionStatus.Graded;
                }

                // Answer and session changes are committed together; if this throws, the error
                // toast shows and the dialog stays open without RequestClose being raised.
                await _unitOfWork.SaveChangesAsync();

                _toastService?.ShowSuccess("Manual grading saved successfully.", 3);
                RequestClose?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Failed to save manual grading: {ex.Message}", 5);
            }
            finally
            {
                IsSaving = false;
            }
        }
    }
}
