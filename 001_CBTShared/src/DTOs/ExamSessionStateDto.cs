/*
 * Snapshot of a running exam session: its exam and student, UTC start time, duration and seconds
 * left, the selected question ids, the question payloads and the answers saved so far.
 */
namespace CBT.Shared.DTOs;

public class ExamSessionStateDto
{
    public int SessionId { get; set; }
    public int ExamId { get; set; }
    public int StudentId { get; set; }
    public DateTime StartTimeUtc { get; set; }
    public int DurationMinutes { get; set; }
    public int RemainingSeconds { get; set; }
    public List<int> SelectedQuestionIds { get; set; } = new();
    public List<QuestionDto> Questions { get; set; } = new();
    public List<AnswerStateDto> Answers { get; set; } = new();
}
