/*
 * Exam session states numbered 0 to 5, so NotStarted is the default value.
 */
namespace CBT.Shared.Models;

public enum ExamSessionStatus
{
    NotStarted = 0,
    InProgress = 1,
    Completed = 2,
    Submitted = 3,
    Terminated = 4,
    Graded = 5
}
