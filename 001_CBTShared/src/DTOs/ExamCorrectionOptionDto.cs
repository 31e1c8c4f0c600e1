/*
 * One answer option in a correction review, flagging whether the candidate picked it and whether
 * it is correct.
 */
namespace CBT.Shared.DTOs;

public class ExamCorrectionOptionDto
{
    public int OptionId { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
    public bool IsCorrect { get; set; }
    public int OrderIndex { get; set; }
}
