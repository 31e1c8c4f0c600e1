/*
 * A question of an exam with text, type, marks, order, optional image, creation and change times,
 * and its answer options.
 */
namespace CBT.Shared.Models;

public class Question
{
    public int Id { get; set; }
    public int ExamId { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public QuestionType Type { get; set; }
    public int Marks { get; set; }
    public int OrderIndex { get; set; }
    public string? ImageUrl { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedAt { get; set; }

    public ICollection<QuestionOption> Options { get; set; } = new List<QuestionOption>();
}
