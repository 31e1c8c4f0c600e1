/*
 * Summarizes one exam's submissions for display, holding its candidates and formatting the
 * submission count, average percentage and latest submission time.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels;

public partial class TestResultSummaryViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates an observable DisplayIndex property from this field and raises change
    /// notifications when it is set.
    /// </summary>
    [ObservableProperty]
    private int _displayIndex;

    public int ExamId { get; init; }
    public string ExamTitle { get; init; } = string.Empty;
    public int TotalSubmissions { get; init; }
    public double AveragePercentage { get; init; }
    public DateTime? LastSubmissionUtc { get; init; }
    public IReadOnlyList<CandidateResultViewModel> Candidates { get; init; } = Array.Empty<CandidateResultViewModel>();

    /// <summary>
    /// One submission reads "1 submission"; zero or several take the plural.
    /// </summary>
    public string TotalSubmissionsDisplay => $"{TotalSubmissions} submission{(TotalSubmissions == 1 ? string.Empty : "s")}";
    public string AveragePercentageDisplay => $"{AveragePercentage:F1}%";
    public DateTime? LastSubmissionLocal => LastSubmissionUtc?.ToLocalTime();
    public string LastSubmissionDisplay => LastSubmissionLocal?.ToString("dd MMM yyyy • hh:mm tt") ?? "–";
}
