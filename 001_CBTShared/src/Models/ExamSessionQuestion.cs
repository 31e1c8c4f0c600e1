/*
 * Places one question at a position within a session, with an optional option order stored as
 * JSON.
 */
namespace CBT.Shared.Models;

public class ExamSessionQuestion
{
    public int Id { get; set; }
    public int ExamSessionId { get; set; }
    public int QuestionId { get; set; }
    public int OrderIndex { get; set; }
    public string? OptionOrderJson { get; set; }
}
