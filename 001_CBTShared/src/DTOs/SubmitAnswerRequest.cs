/*
 * Saves one answer to a question in a session, by option id or text.
 */
namespace CBT.Shared.DTOs;

public class SubmitAnswerRequest
{
    public int ExamSessionId { get; set; }
    public int QuestionId { get; set; }
    public int? SelectedOptionId { get; set; }
    public string? TextAnswer { get; set; }
}
