/*
 * Gives each server test a live server plus helpers that seed data. xUnit builds one TestDatabase
 * per test class and a new instance of the class per test. InitializeAsync therefore starts a
 * fresh server for every test against a database that all of the class's tests share, and
 * DisposeAsync tears that server down. Hub connections opened through ConnectHubAsync are recorded
 * so they close before the server stops.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CBT.Admin.Server;
using CBT.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace CBT.Tests;

/// <summary>
/// Runs the admin's ServerHost on a free loopback port against a test database, with a real HttpClient
/// and SignalR clients; puts candidates and tests in the database as the admin's dialogs save them.
/// </summary>
public abstract class ServerTestBase : IClassFixture<TestDatabase>, IAsyncLifetime
{
    protected readonly TestDatabase Db;
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    protected HttpClient Http = null!;
    private ServerHost _server = null!;
    private string _baseUrl = string.Empty;
    /// <summary>
    /// Every hub opened by ConnectHubAsync, disposed in DisposeAsync.
    /// </summary>
    private readonly List<HubConnection> _hubs = new();

    protected ServerTestBase(TestDatabase db) => Db = db;

    public async Task InitializeAsync()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped straight away so the
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _baseUrl = $"http://127.0.0.1:{port}";
        _server = new ServerHost(_baseUrl, Db.ConnectionString);
        await _server.StartAsync();
        Http = new HttpClient { BaseAddress = new Uri(_baseUrl) };
    }

    public async Task DisposeAsync()
    {
        // Hubs close first, while the server is still running to handle their disconnects; then
        // the client closes, and the server stops last.
        foreach (var hub in _hubs)
        {
            await hub.DisposeAsync();
        }
        Http.Dispose();
        await _server.StopAsync();
    }

    protected async Task<HubConnection> ConnectHubAsync()
    {
        var hub = new HubConnectionBuilder().WithUrl(_baseUrl + "/examhub").Build();
        await hub.StartAsync();
        _hubs.Add(hub);
        return hub;
    }

    /// <summary>
    /// Throws TimeoutException if nothing completes the source within ten seconds, so a missing
    /// message fails the test instead of hanging it.
    /// </summary>
    protected static async Task<T> WithinAsync<T>(TaskCompletionSource<T> received)
    {
        return await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    // As CandidateDialogViewModel saves a new candidate
    protected async Task<User> AddCandidateAsync(string? className = "JSS 1", int? centerId = null)
    {
        // REG followed by eight upper-case hex characters; the username is the same string in
        // lower case.
        var registrationNumber = "REG" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var user = new User
        {
            FullName = "Candidate " + registrationNumber,
            Email = string.Empty,
            Username = registrationNumber.ToLowerInvariant(),
            RegistrationNumber = registrationNumber,
            ClassName = className,
            Role = UserRole.Candidate,
            IsActive = true,
            CenterId = centerId,
            PasswordHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()))),
            CreatedAt = DateTime.UtcNow
        };
        // Each helper call uses its own unit of work and saves at once, so callers can use the
        // returned user's Id straight away.
        var uow = Db.CreateUnitOfWork();
        await uow.Users.AddAsync(user);
        await uow.SaveChangesAsync();
        return user;
    }

    // As TestDialogViewModel saves a new test (its default mode), then QuestionDialogViewModel its questions:
    // multiple-choice questions of 10 marks with the first option correct, and a last free-text question
    protected async Task<Exam> AddExamAsync(Action<Exam>? configure = null, int choiceQuestions = 2, bool textQuestion = true)
    {
        // TotalMarks is worked out from the arguments before configure runs: the defaults give (2
        // + 1) × 10 = 30. Configure can then override any field set here.
        var exam = new Exam
        {
            Title = "Test " + Guid.NewGuid().ToString("N")[..6],
            DurationMinutes = 30,
            PassingScore = 10,
            TotalMarks = (choiceQuestions + (textQuestion ? 1 : 0)) * 10,
            ExamMode = ExamMode.AllQuestions,
            IsActive = true,
            ShowResults = true,
            AllowCandidateCorrections = true,
            CreatedBy = 1,
            CreatedAt = DateTime.UtcNow
        };
        configure?.Invoke(exam);

        var uow = Db.CreateUnitOfWork();
        await uow.Exams.AddAsync(exam);
        await uow.SaveChangesAsync();

        for (var i = 1; i <= choiceQuestions + (textQuestion ? 1 : 0); i++)
        {
            var isText = i > choiceQuestions;
            var question = new Question
            {
                ExamId = exam.Id,
                QuestionText = "Question " + i,
                Type = isText ? QuestionType.Essay : QuestionType.MultipleChoice,
                Marks = 10,
                OrderIndex = i
            };
            await uow.Questions.AddAsync(question);
            // Saved before its options so that question.Id is set for their QuestionId.
            await uow.SaveChangesAsync();
            // The free-text question gets no options.
            if (isText) continue;
            // Four options per choice question, with only the first marked correct.
            for (var j = 1; j <= 4; j++)
            {
                await uow.QuestionOptions.AddAsync(new QuestionOption
                {
                    QuestionId = question.Id,
                    OptionText = $"Option {i}.{j}",
                    IsCorrect = j == 1,
                    OrderIndex = j
                });
            }
            await uow.SaveChangesAsync();
        }

        return exam;
    }
}
