namespace CBT.Admin.ViewModels;

/// <summary>
/// Outcome of removing duplicate questions from an imported exam.
/// </summary>
public class QuestionDeduplicationResult
{
    public bool IsValid { get; set; }
    public List<QuestionImportData> UniqueQuestions { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public List<string> DuplicateMessages { get; set; } = new();
}
