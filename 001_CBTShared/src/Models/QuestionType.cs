/*
 * Three question types; Essay and FillInTheBlank share ShortAnswer's value, so they compare equal
 * to it.
 */
namespace CBT.Shared.Models;

public enum QuestionType
{
    MultipleChoice = 1,
    TrueFalse = 2,
    ShortAnswer = 3,
    Essay = ShortAnswer,
    FillInTheBlank = ShortAnswer
}
