namespace CBT.Shared.Services;

/// <summary>
/// Service for validating candidate limits based on subscription plans
/// </summary>
public interface ICandidateLimitValidator
{
    /// <summary>
    /// Checks if creating the specified number of candidates/participants is allowed
    /// based on the teacher's subscription plan limit.
    /// </summary>
    /// <param name="countToAdd">Number of candidates to add</param>
    /// <returns>
    /// Tuple indicating (canAdd, currentCount, maxAllowed, errorMessage)
    /// - canAdd: true if the candidates can be added within limits
    /// - currentCount: current number of candidates for the teacher
    /// - maxAllowed: maximum allowed candidates (null if unlimited)
    /// - errorMessage: error message if limit is exceeded (null if allowed)
    /// </returns>
    Task<(bool canAdd, int currentCount, int? maxAllowed, string? errorMessage)> ValidateCandidateLimitAsync(
        int countToAdd);
}
