/*
 * Maps the CBT model to database tables for Entity Framework Core. OnModelCreating names every
 * table, adds unique indexes and sets up the foreign keys. Deleting an exam, question, session or
 * student removes the rows that depend on it, while links such as a user's center or a session's
 * device are only cleared. It also seeds the first administrator account. Nine types have DbSet
 * properties, and the other configured types are still in the model and reachable through
 * Set<T>().
 */
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT.Data;

public class CbtDbContext : DbContext
{
    public CbtDbContext(DbContextOptions<CbtDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// These are expression-bodied, so each access calls Set&lt;T&gt;() instead of reading a stored
    /// field.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Exam> Exams => Set<Exam>();
    public DbSet<Question> Questions => Set<Question>();
    public DbSet<QuestionOption> QuestionOptions => Set<QuestionOption>();
    public DbSet<ExamSession> ExamSessions => Set<ExamSession>();
    public DbSet<ExamSessionQuestion> ExamSessionQuestions => Set<ExamSessionQuestion>();
    public DbSet<Answer> Answers => Set<Answer>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<SubscriptionPackage> SubscriptionPackages => Set<SubscriptionPackage>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Center>(e =>
        {
            e.ToTable("centers");
            // Center codes are unique, so saving a second center with the same code fails in the
            // database.
            e.HasIndex(c => c.Code).IsUnique();
        });

        modelBuilder.Entity<User>(e =>
        {
            e.ToTable("users");
            e.HasIndex(u => u.Username).IsUnique();
            // There is no navigation property on either side, so the link exists only through
            // CenterId. Deleting a center sets its users' CenterId to null.
            e.HasOne<Center>().WithMany().HasForeignKey(u => u.CenterId).OnDelete(DeleteBehavior.SetNull);
            // The seeded administrator holds Id 1, so generated ids start after it
            e.Property(u => u.Id).HasIdentityOptions(startValue: 2);
            // First staff account (README "First login"); PasswordHash = SHA-256/Base64 of its password, as AuthenticationService hashes it
            e.HasData(new User
            {
                Id = 1,
                Username = "admin",
                PasswordHash = "6G76uAUB1BUHqdUzeWur0P4DDV91VfVT4gS50hxwsFc=",
                FullName = "Administrator",
                Email = "admin@cbt.local",
                Role = UserRole.Admin,
                IsActive = true,
                CreatedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            });
        });

        // Exams get only a table name here, because their relationships are configured from the
        // dependent side below.
        modelBuilder.Entity<Exam>().ToTable("exams");

        modelBuilder.Entity<Question>(e =>
        {
            e.ToTable("questions");
            // Deleting an exam deletes its questions, and the next mapping then removes their
            // options as well.
            e.HasOne<Exam>().WithMany(x => x.Questions).HasForeignKey(q => q.ExamId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<QuestionOption>(e =>
        {
            e.ToTable("question_options");
            e.HasOne<Question>().WithMany(q => q.Options).HasForeignKey(o => o.QuestionId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Device>(e =>
        {
            e.ToTable("devices");
            // DeviceId must be unique in addition to the primary key. Deleting the linked user
            // only clears UserId.
            e.HasIndex(d => d.DeviceId).IsUnique();
            e.HasOne(d => d.User).WithMany().HasForeignKey(d => d.UserId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ExamSession>(e =>
        {
            e.ToTable("exam_sessions");
            // A session is deleted with its exam or its student. Deleting its device only clears
            // DeviceId, so the session row stays.
            e.HasOne(s => s.Exam).WithMany().HasForeignKey(s => s.ExamId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(s => s.Student).WithMany().HasForeignKey(s => s.StudentId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Device>().WithMany().HasForeignKey(s => s.DeviceId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ExamSessionQuestion>(e =>
        {
            e.ToTable("exam_session_questions");
            // A session question row goes when either its session or its question is deleted.
            e.HasOne<ExamSession>().WithMany().HasForeignKey(x => x.ExamSessionId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Question>().WithMany().HasForeignKey(x => x.QuestionId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Answer>(e =>
        {
            e.ToTable("answers");
            // An answer is deleted with its session or its question. Deleting the selected option
            // keeps the answer and sets SelectedOptionId to null.
            e.HasOne<ExamSession>().WithMany().HasForeignKey(a => a.ExamSessionId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(a => a.Question).WithMany().HasForeignKey(a => a.QuestionId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<QuestionOption>().WithMany().HasForeignKey(a => a.SelectedOptionId).OnDelete(DeleteBehavior.SetNull);
        });

        // Snapshots and the accreditations, schedules, biometric data and SMS notifications below
        // all cascade from their owning session, exam or user.
        modelBuilder.Entity<WebcamSnapshot>(e =>
        {
            e.ToTable("webcam_snapshots");
            e.HasOne<ExamSession>().WithMany().HasForeignKey(s => s.ExamSessionId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ExamCandidateAccreditation>(e =>
        {
            e.ToTable("accreditations");
            e.HasOne<Exam>().WithMany().HasForeignKey(a => a.ExamId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<User>().WithMany().HasForeignKey(a => a.StudentId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ExamSchedule>(e =>
        {
            e.ToTable("exam_schedules");
            e.HasOne<Exam>().WithMany().HasForeignKey(s => s.ExamId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<BiometricData>(e =>
        {
            e.ToTable("biometric_data");
            e.HasOne<User>().WithMany().HasForeignKey(b => b.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SMSNotification>(e =>
        {
            e.ToTable("sms_notifications");
            e.HasOne<User>().WithMany().HasForeignKey(n => n.RecipientId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SubscriptionPackage>(e =>
        {
            e.ToTable("subscription_packages");
            // Package names are unique, and so are setting keys below, so a lookup by name or key
            // matches at most one row.
            e.HasIndex(p => p.Name).IsUnique();
        });

        modelBuilder.Entity<SystemSettings>(e =>
        {
            e.ToTable("system_settings");
            e.HasIndex(s => s.SettingKey).IsUnique();
        });

        // This table name reverses the class name's word order.
        modelBuilder.Entity<SubscriptionAccount>().ToTable("account_subscriptions");
        modelBuilder.Entity<PaymentHistory>().ToTable("payment_histories");
        modelBuilder.Entity<AuditLog>().ToTable("audit_logs");
    }
}
