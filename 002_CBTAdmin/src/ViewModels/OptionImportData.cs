namespace CBT.Admin.ViewModels;

/// <summary>
/// One option of an imported question.
/// </summary>
public class OptionImportData
{
    public string OptionText { get; set; } = string.Empty;
    public bool IsCorrect { get; set; }
}
