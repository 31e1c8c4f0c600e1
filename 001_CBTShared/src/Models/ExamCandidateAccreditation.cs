/*
 * Accreditation of one student for one exam, with the verdict, optional verification time and
 * verifier, notes, and creation and change times.
 */
namespace CBT.Shared.Models;

public class ExamCandidateAccreditation
{
    public int Id { get; set; }
    public int ExamId { get; set; }
    public int StudentId { get; set; }
    public bool IsAccredited { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public int? VerifiedBy { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedAt { get; set; }
}
