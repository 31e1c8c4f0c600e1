using CBT.Shared.Models;

namespace CBT.Tests;

/// <summary>
/// Moving a test's questions with the one unit of work the Test page holds, as QuestionsManagementViewModel moves them
/// (its own methods reach message boxes, which cannot load here)
/// </summary>
public class TestQuestionManagementTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public TestQuestionManagementTests(TestDatabase db) => _db = db;

    [Fact]
    public async Task MovingAQuestionDownTwice_PutsItLast()
    {
        var exam = new Exam { Title = "Order", CreatedBy = 1 };
        using (var seed = _db.CreateContext())
        {
            seed.Exams.Add(exam);
            seed.SaveChanges();
            seed.Questions.AddRange(
                new Question { ExamId = exam.Id, QuestionText = "A", OrderIndex = 1, Marks = 1 },
                new Question { ExamId = exam.Id, QuestionText = "B", OrderIndex = 2, Marks = 1 },
                new Question { ExamId = exam.Id, QuestionText = "C", OrderIndex = 3, Marks = 1 });
            seed.SaveChanges();
        }

        // as MoveQuestionDownAsync does it, twice, on the reloaded (untracked) questions
        var unitOfWork = _db.CreateUnitOfWork();
        for (var move = 0; move < 2; move++)
        {
            var questions = (await unitOfWork.Questions.FindAsync(q => q.ExamId == exam.Id)).ToList();
            var question = questions.Single(q => q.QuestionText == "A");
            var next = questions.Single(q => q.OrderIndex == question.OrderIndex + 1);
            (question.OrderIndex, next.OrderIndex) = (next.OrderIndex, question.OrderIndex);
            unitOfWork.Questions.Update(question);
            unitOfWork.Questions.Update(next);
            await unitOfWork.SaveChangesAsync();
        }

        using var check = _db.CreateContext();
        Assert.Equal("BCA", string.Concat(check.Questions.Where(q => q.ExamId == exam.Id).OrderBy(q => q.OrderIndex).Select(q => q.QuestionText)));
    }
}
