/*
 * An answer option as sent out, with text and order but no correctness flag.
 */
namespace CBT.Shared.DTOs;

public class OptionDto
{
    public int Id { get; set; }
    public string OptionText { get; set; } = string.Empty;
    public int OrderIndex { get; set; }
}
