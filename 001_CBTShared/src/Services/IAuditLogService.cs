using CBT.Shared.Models;

namespace CBT.Shared.Services;

/// <summary>
/// Service for audit logging of limit checks and violations
/// </summary>
public interface IAuditLogService
{
    /// <summary>
    /// Logs a candidate limit check attempt
    /// </summary>
    Task LogCandidateLimitCheckAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        bool allowed,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null);

    /// <summary>
    /// Logs a candidate limit violation (when limit is exceeded)
    /// </summary>
    Task LogCandidateLimitViolationAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        string errorMessage,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null,
        string? additionalData = null);

    /// <summary>
    /// Logs an exam limit check attempt
    /// </summary>
    Task LogExamLimitCheckAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        bool allowed,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null);

    /// <summary>
    /// Logs an exam limit violation (when limit is exceeded)
    /// </summary>
    Task LogExamLimitViolationAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        string errorMessage,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null,
        string? additionalData = null);

    /// <summary>
    /// Logs a general audit event
    /// </summary>
    Task LogEventAsync(
        string eventType,
        string severity,
        string message,
        int? userId = null,
        UserRole? userRole = null,
        string? additionalData = null);
}
