/*
 * Question payload with text, type, marks, order, optional image URL and options, none of which
 * carry a correct-answer flag.
 */
using CBT.Shared.Models;

namespace CBT.Shared.DTOs;

public class QuestionDto
{
    public int Id { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public QuestionType Type { get; set; }
    public int Marks { get; set; }
    public int OrderIndex { get; set; }
    public string? ImageUrl { get; set; }
    public List<OptionDto> Options { get; set; } = new();
}
