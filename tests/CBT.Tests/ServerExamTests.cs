/*
 * Runs the exam flow end to end over HTTP: listing exams for a candidate, fetching questions and
 * question images, starting or resuming a session, submitting answers, finishing and reading
 * results, listing sessions and corrections, and reporting a screen violation. Exams and
 * candidates come from AddExamAsync and AddCandidateAsync. Unless a test overrides it, each exam
 * has two ten-mark choice questions with the first option correct plus one essay, worth 30 marks
 * in all. The start, submit and finish helpers assert a 200 status themselves, so a refusal shows
 * either as a false submit result or through a direct request.
 */
using System.Net;
using System.Net.Http.Json;
using CBT.Admin.ViewModels;
using CBT.Shared.DTOs;
using CBT.Shared.Models;

namespace CBT.Tests;

public class ServerExamTests : ServerTestBase
{
    public ServerExamTests(TestDatabase db) : base(db) { }

    /// <summary>
    /// Sends an anonymous object, so only ExamId and UserId go in the JSON body.
    /// </summary>
    private async Task<ExamSessionStateDto> StartAsync(int examId, int userId)
    {
        var response = await Http.PostAsJsonAsync("/api/exams/start", new { ExamId = examId, UserId = userId });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<ExamSessionStateDto>())!;
    }

    /// <summary>
    /// A refused answer still comes back with 200; the refusal is the false body.
    /// </summary>
    private async Task<bool> SubmitAsync(SubmitAnswerRequest request)
    {
        var response = await Http.PostAsJsonAsync("/api/exams/submit-answer", request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<bool>();
    }

    private async Task<ExamResultDto> FinishAsync(int sessionId)
    {
        var response = await Http.PostAsJsonAsync("/api/exams/finish", new { SessionId = sessionId });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<ExamResultDto>())!;
    }

    [Fact]
    public async Task ListExams_ShowsOnlyActiveScheduledClassAllowedExams_WithAccreditation()
    {
        // The candidate is in class "JSS 1". The query below writes it as "JSS1" without the
        // space, yet open, which lists "JSS 1,JSS 2", must still be returned.
        var candidate = await AddCandidateAsync("JSS 1");
        var open = await AddExamAsync(e =>
        {
            e.ScheduleStartDate = DateTime.UtcNow.AddHours(-1);
            e.ScheduleEndDate = DateTime.UtcNow.AddHours(1);
            e.AllowedClasses = "JSS 1,JSS 2";
        });
        // Sets no schedule or class limit; it must be listed and flagged as accredited because of
        // the accreditation row added below.
        var accredited = await AddExamAsync(e => { e.RequiresAccreditation = true; e.ExamMode = ExamMode.Standard; });
        var inactive = await AddExamAsync(e => e.IsActive = false);
        // Starts a day from now, so it is not yet open.
        var later = await AddExamAsync(e => e.ScheduleStartDate = DateTime.UtcNow.AddDays(1));
        var otherClass = await AddExamAsync(e => e.AllowedClasses = "SS 3");
        var uow = Db.CreateUnitOfWork();
        await uow.ExamCandidateAccreditations.AddAsync(new ExamCandidateAccreditation { ExamId = accredited.Id, StudentId = candidate.Id, IsAccredited = true });
        await uow.SaveChangesAsync();

        var exams = (await Http.GetFromJsonAsync<List<ExamDto>>($"/api/exams?className=JSS1&userId={candidate.Id}"))!;
        var ids = exams.Select(e => e.Id).ToList();

        Assert.Contains(open.Id, ids);
        Assert.Contains(accredited.Id, ids);
        Assert.DoesNotContain(inactive.Id, ids);
        Assert.DoesNotContain(later.Id, ids);
        Assert.DoesNotContain(otherClass.Id, ids);
        Assert.True(exams.Single(e => e.Id == accredited.Id).IsAccredited);
        // Two choice questions plus the essay give 3.
        Assert.Equal(3, exams.Single(e => e.Id == open.Id).QuestionCount);
    }

    [Fact]
    public async Task ExamQuestionsAndQuestionImage_AreServed()
    {
        var exam = await AddExamAsync();
        // The image goes where the admin's question screens keep images, one folder per exam; the
        // finally block deletes the folder even when an assertion fails.
        var imagesRoot = Path.Combine(QuestionsManagementViewModel.QuestionImagesRoot, $"Exam_{exam.Id}");
        Directory.CreateDirectory(imagesRoot);
        var imagePath = Path.Combine(imagesRoot, "1.png");
        var imageBytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        await File.WriteAllBytesAsync(imagePath, imageBytes);
        try
        {
            var uow = Db.CreateUnitOfWork();
            var first = (await uow.Questions.FindAsync(q => q.ExamId == exam.Id && q.OrderIndex == 1)).Single();
            // ImageUrl holds the absolute file path, and the same path is then passed back,
            // URL-escaped, as the image endpoint's query.
            first.ImageUrl = imagePath;
            uow.Questions.Update(first);
            await uow.SaveChangesAsync();

            var questions = (await Http.GetFromJsonAsync<List<QuestionDto>>($"/api/exams/{exam.Id}/questions"))!;
            Assert.Equal(new[] { 1, 2, 3 }, questions.Select(q => q.OrderIndex));
            Assert.Equal(4, questions[0].Options.Count);
            Assert.Equal(imagePath, questions[0].ImageUrl);

            var image = await Http.GetAsync("/api/images/questions?path=" + Uri.EscapeDataString(questions[0].ImageUrl!));
            Assert.Equal(HttpStatusCode.OK, image.StatusCode);
            // The test expects the content type to follow the .png extension and the bytes to come
            // back unchanged.
            Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
            Assert.Equal(imageBytes, await image.Content.ReadAsByteArrayAsync());
        }
        finally
        {
            Directory.Delete(imagesRoot, true);
        }
    }

    [Fact]
    public async Task ExamQuestions_UnknownExam_IsNotFound()
    {
        // Assumes no exam with this id exists in the test database.
        var response = await Http.GetAsync("/api/exams/999999/questions");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task StartExam_ResumesWithStoredQuestionSetAndOrder()
    {
        var candidate = await AddCandidateAsync();
        // Five choice questions and one essay, six in all, of which three are drawn, with both
        // questions and options shuffled.
        var exam = await AddExamAsync(e => { e.QuestionsToDisplay = 3; e.ShuffleQuestions = true; e.ShuffleOptions = true; }, choiceQuestions: 5);

        var started = await StartAsync(exam.Id, candidate.Id);
        Assert.Equal(3, started.SelectedQuestionIds.Count);
        // The returned questions follow the stored selection order.
        Assert.Equal(started.SelectedQuestionIds, started.Questions.Select(q => q.Id));

        // A second start for the same exam and candidate must resume the open session: the same
        // id, the same questions in the same order, and each question's options in the same order,
        // compared as one joined id string per question.
        var resumed = await StartAsync(exam.Id, candidate.Id);
        Assert.Equal(started.SessionId, resumed.SessionId);
        Assert.Equal(started.SelectedQuestionIds, resumed.SelectedQuestionIds);
        Assert.Equal(started.Questions.Select(q => string.Join(",", q.Options.Select(o => o.Id))),
            resumed.Questions.Select(q => string.Join(",", q.Options.Select(o => o.Id))));
    }

    [Fact]
    public async Task SubmitAnswersAndFinish_GradesOptionsStoresTextAndGivesResult()
    {
        var candidate = await AddCandidateAsync();
        var exam = await AddExamAsync();
        var session = await StartAsync(exam.Id, candidate.Id);
        var choices = session.Questions.Where(q => q.Type == QuestionType.MultipleChoice).OrderBy(q => q.Id).ToList();
        var uow = Db.CreateUnitOfWork();
        // Built from every correct option in the database, across all exams. Each question having
        // exactly one correct option, as AddExamAsync makes it, keeps the QuestionId keys unique.
        var correct = (await uow.QuestionOptions.FindAsync(o => o.IsCorrect)).ToDictionary(o => o.QuestionId, o => o.Id);
        int CorrectOption(QuestionDto q) => correct[q.Id];
        // Any option of the second question other than its correct one.
        var wrongOption = choices[1].Options.First(o => o.Id != CorrectOption(choices[1])).Id;
        var text = session.Questions.Single(q => q.Type == QuestionType.Essay);

        Assert.True(await SubmitAsync(new SubmitAnswerRequest { ExamSessionId = session.SessionId, QuestionId = choices[0].Id, SelectedOptionId = CorrectOption(choices[0]) }));
        Assert.True(await SubmitAsync(new SubmitAnswerRequest { ExamSessionId = session.SessionId, QuestionId = choices[1].Id, SelectedOptionId = wrongOption }));
        Assert.True(await SubmitAsync(new SubmitAnswerRequest { ExamSessionId = session.SessionId, QuestionId = text.Id, TextAnswer = "Photosynthesis" }));

        // Read straight from the database to see how each answer was graded on submission, before
        // finishing.
        var answers = (await uow.Answers.FindAsync(a => a.ExamSessionId == session.SessionId)).ToDictionary(a => a.QuestionId);
        Assert.Equal(10, answers[choices[0].Id].MarksObtained);
        Assert.True(answers[choices[0].Id].IsCorrect);
        Assert.Equal(0, answers[choices[1].Id].MarksObtained);
        Assert.Equal("Photosynthesis", answers[text.Id].TextAnswer);

        var result = await FinishAsync(session.SessionId);
        // One correct choice out of three ten-mark questions gives 10 of 30, or 33.333 percent
        // checked to three places, which passes against PassingScore 10. The wrong choice and the
        // essay add nothing, so the result counts one correct answer.
        Assert.Equal(10, result.Score);
        Assert.Equal(30, result.TotalMarks);
        Assert.Equal(100.0 / 3, result.Percentage, 3);
        Assert.True(result.IsPassed);
        Assert.Equal(1, result.CorrectAnswers);

        // an answer to a finished session is refused
        Assert.False(await SubmitAsync(new SubmitAnswerRequest { ExamSessionId = session.SessionId, QuestionId = choices[1].Id, SelectedOptionId = CorrectOption(choices[1]) }));
        // The finished session also blocks a new start for this exam and candidate with 400.
        var response = await Http.PostAsJsonAsync("/api/exams/start", new { ExamId = exam.Id, UserId = candidate.Id });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task SessionsAndCorrections_AreListed_WhereTheExamAllowsThem()
    {
        var candidate = await AddCandidateAsync();
        var exam = await AddExamAsync();
        // Same question content as exam, but candidates may not see corrections for it.
        var closed = await AddExamAsync(e => e.AllowCandidateCorrections = false);
        var session = await StartAsync(exam.Id, candidate.Id);
        var first = session.Questions.First(q => q.Type == QuestionType.MultipleChoice);
        // Relies on Options[0] being the first, correct option, which holds only while options
        // come back unshuffled; the corrections below then show the answer as correct.
        await SubmitAsync(new SubmitAnswerRequest { ExamSessionId = session.SessionId, QuestionId = first.Id, SelectedOptionId = first.Options[0].Id });
        // Finishing reports all three questions even though only one was answered.
        Assert.Equal(3, (await FinishAsync(session.SessionId)).TotalQuestions);
        var closedSession = await StartAsync(closed.Id, candidate.Id);
        await FinishAsync(closedSession.SessionId);

        var sessions = (await Http.GetFromJsonAsync<List<ExamSessionStateDto>>($"/api/exams/sessions?studentId={candidate.Id}"))!;
        // Both sessions are listed, compared without regard to order.
        Assert.Equal(new[] { session.SessionId, closedSession.SessionId }.Order(), sessions.Select(s => s.SessionId).Order());

        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/exams/sessions/{session.SessionId}/corrections");
        // The corrections endpoint takes the requesting user's id from this header.
        request.Headers.Add("X-User-Id", candidate.Id.ToString());
        var response = await Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var corrections = (await response.Content.ReadFromJsonAsync<ExamCorrectionsDto>())!;
        Assert.Equal(3, corrections.Questions.Count);
        var answered = corrections.Questions.Single(q => q.QuestionId == first.Id);
        Assert.True(answered.IsAttempted);
        Assert.True(answered.IsCorrect);
        Assert.NotNull(answered.CorrectAnswer);

        var refused = new HttpRequestMessage(HttpMethod.Get, $"/api/exams/sessions/{closedSession.SessionId}/corrections");
        refused.Headers.Add("X-User-Id", candidate.Id.ToString());
        // The same request for the exam with corrections turned off is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.SendAsync(refused)).StatusCode);
    }

    [Fact]
    public async Task ReportViolation_SavesTheScreenshot()
    {
        var screenshot = new byte[] { 0x89, 0x50, 0x4E, 0x47, 9, 8, 7 };
        var timestamp = new DateTime(2026, 3, 4, 10, 11, 12, 345, DateTimeKind.Utc);
        var response = await Http.PostAsJsonAsync("/api/exams/report-violation", new ScreenViolationReportDto
        {
            ExamSessionId = 4242,
            TimestampUtc = timestamp,
            ScreenshotBase64 = Convert.ToBase64String(screenshot)
        });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The server files the screenshot under the app's base directory in
        // logs/screen-violations, in a folder named for the report's UTC day. The file name is
        // violation_, the session id, an underscore and the time as hours, minutes, seconds and
        // milliseconds, so 10:11:12.345 gives 101112345. Session 4242 need not exist for the
        // report to be saved.
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "screen-violations", "2026-03-04", "violation_4242_101112345.png");
        Assert.Equal(screenshot, await File.ReadAllBytesAsync(path));
        // Removed afterwards, though only when the assertion before it passed.
        File.Delete(path);
    }
}
