/*
 * A webcam image reference for an exam session, with capture time and a sequence number.
 */
namespace CBT.Shared.Models;

public class WebcamSnapshot
{
    public int Id { get; set; }
    public int ExamSessionId { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
    public int SequenceNumber { get; set; }
}
