namespace CBT.Shared.Models;

public enum ExamMode
{
    Local = 1,
    Online = 2,
    Both = 3
}
