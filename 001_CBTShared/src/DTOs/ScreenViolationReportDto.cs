/*
 * Report of a screen violation in an exam session, with a UTC timestamp and an optional screenshot
 * as a Base64 string.
 */
namespace CBT.Shared.DTOs;

public class ScreenViolationReportDto
{
    public int ExamSessionId { get; set; }
    public int? ExamId { get; set; }
    public int? UserId { get; set; }
    public string? DeviceId { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string? ScreenshotBase64 { get; set; }
}
