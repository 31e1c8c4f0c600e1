/*
 * Shows one test's candidate results ranked by percentage, lets the user tick which candidates to
 * include, and exports the ticked ones to a CSV file. TestResultDetailViewModel wraps each
 * candidate of the summary in a CandidateResultDetailViewModel and listens to each row's selection
 * changes. This keeps a "select all" flag and the individual ticks in step in both directions. The
 * export command reads the current selection, asks for a path, builds the CSV in memory and writes
 * it in one call, reporting the outcome through the optional toast service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;

namespace CBT.Admin.ViewModels
{
    public partial class TestResultDetailViewModel : ObservableObject
    {
        /// <summary>
        /// Optional, and every use goes through ?., so with no service the export runs without any
        /// user messages.
        /// </summary>
        private readonly IToastService? _toastService;

        public TestResultDetailViewModel(TestResultSummaryViewModel summary, IToastService? toastService = null)
        {
            Summary = summary ?? throw new ArgumentNullException(nameof(summary));
            _toastService = toastService;

            // Ranks are 1-based and follow descending percentage, so rows at 92%, 75% and 60% get
            // 1, 2 and 3; ties keep their summary order because OrderByDescending is stable.
            int index = 1;
            foreach (var candidate in summary.Candidates.OrderByDescending(c => c.Percentage))
            {
                var detail = new CandidateResultDetailViewModel(index++, candidate);
                // This subscription is what updates SelectAll whenever any row's tick changes.
                detail.PropertyChanged += CandidateOnPropertyChanged;
                Candidates.Add(detail);
            }
        }

        public TestResultSummaryViewModel Summary { get; }

        /// <summary>
        /// Rebuilt from the current ticks on every access, so it never holds a stale list.
        /// </summary>
        public IReadOnlyList<CandidateResultDetailViewModel> SelectedCandidates =>
            Candidates.Where(c => c.IsSelected).ToList();

        public ObservableCollection<CandidateResultDetailViewModel> Candidates { get; } =
            new ObservableCollection<CandidateResultDetailViewModel>();

        [ObservableProperty]
        private bool _selectAll = true;

        partial void OnSelectAllChanged(bool value)
        {
            // Unticking one candidate clears "select all" without unticking the rest
            if (!value && Candidates.Any(c => !c.IsSelected))
                return;

            // Setting rows true can briefly flip SelectAll to false. With rows A and B unticked,
            // ticking A finds B unticked and clears SelectAll, and that nested call returns early.
            // Ticking B then makes all rows ticked, so SelectAll ends true.
            foreach (var candidate in Candidates)
            {
                candidate.IsSelected = value;
            }
        }

        private void CandidateOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, nameof(CandidateResultDetailViewModel.IsSelected), StringComparison.Ordinal))
            {
                return;
            }

            // The inner checks avoid reassigning SelectAll to the value it already has.
            if (Candidates.All(c => c.IsSelected))
            {
                if (!SelectAll)
                {
                    SelectAll = true;
                }
            }
            else if (SelectAll)
            {
                SelectAll = false;
            }
        }

        /// <summary>
        /// A null candidate is ignored. The row's own PropertyChanged already syncs SelectAll
        /// through the handler, and the generated setter skips the assignments below when the value
        /// is unchanged.
        /// </summary>
        public void ToggleSelection(CandidateResultDetailViewModel candidate)
        {
            if (candidate is null)
            {
                return;
            }

            candidate.IsSelected = !candidate.IsSelected;

            if (!candidate.IsSelected)
            {
                SelectAll = false;
            }
            else if (Candidates.All(c => c.IsSelected))
            {
                SelectAll = true;
            }
        }

        [ObservableProperty]
        private bool _isExporting;

        /// <summary>
        /// The attribute generates ExportSelectedCommand to run this method.
        /// </summary>
        [RelayCommand]
        private async Task ExportSelectedAsync()
        {
            // An empty selection shows a hint and stops before any dialog opens.
            if (SelectedCandidates.Count == 0)
            {
                _toastService?.ShowInfo("Select at least one candidate to export.", 3);
                return;
            }

            // The default name is the sanitized exam title plus a local timestamp down to the
            // second.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"{SafeFileName(Summary.ExamTitle)}_Candidates_{DateTime.Now:yyyyMMddHHmmss}.csv"
            };

            // ShowDialog returns bool?, and both false and null are treated as a cancel.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The finally block clears this flag even when building or writing fails.
                IsExporting = true;
                var csv = new StringBuilder();
                csv.AppendLine("Candidate,Registration,Score,Total Marks,Percentage,Submission Time,Time Taken,Phone,Email,Seat No,Correct Answers,Total Answers");

                foreach (var candidate in SelectedCandidates)
                {
                    var entry = candidate.Candidate;
                    // Fields must stay in the header's order, twelve per row. Text goes through
                    // Quote, while numbers stay unquoted. The percentage uses two decimals and the
                    // invariant culture, so 87.5 becomes 87.50.
                    csv.AppendLine(string.Join(",", new[]
                    {
                        Quote(entry.CandidateName),
                        Quote(entry.RegistrationNumber),
                        entry.Score.ToString(),
                        entry.TotalMarks.ToString(),
                        entry.Percentage.ToString("F2", CultureInfo.InvariantCulture),
                        Quote(entry.SubmissionTimeLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
                        Quote(entry.TimeTakenDisplay),
                        Quote(entry.Phone ?? string.Empty),
                        Quote(entry.Email ?? string.Empty),
                        Quote(entry.SeatNumber ?? string.Empty),
                        entry.CorrectAnswers.ToString(),
                        entry.TotalAnswers.ToString()
                    }));
                }

                // The file is written as UTF-8 with a byte order mark.
                await File.WriteAllTextAsync(dialog.FileName, csv.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                _toastService?.ShowSuccess("Candidate results exported successfully.", 3);
            }
            catch (Exception ex)
            {
                // Any failure ends here, and its message is shown to the user without being
                // rethrown.
                _toastService?.ShowError($"Failed to export candidate results: {ex.Message}", 5);
            }
            finally
            {
                IsExporting = false;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and doubles any inner quote, so She said "hi" becomes
        /// "She said ""hi""". A null value becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore, so on
        /// Windows "Unit 1: Basics" becomes "Unit 1_ Basics".
        /// </summary>
        private static string SafeFileName(string value)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalid, '_');
            }

            return value;
        }
    }

    public partial class CandidateResultDetailViewModel : ObservableObject
    {
        /// <summary>
        /// Wraps one candidate with its rank and a selection tick that starts true, matching
        /// SelectAll's initial value.
        /// </summary>
        public CandidateResultDetailViewModel(int displayIndex, CandidateResultViewModel candidate)
        {
            DisplayIndex = displayIndex;
            Candidate = candidate;
        }

        public int DisplayIndex { get; }
        public CandidateResultViewModel Candidate { get; }

        [ObservableProperty]
        private bool _isSelected = true;

        public string CandidateName => Candidate.CandidateName;
        public string RegistrationNumber => Candidate.RegistrationNumber;
        /// <summary>
        /// Score 45 and TotalMarks 50 give "45/50".
        /// </summary>
        public string ScoreDisplay => $"{Candidate.Score}/{Candidate.TotalMarks}";
        /// <summary>
        /// A percentage of 87.5 gives "87.50%" in the current culture.
        /// </summary>
        public string PercentageDisplay => $"{Candidate.Percentage:F2}%";
        /// <summary>
        /// Uses a 12-hour clock with an AM/PM marker.
        /// </summary>
        public string SubmissionDisplay => Candidate.SubmissionTimeLocal.ToString("dd MMM yyyy • hh:mm tt");
        public string TimeTakenDisplay => Candidate.TimeTakenDisplay;
        public string Phone => Candidate.PhoneDisplay;
        public string Email => Candidate.EmailDisplay;
        public string SeatNumber => Candidate.SeatNumberDisplay;
        public int CorrectAnswers => Candidate.CorrectAnswers;
        public int TotalAnswers => Candidate.TotalAnswers;
    }
}
