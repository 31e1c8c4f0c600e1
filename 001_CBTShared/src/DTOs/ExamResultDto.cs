/*
 * Outcome of a submitted exam session: score against total marks, percentage, pass flag, correct
 * answers out of the question count, time taken, UTC submission time, optional student name and
 * registration number, and whether corrections are allowed.
 */
namespace CBT.Shared.DTOs;

public class ExamResultDto
{
    public int SessionId { get; set; }
    public string ExamTitle { get; set; } = string.Empty;
    public int Score { get; set; }
    public int TotalMarks { get; set; }
    public double Percentage { get; set; }
    public bool IsPassed { get; set; }
    public int CorrectAnswers { get; set; }
    public int TotalQuestions { get; set; }
    public TimeSpan TimeTaken { get; set; }
    public DateTime SubmissionTimeUtc { get; set; }
    public string? StudentName { get; set; }
    public string? StudentRegistrationNumber { get; set; }
    public bool AllowCandidateCorrections { get; set; }
}
