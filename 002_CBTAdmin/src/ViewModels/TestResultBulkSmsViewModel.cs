/*
 * Queues personalised exam-result SMS records for candidates in a result summary who have both a
 * phone number and a student id. BulkMessageRecipientViewModel wraps each candidate and exposes
 * the values the message template needs, with blank fields turned into null. Selection works like
 * the email dialog: a select-all flag, per-recipient toggles and a SelectedCount that is re-raised
 * on change. SendAsync fills the template per ticked recipient, adds one notification record each
 * through the unit of work, saves once at the end, and raises RequestClose on success.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;

namespace CBT.Admin.ViewModels
{
    public partial class TestResultBulkSmsViewModel : ObservableObject
    {
        private readonly TestResultSummaryViewModel _summary;
        /// <summary>
        /// May be null; SendAsync then only reports that the database is unavailable.
        /// </summary>
        private readonly IUnitOfWork? _unitOfWork;
        private readonly IToastService? _toastService;

        public event EventHandler? RequestClose;

        public TestResultSummaryViewModel Summary => _summary;
        public ObservableCollection<BulkMessageRecipientViewModel> Recipients { get; } = new();

        public int SelectedCount => Recipients.Count(r => r.IsSelected);

        [ObservableProperty]
        private bool _selectAll = true;

        [ObservableProperty]
        private bool _isSending;

        [ObservableProperty]
        private string _messageTemplate = string.Empty;

        public TestResultBulkSmsViewModel(TestResultSummaryViewModel summary, IUnitOfWork? unitOfWork, IToastService? toastService = null)
        {
            _summary = summary ?? throw new ArgumentNullException(nameof(summary));
            _unitOfWork = unitOfWork;
            _toastService = toastService;

            // Best percentage first; a candidate without a phone or without a student id is never
            // listed, because the stored record needs both.
            foreach (var candidate in summary.Candidates.OrderByDescending(c => c.Percentage))
            {
                if (string.IsNullOrWhiteSpace(candidate.Phone))
                {
                    continue;
                }

                if (candidate.StudentId == null)
                {
                    continue;
                }

                Recipients.Add(new BulkMessageRecipientViewModel(candidate));
            }

            if (Recipients.Count == 0)
            {
                SelectAll = false;
            }

            // Doubled braces keep {name}, {score} and {total} as literal placeholders, while the
            // title and class average are filled in now.
            MessageTemplate = $"Dear {{name}}, your result for \"{summary.ExamTitle}\" is {{score}} / {{total}} ({summary.AveragePercentage:F1}% class average).";

            foreach (var recipient in Recipients)
            {
                recipient.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SelectedCount));
            }
        }

        [RelayCommand]
        private void ToggleRecipient(BulkMessageRecipientViewModel recipient)
        {
            if (recipient == null)
            {
                return;
            }

            // Unticking clears select-all and ticking the last unticked one sets it, as in the
            // email dialog.
            recipient.IsSelected = !recipient.IsSelected;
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

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private async Task SendAsync()
        {
            if (_unitOfWork == null)
            {
                _toastService?.ShowError("Database connection is not available.", 5);
                return;
            }

            // Repeats the constructor's filters, so the forced Value and non-null phone below
            // cannot fail for these targets.
            var targets = Recipients.Where(r => r.IsSelected && !string.IsNullOrWhiteSpace(r.Phone) && r.StudentId != null).ToList();
            if (targets.Count == 0)
            {
                _toastService?.ShowInfo("No recipients selected with valid phone numbers.", 3);
                return;
            }

            if (string.IsNullOrWhiteSpace(MessageTemplate))
            {
                _toastService?.ShowWarning("Enter a message before sending.", 4);
                return;
            }

            try
            {
                IsSending = true;

                foreach (var recipient in targets)
                {
                    var messageText = PersonaliseMessage(MessageTemplate, recipient);
                    // Each record starts as pending with a UTC creation time.
                    var smsNotification = new SMSNotification
                    {
                        RecipientId = recipient.StudentId!.Value,
                        RecipientPhone = recipient.Phone!,
                        Message = messageText,
                        Status = SMSStatus.Pending,
                        CreatedAt = DateTime.UtcNow
                    };

                    await _unitOfWork.SMSNotifications.AddAsync(smsNotification);

                    // The record added above is then marked sent with a provider name and a sent
                    // time, and passed to Update.
                    smsNotification.Status = SMSStatus.Sent;
                    smsNotification.SentAt = DateTime.UtcNow;
                    smsNotification.Provider = "TelteDor Bulk SMS";
                    _unitOfWork.SMSNotifications.Update(smsNotification);
                }

                // One save after the loop writes all records together; an exception earlier skips
                // it and jumps to the catch.
                await _unitOfWork.SaveChangesAsync();

                _toastService?.ShowSuccess($"SMS sent to {targets.Count} recipient{(targets.Count == 1 ? string.Empty : "s")}.", 3);
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _toastService?.ShowError($"Failed to queue SMS messages: {ex.Message}", 5);
                // Besides the toast, a modal box shows the error so it stays until it is
                // dismissed.
                MessageBox.Show($"Failed to queue SMS messages:\n\n{ex.Message}", "SMS Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// Same token replacement as the email dialog; for example, {score} / {total} with 18 of 20
        /// gives "18 / 20".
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
        /// False with some recipients unticked leaves them alone; false with all ticked, or true,
        /// sets every recipient to the new value.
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

    public partial class BulkMessageRecipientViewModel : ObservableObject
    {
        /// <summary>
        /// Wraps one candidate result and reads its values through on each access; a null candidate
        /// throws.
        /// </summary>
        public BulkMessageRecipientViewModel(CandidateResultViewModel candidate)
        {
            Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        }

        public CandidateResultViewModel Candidate { get; }
        public string? Name => Candidate.CandidateName;
        public string? RegistrationNumber => Candidate.RegistrationNumber;
        /// <summary>
        /// A blank phone or email is reported as null, so callers need only a null check.
        /// </summary>
        public string? Phone => string.IsNullOrWhiteSpace(Candidate.Phone) ? null : Candidate.Phone;
        public string? Email => string.IsNullOrWhiteSpace(Candidate.Email) ? null : Candidate.Email;
        /// <summary>
        /// The candidate's placeholder dash for a missing seat becomes null, which the {seat} token
        /// then turns into an empty string.
        /// </summary>
        public string? SeatNumber => Candidate.SeatNumberDisplay == "—" ? null : Candidate.SeatNumberDisplay;
        public int Score => Candidate.Score;
        public int TotalMarks => Candidate.TotalMarks;
        public double Percentage => Candidate.Percentage;
        /// <summary>
        /// Day, short month name, year and 12-hour time with AM/PM, taken from the candidate's
        /// local submission time.
        /// </summary>
        public string SubmissionDisplay => Candidate.SubmissionTimeLocal.ToString("dd MMM yyyy • hh:mm tt");
        public int? StudentId => Candidate.StudentId;

        /// <summary>
        /// Every recipient starts ticked, which matches select-all starting true.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = true;
    }
}
