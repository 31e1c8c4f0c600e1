/*
 * Holds one student's accreditation row for binding. Identity and contact fields are fixed when
 * the row is built from a User, while accreditation state, verification details, notes and the
 * saving flag stay observable. Computed labels are re-announced whenever the field they read
 * changes.
 */
using System;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels
{
    public partial class CandidateAccreditationViewModel : ObservableObject
    {
        public CandidateAccreditationViewModel(int displayIndex, User student, bool isAccredited, DateTime? verifiedAt, string verifiedBy, string? notes)
        {
            DisplayIndex = displayIndex;
            StudentId = student.Id;
            // The ?? chain skips only nulls, not blank strings. For Id 42 with a blank FullName
            // and null Username and RegistrationNumber, the name becomes "Student 42".
            FullName = string.IsNullOrWhiteSpace(student.FullName)
                ? student.Username ?? student.RegistrationNumber ?? $"Student {student.Id}"
                : student.FullName;
            RegistrationNumber = student.RegistrationNumber ?? student.Username ?? "-";
            ClassName = student.ClassName;
            SeatNumber = student.SeatNumber;
            Phone = student.Phone;
            Email = student.Email;
            // Setting the backing fields directly raises no change notifications while the row is
            // being built.
            _isAccredited = isAccredited;
            _verifiedAt = verifiedAt;
            _verifiedBy = string.IsNullOrWhiteSpace(verifiedBy) ? "-" : verifiedBy;
            _notes = notes;
        }

        public int DisplayIndex { get; }

        public int StudentId { get; }

        public string FullName { get; }

        public string RegistrationNumber { get; }

        public string? ClassName { get; }

        public string? SeatNumber { get; }

        public string? Phone { get; }

        public string? Email { get; }

        public string StatusText => IsAccredited ? "Accredited" : "Pending";

        /// <summary>
        /// Formats the time in the machine's local zone, for example "05 Mar 2024 14:30".
        /// </summary>
        public string VerifiedAtDisplay => VerifiedAt.HasValue
            ? VerifiedAt.Value.ToLocalTime().ToString("dd MMM yyyy HH:mm")
            : "-";

        public string ActionLabel => IsAccredited ? "Revoke Accreditation" : "Mark Accredited";

        public bool HasContact => !string.IsNullOrWhiteSpace(Phone) || !string.IsNullOrWhiteSpace(Email);

        [ObservableProperty]
        private bool _isAccredited;

        /// <summary>
        /// StatusText and ActionLabel are computed, so they raise no notification of their own.
        /// Without these calls, bound labels would keep showing the old state.
        /// </summary>
        partial void OnIsAccreditedChanged(bool value)
        {
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(ActionLabel));
        }

        [ObservableProperty]
        private DateTime? _verifiedAt;

        partial void OnVerifiedAtChanged(DateTime? value)
        {
            OnPropertyChanged(nameof(VerifiedAtDisplay));
        }

        /// <summary>
        /// Uses the same "-" placeholder that the constructor applies to a blank verifier.
        /// </summary>
        [ObservableProperty]
        private string _verifiedBy = "-";

        [ObservableProperty]
        private string? _notes;

        [ObservableProperty]
        private bool _isSaving;
    }
}
