/*
 * One saved answer of a session to a question, with its grading (correct flag, marks obtained) and
 * an answer time that defaults to UTC now.
 */
namespace CBT.Shared.Models;

public class Answer
{
    public int Id { get; set; }
    public int ExamSessionId { get; set; }
    public int QuestionId { get; set; }
    public int? SelectedOptionId { get; set; }
    public string? TextAnswer { get; set; }
    public bool IsCorrect { get; set; }
    public int MarksObtained { get; set; }
    public DateTime AnsweredAt { get; set; } = DateTime.UtcNow;

    public Question? Question { get; set; }
}
