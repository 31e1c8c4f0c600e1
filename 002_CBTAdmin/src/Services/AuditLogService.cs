/*
 * Records audit events as AuditLog rows through a unit of work, and also writes violations and
 * generic events to the static Serilog logger. Each public method first obtains the unit of work,
 * either from the constructor or, when that is null, from the service provider. It then builds one
 * row stamped with the UTC time, adds it and saves. Any failure while adding or saving is caught
 * and logged, so auditing never throws to the caller. Limit checks and violations fill the count
 * and subscription columns, while LogEventAsync stores only the free-form fields.
 */
using System;
using System.Threading.Tasks;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CBT.Admin.Services;

/// <summary>
/// Service for logging audit events in the Admin application
/// </summary>
public class AuditLogService : IAuditLogService
{
    /// <summary>
    /// Nullable although the constructor takes a non-nullable parameter: a null passed in makes
    /// GetUnitOfWork fall back to the service provider.
    /// </summary>
    private IUnitOfWork? _unitOfWork;
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// Constructor that accepts IUnitOfWork directly
    /// </summary>
    public AuditLogService(IUnitOfWork unitOfWork, IServiceProvider? serviceProvider = null)
    {
        _unitOfWork = unitOfWork;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Gets the UnitOfWork, resolving it lazily if necessary
    /// </summary>
    private IUnitOfWork? GetUnitOfWork()
    {
        // A found unit of work is cached in the field; if none is registered, GetService returns
        // null and the lookup repeats on the next call.
        if (_unitOfWork != null)
            return _unitOfWork;

        // Try to resolve from service provider if available
        if (_serviceProvider != null)
        {
            _unitOfWork = _serviceProvider.GetService(typeof(IUnitOfWork)) as IUnitOfWork;
        }

        return _unitOfWork;
    }

    public async Task LogCandidateLimitViolationAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        string errorMessage,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null,
        string? additionalData = null)
    {
        var unitOfWork = GetUnitOfWork();
        // Without a unit of work the event is dropped after a warning; nothing is thrown, so the
        // caller cannot tell the row was not written.
        if (unitOfWork == null)
        {
            Log.Warning("UnitOfWork not available. Cannot log audit event.");
            return;
        }
        try
        {
            // Severity is fixed at ERROR and errorMessage is stored as given; userRole is stored
            // as its enum name, or null when not supplied.
            var auditLog = new AuditLog
            {
                EventType = "CANDIDATE_LIMIT_EXCEEDED",
                Severity = "ERROR",
                Message = errorMessage,
                UserId = userId,
                UserRole = userRole?.ToString(),
                SubscriptionAccountId = subscriptionAccountId,
                SubscriptionPlanId = subscriptionPlanId,
                CurrentCount = currentCount,
                MaxCount = maxCount,
                AttemptedCount = attemptedCount,
                AdditionalData = additionalData,
                CreatedAt = DateTime.UtcNow
            };
            // AddAsync stages the row and SaveChangesAsync writes it; the Serilog line follows the
            // save, so it appears only when the row was stored.
            await unitOfWork.AuditLogs.AddAsync(auditLog);
            await unitOfWork.SaveChangesAsync();
            Log.Warning("Audit log: Candidate limit violation - UserId: {UserId}, Role: {Role}, Current: {Current}, Max: {Max}, Attempted: {Attempted}", userId, userRole, currentCount, maxCount, attemptedCount);
        }
        catch (Exception ex)
        {
            // Staging and saving failures both end here and are swallowed, so the calling
            // operation carries on whether or not the row exists.
            Log.Error(ex, "Failed to log audit event: {Message}", ex.Message);
        }
    }

    public async Task LogCandidateLimitCheckAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        bool allowed,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null)
    {
        // Unlike the violation methods, a missing unit of work is skipped here without any log
        // line.
        var unitOfWork = GetUnitOfWork();
        if (unitOfWork == null)
        {
            return;
        }
        try
        {
            // allowed is the caller's verdict and is not recomputed. Example: current 8, max 10,
            // attempted 3, allowed false gives WARNING and "Candidate limit check failed: 3
            // candidate(s) would exceed limit (Current: 8, Max: 10)". Current 5, max null,
            // attempted 2, allowed true gives INFO with "Max: Unlimited". A null max in the failed
            // message prints as an empty value.
            var auditLog = new AuditLog
            {
                EventType = "CANDIDATE_LIMIT_CHECK",
                Severity = allowed ? "INFO" : "WARNING",
                Message = allowed
                    ? $"Candidate limit check passed: {attemptedCount} candidate(s) can be added (Current: {currentCount}, Max: {maxCount?.ToString() ?? "Unlimited"})"
                    : $"Candidate limit check failed: {attemptedCount} candidate(s) would exceed limit (Current: {currentCount}, Max: {maxCount})",
                UserId = userId,
                UserRole = userRole?.ToString(),
                SubscriptionAccountId = subscriptionAccountId,
                SubscriptionPlanId = subscriptionPlanId,
                CurrentCount = currentCount,
                MaxCount = maxCount,
                AttemptedCount = attemptedCount,
                CreatedAt = DateTime.UtcNow
            };
            // Checks write only the database row; no Serilog line follows a successful save.
            await unitOfWork.AuditLogs.AddAsync(auditLog);
            await unitOfWork.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to log audit event: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Same flow as LogCandidateLimitViolationAsync, differing only in the EXAM_LIMIT_EXCEEDED
    /// event type and the log text.
    /// </summary>
    public async Task LogExamLimitViolationAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        string errorMessage,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null,
        string? additionalData = null)
    {
        var unitOfWork = GetUnitOfWork();
        if (unitOfWork == null)
        {
            Log.Warning("UnitOfWork not available. Cannot log audit event.");
            return;
        }
        try
        {
            var auditLog = new AuditLog
            {
                EventType = "EXAM_LIMIT_EXCEEDED",
                Severity = "ERROR",
                Message = errorMessage,
                UserId = userId,
                UserRole = userRole?.ToString(),
                SubscriptionAccountId = subscriptionAccountId,
                SubscriptionPlanId = subscriptionPlanId,
                CurrentCount = currentCount,
                MaxCount = maxCount,
                AttemptedCount = attemptedCount,
                AdditionalData = additionalData,
                CreatedAt = DateTime.UtcNow
            };
            await unitOfWork.AuditLogs.AddAsync(auditLog);
            await unitOfWork.SaveChangesAsync();
            Log.Warning("Audit log: Exam limit violation - UserId: {UserId}, Role: {Role}, Current: {Current}, Max: {Max}, Attempted: {Attempted}", userId, userRole, currentCount, maxCount, attemptedCount);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to log audit event: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Same as LogCandidateLimitCheckAsync but with the EXAM_LIMIT_CHECK type and exam wording; a
    /// null max shows as Unlimited only when allowed is true.
    /// </summary>
    public async Task LogExamLimitCheckAsync(
        int currentCount,
        int? maxCount,
        int attemptedCount,
        bool allowed,
        int? userId = null,
        UserRole? userRole = null,
        int? subscriptionAccountId = null,
        int? subscriptionPlanId = null)
    {
        var unitOfWork = GetUnitOfWork();
        if (unitOfWork == null)
        {
            return;
        }
        try
        {
            var auditLog = new AuditLog
            {
                EventType = "EXAM_LIMIT_CHECK",
                Severity = allowed ? "INFO" : "WARNING",
                Message = allowed
                    ? $"Exam limit check passed: {attemptedCount} exam(s) can be added (Current: {currentCount}, Max: {maxCount?.ToString() ?? "Unlimited"})"
                    : $"Exam limit check failed: {attemptedCount} exam(s) would exceed limit (Current: {currentCount}, Max: {maxCount})",
                UserId = userId,
                UserRole = userRole?.ToString(),
                SubscriptionAccountId = subscriptionAccountId,
                SubscriptionPlanId = subscriptionPlanId,
                CurrentCount = currentCount,
                MaxCount = maxCount,
                AttemptedCount = attemptedCount,
                CreatedAt = DateTime.UtcNow
            };
            await unitOfWork.AuditLogs.AddAsync(auditLog);
            await unitOfWork.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to log audit event: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Event type and severity are free strings, not checked against the values the other methods
    /// use; the subscription and count columns are left unset.
    /// </summary>
    public async Task LogEventAsync(
        string eventType,
        string severity,
        string message,
        int? userId = null,
        UserRole? userRole = null,
        string? additionalData = null)
    {
        var unitOfWork = GetUnitOfWork();
        if (unitOfWork == null)
        {
            Log.Warning("UnitOfWork not available. Cannot log audit event.");
            return;
        }
        try
        {
            var auditLog = new AuditLog
            {
                EventType = eventType,
                Severity = severity,
                Message = message,
                UserId = userId,
                UserRole = userRole?.ToString(),
                AdditionalData = additionalData,
                CreatedAt = DateTime.UtcNow
            };
            await unitOfWork.AuditLogs.AddAsync(auditLog);
            await unitOfWork.SaveChangesAsync();
            // Logged at Information level whatever severity string was stored.
            Log.Information("Audit log: {EventType} - {Message}", eventType, message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to log audit event: {Message}", ex.Message);
        }
    }
}
