/*
 * Checks the schema and repositories against the test database. Every mapped table and four
 * further tables must exist, along with the seeded administrator. Deleting an exam must also
 * remove its questions, options, sessions and answers. FindTrackedAsync, Update and Remove must
 * persist as expected, including an Update on an entity still staged as Added.
 */
using System.Security.Cryptography;
using System.Text;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT.Tests;

public class DataLayerTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public DataLayerTests(TestDatabase db) => _db = db;

    [Fact]
    public async Task FreshDatabase_HasEveryTableAndTheSeededAdministrator()
    {
        using var context = _db.CreateContext();
        // Lists the table names in the public schema; the column is aliased Value because that is
        // the name SqlQuery reads for a scalar result type.
        var tables = await context.Database
            .SqlQuery<string>($"SELECT table_name::text AS \"Value\" FROM information_schema.tables WHERE table_schema = 'public'")
            .ToListAsync();
        // The four extra names are tables with no entity type in the model, so the model must map
        // 19 tables for the count below to be 23.
        var expected = context.Model.GetEntityTypes().Select(t => t.GetTableName()!)
            .Concat(["client_settings", "connection_logs", "virtual_class_sessions", "virtual_class_participants"]);
        Assert.Empty(expected.Except(tables));
        Assert.Equal(23, expected.Count());

        var admin = await _db.CreateUnitOfWork().Users.FirstOrDefaultAsync(u => u.Username == "admin");
        Assert.NotNull(admin);
        Assert.Equal(UserRole.Admin, admin.Role);
        Assert.True(admin.IsActive);
        // README "First login" password, hashed as AuthenticationService hashes it
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("Admin@123"))), admin.PasswordHash);
    }

    [Fact]
    public async Task ExamWithQuestions_ReadsBack_AndDeletingItRemovesWhatHangsUnderIt()
    {
        var uow = _db.CreateUnitOfWork();
        var exam = new Exam { Title = "Maths", DurationMinutes = 30 };
        // Question and options are added through navigation collections, so one save inserts the
        // exam, question and options with their foreign keys filled in.
        exam.Questions.Add(new Question
        {
            QuestionText = "1+1?", Type = QuestionType.MultipleChoice, Marks = 1,
            Options = { new QuestionOption { OptionText = "2", IsCorrect = true }, new QuestionOption { OptionText = "3" } }
        });
        var student = new User { Username = "cand1", FullName = "Candidate", Role = UserRole.Candidate };
        await uow.Exams.AddAsync(exam);
        await uow.Users.AddAsync(student);
        // Saved first so that exam.Id and student.Id are assigned before the session refers to
        // them.
        await uow.SaveChangesAsync();
        var session = new ExamSession { ExamId = exam.Id, StudentId = student.Id, StartTime = DateTime.UtcNow };
        await uow.ExamSessions.AddAsync(session);
        await uow.SaveChangesAsync();
        var question = exam.Questions.Single();
        await uow.Answers.AddAsync(new Answer { ExamSessionId = session.Id, QuestionId = question.Id, SelectedOptionId = question.Options.First().Id });
        await uow.SaveChangesAsync();

        var reader = _db.CreateUnitOfWork();
        var questions = (await reader.Questions.FindAsync(q => q.ExamId == exam.Id)).ToList();
        Assert.Equal("1+1?", Assert.Single(questions).QuestionText);
        var options = await reader.QuestionOptions.FindAsync(o => o.QuestionId == questions[0].Id);
        Assert.Equal(["2", "3"], options.Select(o => o.OptionText).Order());

        // Loaded untracked and without children, so EF tracks no dependents to delete; the zero
        // counts below can only hold if the database cascades the delete.
        var loaded = (await reader.Exams.GetAllAsync()).Single(e => e.Id == exam.Id);
        reader.Exams.Remove(loaded);
        await reader.SaveChangesAsync();

        var check = _db.CreateUnitOfWork();
        Assert.Null(await check.Exams.GetByIdAsync(exam.Id));
        Assert.Equal(0, await check.Questions.CountAsync(q => q.ExamId == exam.Id));
        Assert.Equal(0, await check.QuestionOptions.CountAsync(o => o.QuestionId == question.Id));
        Assert.Equal(0, await check.ExamSessions.CountAsync(s => s.ExamId == exam.Id));
        Assert.Equal(0, await check.Answers.CountAsync(a => a.ExamSessionId == session.Id));
    }

    [Fact]
    public async Task FindTrackedUpdateAndRemove_PersistAsCallersExpect()
    {
        var uow = _db.CreateUnitOfWork();
        var center = new Center { Name = "A", Code = "AAA111" };
        await uow.Centers.AddAsync(center);
        var sms = new SMSNotification { RecipientId = 1, Message = "hello" };
        await uow.SMSNotifications.AddAsync(sms);
        sms.Status = SMSStatus.Sent;
        uow.SMSNotifications.Update(sms); // still Added: must be inserted, not updated
        await uow.SaveChangesAsync();

        var u1 = _db.CreateUnitOfWork();
        // Tracked read: the change to Name is saved without calling Update.
        var tracked = await u1.Centers.FindTrackedAsync(c => c.Id == center.Id);
        tracked!.Name = "Tracked";
        await u1.SaveChangesAsync();
        Assert.Equal("Tracked", (await _db.CreateUnitOfWork().Centers.GetByIdAsync(center.Id))!.Name);
        Assert.Equal(SMSStatus.Sent, (await _db.CreateUnitOfWork().SMSNotifications.GetByIdAsync(sms.Id))!.Status);

        var u2 = _db.CreateUnitOfWork();
        // Untracked read followed by Update: the repository attaches the instance and marks it
        // modified.
        var detached = (await u2.Centers.FindAsync(c => c.Id == center.Id)).Single();
        detached.Name = "Updated";
        u2.Centers.Update(detached);
        await u2.SaveChangesAsync();
        Assert.Equal("Updated", (await _db.CreateUnitOfWork().Centers.GetByIdAsync(center.Id))!.Name);

        var u3 = _db.CreateUnitOfWork();
        // Remove attaches the untracked instance from GetByIdAsync and marks it deleted.
        u3.Centers.Remove((await u3.Centers.GetByIdAsync(center.Id))!);
        await u3.SaveChangesAsync();
        Assert.Null(await _db.CreateUnitOfWork().Centers.GetByIdAsync(center.Id));
    }
}
