/*
 * Builds plain-text email drafts of exam results for the candidates in a result summary who have
 * an email address. The constructor fills the recipient list, highest percentage first, and sets a
 * default subject and a body template with placeholders. Recipients are ticked individually or
 * through the select-all flag, and SelectedCount is re-raised whenever a recipient changes.
 * GenerateDraftsAsync fills the template for each ticked recipient, writes one .eml file per
 * person into a new timestamped folder, then opens that folder and raises RequestClose so the
 * hosting window can close.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;

namespace CBT.Admin.ViewModels
{
    public partial class TestResultBulkEmailViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the candidates and exam title; it is read in the constructor and again for the
        /// draft folder name.
        /// </summary>
        private readonly TestResultSummaryViewModel _summary;
        private readonly IToastService? _toastService;

        /// <summary>
        /// Raised on cancel and after drafts are written; the hosting view is expected to close in
        /// response.
        /// </summary>
        public event EventHandler? RequestClose;

        public TestResultSummaryViewModel Summary => _summary;
        public ObservableCollection<BulkMessageRecipientViewModel> Recipients { get; } = new();
        /// <summary>
        /// Computed on each read, so every change to a recipient's selection must be followed by a
        /// notification for this name.
        /// </summary>
        public int SelectedCount => Recipients.Count(r => r.IsSelected);

        [ObservableProperty]
        private bool _selectAll = true;

        [ObservableProperty]
        private bool _isGenerating;

        [ObservableProperty]
        private string _subject = string.Empty;

        [ObservableProperty]
        private string _bodyTemplate = string.Empty;

        /// <summary>
        /// A null summary throws; a missing toast service only means no feedback messages are
        /// shown.
        /// </summary>
        public TestResultBulkEmailViewModel(TestResultSummaryViewModel summary, IToastService? toastService = null)
        {
            _summary = summary ?? throw new ArgumentNullException(nameof(summary));
            _toastService = toastService;

            // Candidates are ordered best percentage first, and those with a blank email are left
            // out, so Recipients only holds people who can be mailed.
            foreach (var candidate in summary.Candidates.OrderByDescending(c => c.Percentage))
            {
                if (string.IsNullOrWhiteSpace(candidate.Email))
                {
                    continue;
                }

                Recipients.Add(new BulkMessageRecipientViewModel(candidate));
            }

            // With nobody to mail, select-all is shown unticked; OnSelectAllChanged then runs over
            // an empty list.
            if (Recipients.Count == 0)
            {
                SelectAll = false;
            }

            Subject = $"Exam Result: {summary.ExamTitle}";
            // The braced tokens are filled per recipient later, while the exam title and class
            // average are fixed now; a class average of 72.456 becomes "72.5".
            BodyTemplate =
                "Dear {name},\n\n" +
                $"Your result for \"{summary.ExamTitle}\" is {summary.AveragePercentage:F1}% class average.\n" +
                "• Score: {score} out of {total}\n" +
                "• Percentage: {percentage}%\n" +
                "• Submitted: {submitted}\n\n" +
                "Kind regards,\nTelteDor CBT";

            foreach (var recipient in Recipients)
            {
                // Any property change on a recipient, including IsSelected, re-raises
                // SelectedCount.
                recipient.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SelectedCount));
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private async Task GenerateDraftsAsync()
        {
            // The blank-email check repeats the constructor's filter, so targets is just the
            // ticked subset.
            var targets = Recipients.Where(r => r.IsSelected && !string.IsNullOrWhiteSpace(r.Email)).ToList();
            if (targets.Count == 0)
            {
                _toastService?.ShowInfo("No recipients selected with valid email addresses.", 3);
                return;
            }

            if (string.IsNullOrWhiteSpace(Subject))
            {
                _toastService?.ShowWarning("Enter an email subject before generating drafts.", 4);
                return;
            }

            if (string.IsNullOrWhiteSpace(BodyTemplate))
            {
                _toastService?.ShowWarning("Enter an email body before generating drafts.", 4);
                return;
            }

            try
            {
                // Set before any disk work and cleared in finally, so it resets on success and on
                // failure alike.
                IsGenerating = true;

                // Drafts go under the application folder; CreateDirectory leaves existing folders
                // as they are.
                var baseDir = Path.Combine(AppContext.BaseDirectory, "logs", "email-drafts");
                Directory.CreateDirectory(baseDir);

                // Invalid characters in the title become underscores, and the local time to the
                // second keeps each run in its own folder.
                var folderName = $"{SafeFileName(_summary.ExamTitle)}_{DateTime.Now:yyyyMMddHHmmss}";
                var targetFolder = Path.Combine(baseDir, folderName);
                Directory.CreateDirectory(targetFolder);

                foreach (var recipient in targets)
                {
                    var messageBody = PersonaliseMessage(BodyTemplate, recipient);
                    // File names are numbered from 1 in target order, falling back to the
                    // registration number and then the literal "recipient" when the name is null.
                    var filePath = Path.Combine(targetFolder, $"{targets.IndexOf(recipient) + 1}_" + SafeFileName(recipient.Name ?? recipient.RegistrationNumber ?? "recipient") + ".eml");

                    // Writes the headers, then a blank line and the body, which mail programs read
                    // as a draft message.
                    var content = new StringBuilder();
                    content.AppendLine($"Subject: {Subject}");
                    content.AppendLine($"To: {recipient.Email}");
                    content.AppendLine("MIME-Version: 1.0");
                    content.AppendLine("Content-Type: text/plain; charset=utf-8");
                    content.AppendLine();
                    content.AppendLine(messageBody);

                    await File.WriteAllTextAsync(filePath, content.ToString(), Encoding.UTF8);
                }

                _toastService?.ShowSuccess($"Generated {targets.Count} email draft(s).", 3);

                // Opening the folder happens after the success toast; a failure there is swallowed
                // and does not reach the catch below.
                TryOpenFolder(targetFolder);

                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Any error, including a partly written batch, shows a toast and keeps the dialog
                // open.
                _toastService?.ShowError($"Failed to generate email drafts: {ex.Message}", 5);
            }
            finally
            {
                IsGenerating = false;
            }
        }

        [RelayCommand]
        private void ToggleRecipient(BulkMessageRecipientViewModel recipient)
        {
            if (recipient == null)
            {
                return;
            }

            recipient.IsSelected = !recipient.IsSelected;
            // Unticking one recipient clears select-all; ticking the last unticked one sets it
            // again.
            if (!recipient.IsSelected)
            {
                SelectAll = false;
            }
            else if (Recipients.All(r => r.IsSelected))
            {
                SelectAll = true;
            }

            OnPropertyChanged(nameof(SelectedCount));
        }

        /// <summary>
        /// StringBuilder.Replace swaps every occurrence of each token; tokens not listed here stay
        /// in the text. A percentage of 87.5 becomes "87.50", and a missing name or seat becomes
        /// empty.
        /// </summary>
        private static string PersonaliseMessage(string template, BulkMessageRecipientViewModel recipient)
        {
            var result = new StringBuilder(template);
            result.Replace("{name}", recipient.Name ?? string.Empty);
            result.Replace("{registration}", recipient.RegistrationNumber ?? string.Empty);
            result.Replace("{score}", recipient.Score.ToString());
            result.Replace("{total}", recipient.TotalMarks.ToString());
            result.Replace("{percentage}", recipient.Percentage.ToString("F2"));
            result.Replace("{seat}", recipient.SeatNumber ?? string.Empty);
            result.Replace("{submitted}", recipient.SubmissionDisplay);
            return result.ToString();
        }

        /// <summary>
        /// Each character that is invalid in a file name on the current platform, such as a colon
        /// on Windows, becomes an underscore.
        /// </summary>
        private static string SafeFileName(string value)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }
            return value;
        }

        /// <summary>
        /// Asks Explorer to show the folder, quoting the path so spaces survive; any failure is
        /// ignored.
        /// </summary>
        private static void TryOpenFolder(string folder)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{folder}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
                // ignore folder open failures
            }
        }

        /// <summary>
        /// A false value with some recipients still unticked comes from ToggleRecipient, so only
        /// the flag changes; a false value with all ticked, or a true value, sets every recipient
        /// to match.
        /// </summary>
        partial void OnSelectAllChanged(bool value)
        {
            // Unticking one recipient clears "select all" without unticking the rest
            if (!value && Recipients.Any(c => !c.IsSelected))
                return;

            foreach (var recipient in Recipients)
            {
                recipient.IsSelected = value;
            }

            OnPropertyChanged(nameof(SelectedCount));
        }
    }
}
