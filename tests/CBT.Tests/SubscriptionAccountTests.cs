/*
 * Drives SubscriptionAccountService through the service graph that SubscriptionAppServices.Build
 * assembles, against PostgreSQL and the ServicesCloudApi fixture. Before each test the
 * subscription tables are emptied, so every test starts with no account and no package and adds
 * the packages it needs. The cloud refuses login and payment sync, so accounts come from the local
 * Free Trial package. The tests check trial creation, that logout never extends an expired trial,
 * plan limits and their audit events, the limit enforced inside IUnitOfWork.SaveChangesAsync, and
 * refusals for expired or planless accounts.
 */
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CBT.Tests;

/// <summary>
/// Subscription account, trial and plan limits (SubscriptionAccountService) against PostgreSQL and the cloud stand-in
/// </summary>
public class SubscriptionAccountTests : IClassFixture<TestDatabase>, IClassFixture<ServicesCloudApi>
{
    private readonly TestDatabase _db;
    private readonly ServiceProvider _services;
    private readonly ISubscriptionAccountService _accounts;

    public SubscriptionAccountTests(TestDatabase db, ServicesCloudApi cloud)
    {
        _db = db;
        // xUnit creates a new instance of the test class for each test, so Reset runs before every
        // test and the singleton services are new each time.
        SubscriptionAppServices.Reset(db);
        _services = SubscriptionAppServices.Build(SubscriptionAppServices.Settings(db, cloud));
        _accounts = _services.GetRequiredService<ISubscriptionAccountService>();
    }

    /// <summary>
    /// The name is reused as username, registration number and the local part of the e-mail.
    /// </summary>
    private static User Candidate(string name) =>
        new() { Username = name, FullName = name, Email = $"{name}@example.org", RegistrationNumber = name, Role = UserRole.Candidate };

    [Fact]
    public async Task FirstRun_CloudRefuses_TrialAccountIsCreatedFromFreeTrialPackage()
    {
        // Free Trial lasts 14 days and allows 2 candidates and 1 exam; without a package of this
        // name no trial is created, as the next test shows.
        var trial = SubscriptionAppServices.AddPackage(_db, "Free Trial", 14, 2, 1);

        Assert.True(await _accounts.AutoLoginIfEmptyAsync());
        // A second call finds the account already present and still returns true without adding a
        // row, which Assert.Single below confirms.
        Assert.True(await _accounts.AutoLoginIfEmptyAsync());

        var accounts = (await _db.CreateUnitOfWork().SubscriptionAccounts.GetAllAsync()).ToList();
        var account = Assert.Single(accounts);
        Assert.Equal((SubscriptionStatusService.TrialEmail, "Free Trial", "trial", trial.Id), (account.Email, account.PlanName, account.PaymentMethod, account.PlanId));
        // The end date falls 14 days after creation, with 0.1 day of slack for the time the test
        // takes.
        Assert.InRange(account.EndDate!.Value, DateTime.UtcNow.AddDays(13.9), DateTime.UtcNow.AddDays(14));
    }

    [Fact]
    public async Task FirstRun_WithoutFreeTrialPackage_NoAccountAndGatedActionsStayBlocked()
    {
        // With no Free Trial package no account can be made, so the call returns false and every
        // gated action below is refused.
        Assert.False(await _accounts.AutoLoginIfEmptyAsync());

        Assert.Null(await _accounts.GetCurrentAccountAsync());
        Assert.False((await _accounts.CanAddCandidatesAsync(1)).IsAllowed);
        Assert.False((await _accounts.CanAddExamsAsync(1)).IsAllowed);
        var status = await _services.GetRequiredService<ISubscriptionStatusService>().GetSubscriptionStatusAsync();
        Assert.False(status.CanCreateContent);
    }

    [Fact]
    public async Task Login_IsRefusedByTheCloud_LogoutNeverRestartsAnExpiredTrial()
    {
        SubscriptionAppServices.AddPackage(_db, "Free Trial", 14, 2, 1);
        await _accounts.AutoLoginIfEmptyAsync();
        var unitOfWork = _db.CreateUnitOfWork();
        var trial = (await unitOfWork.SubscriptionAccounts.GetAllAsync()).Single();
        // Backdating the end date to yesterday makes the trial expired.
        trial.EndDate = DateTime.UtcNow.AddDays(-1);
        unitOfWork.SubscriptionAccounts.Update(trial);
        await unitOfWork.SaveChangesAsync();

        Assert.False(await _accounts.LoginAsync("owner@example.org", "secret"));
        await _accounts.LogoutAsync();
        // Returning to the trial reuses the existing row, keeping the same Id, AccountId and
        // backdated end date, which are compared within 1 ms because the database stores
        // timestamps at a coarser precision than .NET ticks.
        Assert.True(await _accounts.LogoutToTrialAsync());
        Assert.True(await _accounts.AutoLoginIfEmptyAsync());

        var account = Assert.Single(await _db.CreateUnitOfWork().SubscriptionAccounts.GetAllAsync());
        Assert.Equal((trial.Id, trial.AccountId), (account.Id, account.AccountId));
        Assert.Equal(trial.EndDate!.Value, account.EndDate!.Value, TimeSpan.FromMilliseconds(1));
        // The trial is still expired, so both limit checks remain refused.
        Assert.False((await _accounts.CanAddCandidatesAsync(1)).IsAllowed);
        Assert.False((await _accounts.CanAddExamsAsync(1)).IsAllowed);
    }

