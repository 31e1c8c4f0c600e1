/*
 * Correction review of one exam session: candidate name and registration number, score against
 * total marks, percentage, pass flag and one entry per question.
 */
namespace CBT.Shared.DTOs;

public class ExamCorrectionsDto
{
    public int SessionId { get; set; }
    public int ExamId { get; set; }
    public string ExamTitle { get; set; } = string.Empty;
    public string CandidateName { get; set; } = string.Empty;
    public string RegistrationNumber { get; set; } = string.Empty;
    public int Score { get; set; }
    public int TotalMarks { get; set; }
    public double Percentage { get; set; }
    public bool IsPassed { get; set; }
    public List<ExamCorrectionQuestionDto> Questions { get; set; } = new();
}
