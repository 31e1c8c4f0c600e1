/*
 * One student's attempt at an exam: status, start, end and submission times, client address and
 * machine, optional total marks, score and percentage, pass flag, minutes spent and an optional
 * device reference.
 */
namespace CBT.Shared.Models;

public class ExamSession
{
    public int Id { get; set; }
    public int ExamId { get; set; }
    public int StudentId { get; set; }
    public ExamSessionStatus Status { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public DateTime? SubmittedTime { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? ClientMachineName { get; set; }
    public int? TotalMarks { get; set; }
    public int? Score { get; set; }
    public decimal? Percentage { get; set; }
    public bool IsPassed { get; set; }
    public int? TimeSpentMinutes { get; set; }
    /// <summary>
    /// An int here, unlike the string DeviceId on Device and the DTOs.
    /// </summary>
    public int? DeviceId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Exam? Exam { get; set; }
    public User? Student { get; set; }
}
