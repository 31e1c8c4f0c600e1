using CBT.Shared.Models;

namespace CBT.Admin.ViewModels;

/// <summary>
/// One row of the "Questions" sheet of an exam import file.
/// </summary>
public class QuestionImportData
{
    public string QuestionText { get; set; } = string.Empty;
    public QuestionType Type { get; set; }
    public int Marks { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public List<OptionImportData> Options { get; set; } = new();
}
