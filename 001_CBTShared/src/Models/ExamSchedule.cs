/*
 * Links an exam to an active or inactive schedule entry.
 */
namespace CBT.Shared.Models;

public class ExamSchedule
{
    public int Id { get; set; }
    public int ExamId { get; set; }
    public bool IsActive { get; set; }
}
