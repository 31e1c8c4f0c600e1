/*
 * Loads the active students eligible for one exam, joins them with that exam's stored
 * accreditation records, and shows them in a WPF dialog as a list an administrator can search,
 * filter and accredit or revoke row by row. InitializeAsync or the refresh command rebuilds the
 * full list in _allCandidates. ApplyFilters then derives VisibleCandidates and the three counters
 * from that list, and it runs again whenever the search text or the status filter changes. A
 * toggle writes the record through the unit of work, updates the row in place and reapplies the
 * filters, so the counts stay current without a reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;

namespace CBT.Admin.ViewModels;

public partial class ExamAccreditationDialogViewModel : ObservableObject
{
    private readonly Exam _exam;
    private readonly IUnitOfWork? _unitOfWork;
    private readonly IToastService? _toastService;
    private readonly IUserContextService? _userContextService;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _examTitle = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private AccreditationFilterOption? _selectedFilter;

    [ObservableProperty]
    private int _totalCandidates;

    [ObservableProperty]
    private int _accreditedCount;

    [ObservableProperty]
    private int _pendingCount;

    [ObservableProperty]
    private CandidateAccreditationViewModel? _selectedCandidate;

    public ObservableCollection<AccreditationFilterOption> Filters { get; }

    public ObservableCollection<CandidateAccreditationViewModel> Candidates { get; } = new();

    public ObservableCollection<CandidateAccreditationViewModel> VisibleCandidates { get; } = new();

    /// <summary>
    /// Master list in load order. ApplyFilters always starts from this list, not from Candidates.
    /// All three collections hold the same row objects, so a change to one row shows everywhere.
    /// </summary>
    private readonly List<CandidateAccreditationViewModel> _allCandidates = new();

    public ExamAccreditationDialogViewModel(Exam exam, IUnitOfWork? unitOfWork, IToastService? toastService, IUserContextService? userContextService)
    {
        _exam = exam;
        _unitOfWork = unitOfWork;
        _toastService = toastService;
        _userContextService = userContextService;
        // Setting the backing field directly raises no change notification during construction.
        _examTitle = exam.Title;

        Filters = new ObservableCollection<AccreditationFilterOption>
        {
            new(AccreditationStatusFilter.All, "All Candidates"),
            new(AccreditationStatusFilter.Pending, "Pending"),
            new(AccreditationStatusFilter.Accredited, "Accredited")
        };

        // Assigning the field instead of the property skips OnSelectedFilterChanged, so
        // ApplyFilters does not run before any data exists. The default is the "All Candidates"
        // option.
        _selectedFilter = Filters.FirstOrDefault();
    }

    public async Task InitializeAsync()
    {
        await LoadCandidatesAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadCandidatesAsync();
    }

    [RelayCommand]
    private async Task ToggleAccreditationAsync(CandidateAccreditationViewModel? candidate)
    {
        if (candidate == null)
            return;

        // Granting accreditation asks for no confirmation. Only revocation asks, and any answer
        // other than Yes cancels it.
        var shouldAccredit = !candidate.IsAccredited;
        if (!shouldAccredit)
        {
            var result = MessageBox.Show(
                $"Revoke accreditation for {candidate.FullName}?",
                "Confirm Revocation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;
        }

        await SetAccreditationStatusAsync(candidate, shouldAccredit);
    }

    private async Task LoadCandidatesAsync()
    {
        // Without a unit of work the lists are left untouched, and the error appears only if a
        // toast service was supplied.
        if (_unitOfWork == null)
        {
            _toastService?.ShowError("Database connection not available.", 5);
            return;
        }

        try
        {
            IsLoading = true;

            // Clearing first means a failed load leaves the dialog empty rather than showing stale
            // rows.
            Candidates.Clear();
            VisibleCandidates.Clear();
            _allCandidates.Clear();

            // Only active students are queried, so an inactive student never appears, even if a
            // stored accreditation exists for them.
            var students = (await _unitOfWork.Users
                .FindAsync(u => u.Role == UserRole.Student && u.IsActive))
                .ToList();

            List<User> eligible;
            // AllowedClasses is a comma-separated list matched after trimming and upper-casing.
            // For example, " jss1 ,SS2,," yields JSS1 and SS2, so a student in class "jss1 "
            // matches and a student with no class is excluded. A blank value makes every active
            // student eligible.
            if (!string.IsNullOrWhiteSpace(_exam.AllowedClasses))
            {
                var allowedClasses = _exam.AllowedClasses
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim())
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c.ToUpperInvariant())
                    .ToList();

                // The sort key falls back from full name to registration number to username.
                eligible = students
                    .Where(s => !string.IsNullOrWhiteSpace(s.ClassName) && allowedClasses.Contains(s.ClassName.Trim().ToUpperInvariant()))
                    .OrderBy(s => s.FullName ?? s.RegistrationNumber ?? s.Username)
                    .ToList();
            }
            else
            {
                eligible = students
                    .OrderBy(s => s.FullName ?? s.RegistrationNumber ?? s.Username)
                    .ToList();
            }

            var statuses = await _unitOfWork.ExamCandidateAccreditations
                .FindAsync(a => a.ExamId == _exam.Id);

            // ToDictionary throws if two records for this exam share a StudentId. The catch then
            // reports a load failure and nothing is listed.
            var statusLookup = statuses.ToDictionary(a => a.StudentId, a => a);

            // The verifier ids are collected so that all their names come from one query instead
            // of one query per row.
            var verifiedByIds = statuses
                .Where(s => s.VerifiedBy.HasValue)
                .Select(s => s.VerifiedBy!.Value)
                .Distinct()
                .ToList();

            var verifiedByNames = new Dictionary<int, string>();
            if (verifiedByIds.Any())
            {
                var verifiers = await _unitOfWork.Users.FindAsync(u => verifiedByIds.Contains(u.Id));
                // A verifier's display name is the full name if it is not blank, then the
                // username, then the registration number, and "User 7" for id 7 when none of these
                // is set.
                verifiedByNames = verifiers.ToDictionary(u => u.Id, u => !string.IsNullOrWhiteSpace(u.FullName) ? u.FullName! : (u.Username ?? u.RegistrationNumber ?? $"User {u.Id}"));
            }

            // The running number starts at 1 and follows the sorted eligible order.
            var index = 1;
            foreach (var student in eligible)
            {
                var isAccredited = false;
                DateTime? verifiedAt = null;
                // "-" is kept when the student has no record, has no verifier, or has a verifier
                // id whose user was not found.
                string verifiedBy = "-";
                string? notes = null;

                if (statusLookup.TryGetValue(student.Id, out var status))
                {
                    isAccredited = status.IsAccredited;
                    verifiedAt = status.VerifiedAt;
                    notes = status.Notes;

                    if (status.VerifiedBy.HasValue && verifiedByNames.TryGetValue(status.VerifiedBy.Value, out var name))
                    {
                        verifiedBy = name;
                    }
                }

                var viewModel = new CandidateAccreditationViewModel(index++, student, isAccredited, verifiedAt, verifiedBy, notes);
                _allCandidates.Add(viewModel);
            }

            // The bound collections are rebuilt through the application dispatcher so their change
            // notifications run on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Candidates.Clear();
                foreach (var candidate in _allCandidates)
                {
                    Candidates.Add(candidate);
                }

                ApplyFilters();
                // Selects the first visible row, or nothing when the filtered list is empty.
                SelectedCandidate = VisibleCandidates.FirstOrDefault();
            });
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Failed to load accreditation data: {ex.Message}", 5);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilters()
    {
        IEnumerable<CandidateAccreditationViewModel> filtered = _allCandidates;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var term = SearchText.Trim().ToLowerInvariant();
            filtered = filtered.Where(c =>
                (!string.IsNullOrWhiteSpace(c.FullName) && c.FullName.ToLowerInvariant().Contains(term)) ||
                (!string.IsNullOrWhiteSpace(c.RegistrationNumber) && c.RegistrationNumber.ToLowerInvariant().Contains(term)) ||
                (!string.IsNullOrWhiteSpace(c.ClassName) && c.ClassName.ToLowerInvariant().Contains(term)) ||
                (!string.IsNullOrWhiteSpace(c.SeatNumber) && c.SeatNumber.ToLowerInvariant().Contains(term)));
        }

        if (SelectedFilter != null)
        {
            // Pending means not accredited, which includes students who have no stored record at
            // all.
            filtered = SelectedFilter.Filter switch
            {
                AccreditationStatusFilter.Pending => filtered.Where(c => !c.IsAccredited),
                AccreditationStatusFilter.Accredited => filtered.Where(c => c.IsAccredited),
                _ => filtered
            };
        }

        // The counters always describe the whole eligible list, not the filtered view. For
        // example, 40 eligible with 25 accredited gives 15 pending, whatever the search text.
        TotalCandidates = _allCandidates.Count;
        AccreditedCount = _allCandidates.Count(c => c.IsAccredited);
        PendingCount = TotalCandidates - AccreditedCount;

        VisibleCandidates.Clear();
        // Ordering by DisplayIndex keeps the load order after filtering.
        foreach (var candidate in filtered.OrderBy(c => c.DisplayIndex))
        {
            VisibleCandidates.Add(candidate);
        }

        // The selection is kept while it is still visible; otherwise it moves to the first visible
        // row, or to null when none is visible.
        if (SelectedCandidate != null && !VisibleCandidates.Contains(SelectedCandidate))
        {
            SelectedCandidate = VisibleCandidates.FirstOrDefault();
        }
        else if (SelectedCandidate == null)
        {
            SelectedCandidate = VisibleCandidates.FirstOrDefault();
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedFilterChanged(AccreditationFilterOption? value)
    {
        ApplyFilters();
    }

    private async Task SetAccreditationStatusAsync(CandidateAccreditationViewModel candidate, bool isAccredited)
    {
        if (_unitOfWork == null)
        {
            _toastService?.ShowError("Database connection not available.", 5);
            return;
        }

        try
        {
            candidate.IsSaving = true;

            // The record is looked up by exam and student. When none exists, a new one is added,
            // so the first toggle creates the record.
            var status = await _unitOfWork.ExamCandidateAccreditations
                .FindTrackedAsync(a => a.ExamId == _exam.Id && a.StudentId == candidate.StudentId);

            var now = DateTime.UtcNow;
            var currentUserId = _userContextService?.CurrentUser?.Id;
            // The display name written into the row falls back from full name to username to
            // "Administrator".
            var currentUserName = _userContextService?.CurrentUser?.FullName
                                ?? _userContextService?.CurrentUser?.Username
                                ?? "Administrator";

            if (status == null)
            {
                // CreatedAt is set only when the record is created, while ModifiedAt and Notes are
                // written on every save.
                status = new ExamCandidateAccreditation
                {
                    ExamId = _exam.Id,
                    StudentId = candidate.StudentId,
                    CreatedAt = now
                };
                await _unitOfWork.ExamCandidateAccreditations.AddAsync(status);
            }

            status.IsAccredited = isAccredited;
            status.ModifiedAt = now;
            status.Notes = candidate.Notes;

            if (isAccredited)
            {
                status.VerifiedAt = now;
                status.VerifiedBy = currentUserId;
            }
            else
            {
                // Revoking clears the verifier and time, so the record reads like one that was
                // never verified, matching the "-" shown on load.
                status.VerifiedAt = null;
                status.VerifiedBy = null;
            }

            // The row is updated only after the save succeeds. If it fails, the row keeps its old
            // state and the error is reported by both a toast and a message box.
            await _unitOfWork.SaveChangesAsync();

            candidate.IsAccredited = isAccredited;
            candidate.VerifiedAt = isAccredited ? now : null;
            candidate.VerifiedBy = isAccredited ? currentUserName : "-";

            // Reapplying the filters moves the row between the Pending and Accredited views and
            // refreshes the counters.
            ApplyFilters();

            _toastService?.ShowSuccess(isAccredited
                ? $"{candidate.FullName} has been accredited successfully."
                : $"Accreditation revoked for {candidate.FullName}.",
                3);
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Failed to update accreditation: {ex.Message}", 5);
            MessageBox.Show($"Failed to update accreditation status.\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The row's saving flag is cleared whether the save succeeded or failed.
            candidate.IsSaving = false;
        }
    }
}
