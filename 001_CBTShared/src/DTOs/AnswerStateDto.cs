/*
 * Holds one question's saved answer: a selected option id, free text, or neither.
 */
namespace CBT.Shared.DTOs;

public class AnswerStateDto
{
    public int QuestionId { get; set; }
    public int? SelectedOptionId { get; set; }
    public string? TextAnswer { get; set; }
}
