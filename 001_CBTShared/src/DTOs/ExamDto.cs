/*
 * Exam as offered to a candidate, combining the exam's settings, marks and schedule window with
 * per-candidate state: whether a session can be resumed, the seconds left, and accreditation
 * status.
 */
namespace CBT.Shared.DTOs;

public class ExamDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int DurationMinutes { get; set; }
    public int PassingScore { get; set; }
    public int TotalMarks { get; set; }
    public int QuestionCount { get; set; }
    public bool ShuffleQuestions { get; set; }
    public bool ShuffleOptions { get; set; }
    public bool ShowResultsAfterSubmission { get; set; }
    public bool AllowCandidateCorrections { get; set; }
    /// <summary>
    /// Kept as a single string, in the same form as Exam.AllowedClasses.
    /// </summary>
    public string? AllowedClasses { get; set; }
    public DateTime? ScheduleStartDate { get; set; }
    public DateTime? ScheduleEndDate { get; set; }
    public bool CanResume { get; set; }
    public int RemainingSeconds { get; set; }
    public bool RequiresAccreditation { get; set; }
    public bool IsAccredited { get; set; }
}
