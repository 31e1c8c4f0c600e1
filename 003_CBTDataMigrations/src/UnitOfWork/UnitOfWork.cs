/*
 * Builds every repository over one shared context and checks a candidate limit before each save.
 * SaveChangesAsync counts the Student users staged as Added and asks the optional validator
 * whether that many more may be added. On a refusal it logs the violation through the optional
 * audit service and throws, so nothing is written. With no validator, or no new students, it saves
 * directly.
 */
using CBT.Shared.Models;
using CBT.Shared.Services;
using Microsoft.EntityFrameworkCore;

namespace CBT.Data.UnitOfWork;

public class UnitOfWork : IUnitOfWork
{
    /// <summary>
    /// Both collaborators are optional: with a null validator the limit is never checked, and with
    /// a null audit service a refusal still throws but is not logged.
    /// </summary>
    private readonly ICandidateLimitValidator? _candidateLimitValidator;
    private readonly IAuditLogService? _auditLogService;

    public UnitOfWork(CbtDbContext context, ICandidateLimitValidator? candidateLimitValidator = null, IAuditLogService? auditLogService = null)
    {
        Context = context;
        _candidateLimitValidator = candidateLimitValidator;
        _auditLogService = auditLogService;
        // Every repository wraps the same context, so an entity staged through one repository is
        // written by any SaveChangesAsync of this unit of work.
        Users = new Repository<User>(context);
        Exams = new Repository<Exam>(context);
        Questions = new Repository<Question>(context);
        QuestionOptions = new Repository<QuestionOption>(context);
        ExamSessions = new Repository<ExamSession>(context);
        ExamSessionQuestions = new Repository<ExamSessionQuestion>(context);
        Answers = new Repository<Answer>(context);
        Devices = new Repository<Device>(context);
        BiometricData = new Repository<BiometricData>(context);
        WebcamSnapshots = new Repository<WebcamSnapshot>(context);
        SMSNotifications = new Repository<SMSNotification>(context);
        SubscriptionPackages = new Repository<SubscriptionPackage>(context);
        SubscriptionAccounts = new Repository<SubscriptionAccount>(context);
        PaymentHistories = new Repository<PaymentHistory>(context);
        AuditLogs = new Repository<AuditLog>(context);
        SystemSettings = new Repository<SystemSettings>(context);
        Centers = new Repository<Center>(context);
        ExamSchedules = new Repository<ExamSchedule>(context);
        ExamCandidateAccreditations = new Repository<ExamCandidateAccreditation>(context);
    }

    public IRepository<User> Users { get; }
    public IRepository<Exam> Exams { get; }
    public IRepository<Question> Questions { get; }
    public IRepository<QuestionOption> QuestionOptions { get; }
    public IRepository<ExamSession> ExamSessions { get; }
    public IRepository<ExamSessionQuestion> ExamSessionQuestions { get; }
    public IRepository<Answer> Answers { get; }
    public IRepository<Device> Devices { get; }
    public IRepository<BiometricData> BiometricData { get; }
    public IRepository<WebcamSnapshot> WebcamSnapshots { get; }
    public IRepository<SMSNotification> SMSNotifications { get; }
    public IRepository<SubscriptionPackage> SubscriptionPackages { get; }
    public IRepository<SubscriptionAccount> SubscriptionAccounts { get; }
    public IRepository<PaymentHistory> PaymentHistories { get; }
    public IRepository<AuditLog> AuditLogs { get; }
    public IRepository<SystemSettings> SystemSettings { get; }
    public IRepository<Center> Centers { get; }
    public IRepository<ExamSchedule> ExamSchedules { get; }
    public IRepository<ExamCandidateAccreditation> ExamCandidateAccreditations { get; }

    public CbtDbContext Context { get; }

    public async Task<int> SaveChangesAsync()
    {
        // Only saves that add candidates are checked (audit saves add none, so they cannot recurse here)
        var newCandidates = Context.ChangeTracker.Entries<User>()
            .Count(e => e.State == EntityState.Added && e.Entity.Role == UserRole.Student);
        // Only users whose Role is Student are counted; users of other roles pass unchecked. For
        // example, two students and one admin staged as Added give newCandidates = 2.
        if (_candidateLimitValidator != null && newCandidates > 0)
        {
            var (canAdd, currentCount, maxAllowed, errorMessage) =
                await _candidateLimitValidator.ValidateCandidateLimitAsync(newCandidates);
            if (!canAdd)
            {
                // A validator that refuses without a message still yields a non-empty exception
                // text.
                var message = errorMessage ?? "Candidate limit reached.";
                if (_auditLogService != null)
                    await _auditLogService.LogCandidateLimitViolationAsync(currentCount, maxAllowed, newCandidates, message);
                throw new InvalidOperationException(message);
            }
        }

        // Reached when no check applies or the validator allowed the addition; returns the number
        // of rows EF reports as written.
        return await Context.SaveChangesAsync();
    }
}
