/*
 * Tests the results screens' view models against the test database and the file system. It covers
 * the per-exam listing with grading status and manual grading that recomputes score, percentage
 * and pass flag. It also covers email drafts written as .eml files and candidate selection for
 * export. SeedSubmissionAsync writes one student's submission to a new or an existing exam, so two
 * calls can share one exam.
 */
using CBT.Admin.ViewModels;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT.Tests;

public class ResultsJobTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public ResultsJobTests(TestDatabase db) => _db = db;

    // An exam with a 2-mark multiple-choice question (answered right) and a 5-mark short answer (not yet marked)
    private async Task<(Exam Exam, ExamSession Session, User Student)> SeedSubmissionAsync(ExamSessionStatus status, Exam? exam = null)
    {
        using var context = _db.CreateContext();
        // A null exam creates a fresh one with a random title suffix, so tests sharing the
        // database do not collide. A passed exam is attached instead, so its existing questions
        // are reused rather than inserted again.
        if (exam == null)
        {
            exam = new Exam { Title = "Biology " + Guid.NewGuid().ToString("N")[..6], TotalMarks = 7, PassingScore = 5 };
            exam.Questions.Add(new Question { QuestionText = "Cells?", Type = QuestionType.MultipleChoice, Marks = 2, OrderIndex = 1 });
            exam.Questions.Add(new Question { QuestionText = "Explain osmosis", Type = QuestionType.ShortAnswer, Marks = 5, OrderIndex = 2 });
            context.Add(exam);
        }
        else
        {
            context.Attach(exam);
        }
        // The username gets a random suffix because each call adds another student, possibly to
        // the same exam.
        var student = new User
        {
            Username = "c" + Guid.NewGuid().ToString("N")[..8], FullName = "Ada Obi", RegistrationNumber = "REG1",
            Phone = "08031234567", Email = "ada@example.com", Role = UserRole.Student
        };
        context.Add(student);
        await context.SaveChangesAsync();

        // Score starts at 2, the marks of the correct multiple-choice answer, with the short
        // answer still at 0.
        var session = new ExamSession
        {
            ExamId = exam.Id, StudentId = student.Id, Status = status, StartTime = DateTime.UtcNow.AddMinutes(-30),
            SubmittedTime = DateTime.UtcNow, TotalMarks = 7, Score = 2
        };
        context.Add(session);
        await context.SaveChangesAsync();
        // Ordering by OrderIndex puts the multiple-choice question first, so questions[0] gets the
        // correct answer and questions[1] the text answer.
        var questions = exam.Questions.OrderBy(q => q.OrderIndex).ToList();
        context.AddRange(
            new Answer { ExamSessionId = session.Id, QuestionId = questions[0].Id, IsCorrect = true, MarksObtained = 2 },
            new Answer { ExamSessionId = session.Id, QuestionId = questions[1].Id, TextAnswer = "Water moves", MarksObtained = 0 });
        await context.SaveChangesAsync();
        return (exam, session, student);
    }

    [Fact]
    public async Task PerTestResults_ListSubmittedSessions_AndShowGradedOnesAsGraded()
    {
        var (exam, submitted, _) = await SeedSubmissionAsync(ExamSessionStatus.Submitted);
        // The second submission reuses the exam and is already Graded, giving one pending row and
        // one completed row.
        await SeedSubmissionAsync(ExamSessionStatus.Graded, exam);

        var viewModel = new TestResultsForExamViewModel(_db.CreateUnitOfWork(), null!, exam.Id, exam.Title);
        await viewModel.InitializeAsync();

        Assert.Equal(2, viewModel.TotalSubmissions);
        var pending = viewModel.Candidates.Single(c => c.ExamSessionId == submitted.Id);
        Assert.True(pending.RequiresManualGrading);
        Assert.Equal("Completed", viewModel.Candidates.Single(c => c.ExamSessionId != submitted.Id).ManualGradingStatus);
        Assert.True(viewModel.GradeCandidateCommand.CanExecute(pending));
    }

    [Fact]
    public async Task ManualGradingSave_RecomputesScoreAndPercentage_AndMarksSessionGraded()
    {
        var (exam, session, student) = await SeedSubmissionAsync(ExamSessionStatus.Submitted);
        var viewModel = new ManualGradingViewModel(_db.CreateUnitOfWork(), null, exam.Id, session.Id, exam.Title,
            student.FullName, "REG1", exam.TotalMarks, exam.PassingScore);
        bool? closedWith = null;
        viewModel.RequestClose += (_, result) => closedWith = result;

        await viewModel.InitializeAsync();
        // The view model lists a single question for this session, the short answer.
        var question = Assert.Single(viewModel.Questions);
        question.MarksAwarded = 4;
        // The 2 marks from the multiple-choice answer plus the 4 just awarded give 6.
        Assert.Equal(6, viewModel.CurrentScore);
        await viewModel.SaveCommand.ExecuteAsync(null);

        Assert.True(closedWith);
        using var context = _db.CreateContext();
        var saved = await context.ExamSessions.AsNoTracking().SingleAsync(s => s.Id == session.Id);
        Assert.Equal(6, saved.Score);
        // 6 of 7 marks is 85.714…%, stored to two places as 85.71; the session counts as passed
        // against a PassingScore of 5.
        Assert.Equal(85.71m, saved.Percentage);
        Assert.True(saved.IsPassed);
        Assert.Equal(ExamSessionStatus.Graded, saved.Status);
        var answer = await context.Answers.AsNoTracking().SingleAsync(a => a.ExamSessionId == session.Id && a.TextAnswer != null);
        Assert.Equal(4, answer.MarksObtained);
        // Awarding 4 of 5 marks still leaves IsCorrect false.
        Assert.False(answer.IsCorrect);
    }

    [Fact]
    public async Task BulkEmail_WritesAnEmlDraftPerSelectedCandidate()
    {
        var candidate = new CandidateResultViewModel
        {
            CandidateName = "Ada Obi", RegistrationNumber = "REG1", Email = "ada@example.com", Score = 6, TotalMarks = 7, Percentage = 85.71
        };
        var title = "Drafts " + Guid.NewGuid().ToString("N")[..8];
        // a second candidate of the same name gets a draft of their own
        var namesake = new CandidateResultViewModel
        {
            CandidateName = "Ada Obi", RegistrationNumber = "REG2", Email = "ada.obi@example.com", Score = 3, TotalMarks = 7, Percentage = 42.86
        };
        // The middle candidate has no email, so only two drafts are expected.
        var summary = new TestResultSummaryViewModel { ExamTitle = title, Candidates = new[] { candidate, new CandidateResultViewModel { CandidateName = "No Mail" }, namesake } };
        // The placeholders are filled per candidate; for the first candidate, 6, 7 and 85.71 give
        // the text checked below.
        var viewModel = new TestResultBulkEmailViewModel(summary) { BodyTemplate = "Dear {name}, {score} of {total} ({percentage}%)" };

        await viewModel.GenerateDraftsCommand.ExecuteAsync(null);

        // Drafts go to a folder named after the exam title plus a suffix, under logs/email-drafts
        // beside the test binaries. The random title lets Assert.Single find this run's folder,
        // and the finally block deletes it.
        var root = Path.Combine(AppContext.BaseDirectory, "logs", "email-drafts");
        var folder = Assert.Single(Directory.GetDirectories(root, title + "_*"));
        try
        {
            var drafts = Directory.GetFiles(folder, "*.eml").Select(File.ReadAllText).ToList();
            Assert.Equal(2, drafts.Count);
            var draft = Assert.Single(drafts, d => d.Contains("To: ada@example.com"));
            Assert.Contains("Dear Ada Obi, 6 of 7 (85.71%)", draft);
            Assert.Contains("Dear Ada Obi, 3 of 7 (42.86%)", Assert.Single(drafts, d => d.Contains("To: ada.obi@example.com")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ResultDetail_UntickingOneCandidate_LeavesTheOthersSelectedForExport()
    {
        var summary = new TestResultSummaryViewModel
        {
            ExamTitle = "Chemistry",
            Candidates = new[] { "Ada", "Bola", "Chi" }.Select(n => new CandidateResultViewModel { CandidateName = n }).ToList()
        };
        var viewModel = new TestResultDetailViewModel(summary);

        // Unticking one of three candidates must clear SelectAll but leave the other two selected.
        viewModel.Candidates.Single(c => c.CandidateName == "Bola").IsSelected = false;

        Assert.False(viewModel.SelectAll);
        Assert.Equal(new[] { "Ada", "Chi" }, viewModel.SelectedCandidates.Select(c => c.CandidateName).OrderBy(n => n));
    }
}
