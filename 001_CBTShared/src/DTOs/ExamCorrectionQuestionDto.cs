/*
 * One question's entry in a correction review: text, type, marks and marks obtained, attempt and
 * correctness flags, the candidate's answer, the correct answer and the options.
 */
using CBT.Shared.Models;

namespace CBT.Shared.DTOs;

public class ExamCorrectionQuestionDto
{
    public int QuestionId { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public QuestionType QuestionType { get; set; }
    public int Marks { get; set; }
    public int MarksObtained { get; set; }
    public bool IsAttempted { get; set; }
    public bool IsCorrect { get; set; }
    public bool IsPartiallyCorrect { get; set; }
    public string? CandidateAnswer { get; set; }
    public string? CorrectAnswer { get; set; }
    /// <summary>
    /// Defaults to an empty list, so consumers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<ExamCorrectionOptionDto> Options { get; set; } = new List<ExamCorrectionOptionDto>();
}
