/*
 * Holds one candidate's exam result as read-only values set at creation, plus mutable flags for
 * ordering and manual grading, and turns them into display strings for a results view. The grading
 * status text, tooltip and badge colors all come from the same two flags. Without short answers
 * each shows the not-applicable state; otherwise RequiresManualGrading picks pending or completed.
 * Contact and seat fields that are empty or whitespace display as a dash.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CBT.Admin.ViewModels;

public class CandidateResultViewModel
{
    public int ExamSessionId { get; init; }
    public int ExamId { get; init; }
    public int? StudentId { get; init; }
    public string ExamTitle { get; init; } = string.Empty;
    public string CandidateName { get; init; } = string.Empty;
    public string RegistrationNumber { get; init; } = string.Empty;
    public int Score { get; init; }
    public int TotalMarks { get; init; }
    public double Percentage { get; init; }
    public int QuestionCount { get; init; }
    public int CorrectAnswers { get; init; }
    public int TotalAnswers { get; init; }
    public DateTime SubmissionTimeUtc { get; init; }
    public TimeSpan TimeTaken { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? SeatNumber { get; init; }
    /// <summary>
    /// Settable only within this assembly, so it can be assigned after the object initializer has
    /// run.
    /// </summary>
    public TestResultSummaryViewModel? ParentSummary { get; internal set; }

    public int DisplayIndex { get; set; }
    public bool HasShortAnswer { get; set; }
    public bool RequiresManualGrading { get; set; }
    public int ShortAnswerPendingCount { get; set; }
    public bool HasPhone => !string.IsNullOrWhiteSpace(Phone);
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

    public string ManualGradingStatus => HasShortAnswer
        ? (RequiresManualGrading ? "Pending" : "Completed")
        : "N/A";

    public string ManualGradingStatusTooltip => HasShortAnswer
        ? (RequiresManualGrading
            ? "Short answer responses still need manual grading."
            : "All short answer responses have been graded.")
        : "This test does not contain manually graded questions.";

    /// <summary>
    /// Hex color strings. The badge is neutral when the test has no short answers, whatever
    /// RequiresManualGrading holds.
    /// </summary>
    public string ManualGradingBadgeBrush => HasShortAnswer
        ? (RequiresManualGrading ? "#F59E0B" : "#10B981")
        : "#E5E7EB";

    public string ManualGradingBadgeForeground => HasShortAnswer ? "White" : "#6B7280";

    public DateTime SubmissionTimeLocal => SubmissionTimeUtc.ToLocalTime();

    public string ScoreDisplay => $"{Score}/{TotalMarks}";
    public string PercentageDisplay => $"{Percentage:F2}%";
    public string SubmissionDisplay => SubmissionTimeLocal.ToString("dd MMM yyyy • hh:mm tt");
    /// <summary>
    /// Picks the largest unit present: 1h 5m 30s has TotalHours 1.09, so it shows "1h 5m" and drops
    /// the seconds; 2m 7s shows "2m 7s"; 45s shows "45s". Hours use the truncated total, so 26
    /// hours shows "26h" rather than a day count.
    /// </summary>
    public string TimeTakenDisplay
    {
        get
        {
            if (TimeTaken.TotalHours >= 1)
            {
                return $"{(int)TimeTaken.TotalHours}h {TimeTaken.Minutes}m";
            }

            if (TimeTaken.TotalMinutes >= 1)
            {
                return $"{TimeTaken.Minutes}m {TimeTaken.Seconds}s";
            }

            return $"{TimeTaken.Seconds}s";
        }
    }

    public string PhoneDisplay => string.IsNullOrWhiteSpace(Phone) ? "—" : Phone!;
    public string EmailDisplay => string.IsNullOrWhiteSpace(Email) ? "—" : Email!;
    public string SeatNumberDisplay => string.IsNullOrWhiteSpace(SeatNumber) ? "—" : SeatNumber!;
}
