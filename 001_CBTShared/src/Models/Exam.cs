/*
 * Exam definition: duration, passing score, total marks, how many questions to display, mode
 * (Local by default), shuffle, results and corrections switches, accreditation requirement,
 * optional schedule window and allowed classes, and its questions.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CBT.Shared.Models;

public class Exam
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Instructions { get; set; }
    public int DurationMinutes { get; set; }
    public int PassingScore { get; set; }
    public int TotalMarks { get; set; }
    public int QuestionsToDisplay { get; set; }
    public ExamMode ExamMode { get; set; } = ExamMode.Local;
    public bool IsActive { get; set; }
    public bool ShuffleQuestions { get; set; }
    public bool ShuffleOptions { get; set; }
    public bool ShowResults { get; set; }
    public bool AllowCandidateCorrections { get; set; }
    public bool RequiresAccreditation { get; set; }
    public DateTime? ScheduleStartDate { get; set; }
    public DateTime? ScheduleEndDate { get; set; }
    public string? AllowedClasses { get; set; }
    public int CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// Not mapped to a column, so an exam loaded from the database has 0 here until code sets it.
    /// </summary>
    [NotMapped]
    public int QuestionCount { get; set; }

    public ICollection<Question> Questions { get; set; } = new List<Question>();
}
