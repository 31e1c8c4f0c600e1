/*
 * Groups one repository per entity type behind a single shared context, so changes staged through
 * several repositories are written together by one SaveChangesAsync call. Context exposes that
 * same context for queries the repositories do not offer.
 */
using CBT.Shared.Models;

namespace CBT.Data.UnitOfWork;

public interface IUnitOfWork
{
    IRepository<User> Users { get; }
    IRepository<Exam> Exams { get; }
    IRepository<Question> Questions { get; }
    IRepository<QuestionOption> QuestionOptions { get; }
    IRepository<ExamSession> ExamSessions { get; }
    IRepository<ExamSessionQuestion> ExamSessionQuestions { get; }
    IRepository<Answer> Answers { get; }
    IRepository<Device> Devices { get; }
    IRepository<BiometricData> BiometricData { get; }
    IRepository<WebcamSnapshot> WebcamSnapshots { get; }
    IRepository<SMSNotification> SMSNotifications { get; }
    IRepository<SubscriptionPackage> SubscriptionPackages { get; }
    IRepository<SubscriptionAccount> SubscriptionAccounts { get; }
    IRepository<PaymentHistory> PaymentHistories { get; }
    IRepository<AuditLog> AuditLogs { get; }
    IRepository<SystemSettings> SystemSettings { get; }
    IRepository<Center> Centers { get; }
    IRepository<ExamSchedule> ExamSchedules { get; }
    IRepository<ExamCandidateAccreditation> ExamCandidateAccreditations { get; }

    CbtDbContext Context { get; }

    /// <summary>
    /// Returns the row count the save reports; nothing staged through any repository reaches the
    /// database until this is called.
    /// </summary>
    Task<int> SaveChangesAsync();
}
