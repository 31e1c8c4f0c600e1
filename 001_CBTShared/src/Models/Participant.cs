/*
 * Biometric kinds and participant attendance states, each numbered from 1 with no zero member.
 */
namespace CBT.Shared.Models;

public enum BiometricType
{
    Fingerprint = 1,
    Facial = 2,
    Iris = 3,
    Voice = 4
}

public enum ParticipantStatus
{
    Joined = 1,
    Left = 2,
    Absent = 3
}