    [Fact]
    public async Task PaymentHistorySync_IsRefused_NothingWritten()
    {
        SubscriptionAppServices.AddPackage(_db, "Free Trial", 14, 2, 1);
        await _accounts.AutoLoginIfEmptyAsync();

        // The refused sync must leave PaymentHistories empty.
        Assert.False(await _accounts.SyncPaymentHistoryAsync());

        Assert.Empty(await _db.CreateUnitOfWork().PaymentHistories.GetAllAsync());
    }

    [Fact]
    public async Task Limits_AllowedUnderThePlan_RefusedPastIt_EachCheckAudited()
    {
        SubscriptionAppServices.AddPackage(_db, "Free Trial", 14, 2, 1);
        await _accounts.AutoLoginIfEmptyAsync();
        var unitOfWork = _db.CreateUnitOfWork();
        await unitOfWork.Users.AddAsync(Candidate("cand1"));
        await unitOfWork.SaveChangesAsync();

        // One stored candidate plus 1 requested makes 2, which is within MaxStudents 2, so the
        // check allows it and reports count 1 and limit 2. Asking for 2 makes 3 and is refused.
        Assert.Equal((true, 1, 2), Pick(await _accounts.CanAddCandidatesAsync(1)));
        var refused = await _accounts.CanAddCandidatesAsync(2);
        Assert.Equal((false, 1, 2), Pick(refused));
        Assert.Contains("Limit reached", refused.Message);
        // No exams exist after Reset, so 1 fits MaxExams 1 and 2 does not.
        Assert.True((await _accounts.CanAddExamsAsync(1)).IsAllowed);
        Assert.False((await _accounts.CanAddExamsAsync(2)).IsAllowed);

        var events = (await _db.CreateUnitOfWork().AuditLogs.GetAllAsync()).Select(a => a.EventType).ToList();
        // Each check logs a LIMIT_CHECK event and each refusal adds a LIMIT_EXCEEDED event, giving
        // two checks and one refusal per kind.
        Assert.Equal(2, events.Count(e => e == "CANDIDATE_LIMIT_CHECK"));
        Assert.Equal(1, events.Count(e => e == "CANDIDATE_LIMIT_EXCEEDED"));
        Assert.Equal(2, events.Count(e => e == "EXAM_LIMIT_CHECK"));
        Assert.Equal(1, events.Count(e => e == "EXAM_LIMIT_EXCEEDED"));
    }

    /// <summary>
    /// Drops Message so the result can be compared with a plain triple.
    /// </summary>
    private static (bool, int, int?) Pick((bool IsAllowed, int CurrentCount, int? MaxLimit, string Message) r) =>
        (r.IsAllowed, r.CurrentCount, r.MaxLimit);

    [Fact]
    public async Task UnitOfWorkBuiltAsTheAppBuildsIt_RefusesToSaveCandidatesPastTheLimit()
    {
        SubscriptionAppServices.AddPackage(_db, "Free Trial", 14, 2, 1);
        await _accounts.AutoLoginIfEmptyAsync();
        // A unit of work resolved from the provider carries the account service as its candidate
        // limit validator; one built by TestDatabase.CreateUnitOfWork does not.
        var unitOfWork = _services.GetRequiredService<IUnitOfWork>();
        await unitOfWork.Users.AddAsync(Candidate("cand1"));
        await unitOfWork.Users.AddAsync(Candidate("cand2"));
        // Two candidates reach the limit of 2 without passing it, so this save succeeds.
        await unitOfWork.SaveChangesAsync();

        var next = _services.GetRequiredService<IUnitOfWork>();
        await next.Users.AddAsync(Candidate("cand3"));
        // A third candidate would make 3, so SaveChangesAsync throws and the candidate count stays
        // at 2.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(next.SaveChangesAsync);

        Assert.Contains("Limit reached", error.Message);
        Assert.Equal(2, (await _db.CreateUnitOfWork().Users.FindAsync(u => u.Role == UserRole.Candidate)).Count());
    }

    [Fact]
    public async Task Limits_AreRefusedForAnExpiredAccountAndForAnAccountWithoutPlan()
    {
        var plan = SubscriptionAppServices.AddPackage(_db, "Standard", 30, 100, 100);
        var unitOfWork = _db.CreateUnitOfWork();
        // An account on an existing plan whose end date was yesterday.
        await unitOfWork.SubscriptionAccounts.AddAsync(new SubscriptionAccount
            { AccountId = "A-1", Email = "owner@example.org", PlanId = plan.Id, PlanName = plan.Name, EndDate = DateTime.UtcNow.AddDays(-1) });
        await unitOfWork.SaveChangesAsync();

        var expired = await _accounts.CanAddCandidatesAsync(1);
        Assert.False(expired.IsAllowed);
        Assert.Contains("expired", expired.Message);

        // LogoutAsync runs before A-2 is added, so the exam check below is made against A-2.
        await _accounts.LogoutAsync();
        await unitOfWork.SubscriptionAccounts.AddAsync(new SubscriptionAccount
            { AccountId = "A-2", Email = "owner@example.org", PlanId = plan.Id + 1000, PlanName = "Gone", EndDate = DateTime.UtcNow.AddDays(10) });
        await unitOfWork.SaveChangesAsync();

        var noPlan = await _accounts.CanAddExamsAsync(1);
        Assert.False(noPlan.IsAllowed);
        Assert.Contains("No subscription plan", noPlan.Message);
    }
}
