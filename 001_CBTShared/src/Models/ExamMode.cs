/*
 * Three exam modes; the other four names are aliases with the same values.
 */
namespace CBT.Shared.Models;

public enum ExamMode
{
    Local = 1,
    Online = 2,
    Both = 3,
    AllQuestions = Both,
    Standard = Local,
    Practice = Online,
    Simulation = Both
}
