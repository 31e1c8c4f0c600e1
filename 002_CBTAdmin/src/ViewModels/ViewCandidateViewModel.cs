/*
 * Loads one candidate's exam sessions, SMS notifications and biometric records into bindable
 * collections for a detail view, each sorted newest first. The constructor only stores its inputs,
 * so LoadDataAsync must be called to fill the collections. When no unit of work was given,
 * LoadDataAsync only toggles IsLoading.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT.Admin.ViewModels;

public partial class ViewCandidateViewModel : ObservableObject
{
    /// <summary>
    /// May be null, in which case LoadDataAsync leaves all three collections as they are.
    /// </summary>
    private readonly IUnitOfWork? _unitOfWork;
    private readonly User _candidate;

    public User Candidate => _candidate;

    [ObservableProperty]
    private ObservableCollection<ExamSession> _examSessions = new();

    [ObservableProperty]
    private ObservableCollection<SMSNotification> _smsHistory = new();

    [ObservableProperty]
    private ObservableCollection<BiometricData> _biometricRecords = new();

    [ObservableProperty]
    private bool _isLoading;

    public ViewCandidateViewModel(IUnitOfWork? unitOfWork, User candidate)
    {
        _unitOfWork = unitOfWork;
        // A candidate is required because every query filters by its Id.
        _candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
    }

    public async Task LoadDataAsync()
    {
        try
        {
            // IsLoading is reset in the finally block, so it returns to false on success, on error
            // and when there is no unit of work.
            IsLoading = true;

            if (_unitOfWork != null)
            {
                // Include loads each session's Exam in the same query, and AsNoTracking keeps
                // these display-only entities out of the context's change tracker.
                var sessions = await _unitOfWork.Context.ExamSessions
                    .Where(s => s.StudentId == _candidate.Id)
                    .Include(s => s.Exam)
                    .AsNoTracking()
                    .ToListAsync();

                // Clearing first makes repeated loads replace the contents rather than append to
                // them. Sorting happens in memory, so sessions created at 08:00, 10:00 and 09:00
                // are listed as 10:00, 09:00, 08:00.
                ExamSessions.Clear();
                foreach (var session in sessions.OrderByDescending(s => s.CreatedAt))
                {
                    ExamSessions.Add(session);
                }

                var smsHistory = await _unitOfWork.SMSNotifications
                    .FindAsync(s => s.RecipientId == _candidate.Id);

                // Same replace-then-sort pattern as the sessions, keyed on each notification's
                // CreatedAt.
                SmsHistory.Clear();
                foreach (var sms in smsHistory.OrderByDescending(s => s.CreatedAt))
                {
                    SmsHistory.Add(sms);
                }

                var biometric = await _unitOfWork.BiometricData
                    .FindAsync(b => b.UserId == _candidate.Id);

                BiometricRecords.Clear();
                foreach (var record in biometric.OrderByDescending(b => b.CreatedAt))
                {
                    BiometricRecords.Add(record);
                }
            }
        }
        catch (Exception ex)
        {
            // One message box covers a failure in any of the three loads. Collections filled
            // before the failure keep their new contents, and later ones keep their previous
            // contents.
            System.Windows.MessageBox.Show($"Error loading candidate details: {ex.Message}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
