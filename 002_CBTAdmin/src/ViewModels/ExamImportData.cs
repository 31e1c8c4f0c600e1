/*
 * Holds one exam read from the Exam Details sheet, together with its questions. The schedule dates
 * are nullable, so an exam can carry no start or end date. AllowedClasses is one string, and
 * Questions starts as an empty list rather than null.
 */
using CBT.Shared.Models;

namespace CBT.Admin.ViewModels;

/// <summary>
/// One row of the "Exam Details" sheet of an exam import file, with the questions assigned to it.
/// </summary>
public class ExamImportData
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Instructions { get; set; } = string.Empty;
    public int DurationMinutes { get; set; }
    public int PassingScore { get; set; }
    public int TotalMarks { get; set; }
    public int QuestionsToDisplay { get; set; }
    public ExamMode ExamMode { get; set; }
    public bool IsActive { get; set; }
    public bool ShowResults { get; set; }
    public bool ShuffleQuestions { get; set; }
    public bool ShuffleOptions { get; set; }
    public bool AllowCandidateCorrections { get; set; }
    public bool RequiresAccreditation { get; set; }
    public DateTime? ScheduleStartDate { get; set; }
    public DateTime? ScheduleEndDate { get; set; }
    public string AllowedClasses { get; set; } = string.Empty;
    public List<QuestionImportData> Questions { get; set; } = new();
}
