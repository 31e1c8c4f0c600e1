/*
 * Checks SubscriptionStatusService, SubscriptionExpirationMonitorService and
 * SubscriptionPackageSyncService against the test database and the ServicesCloudApi fixture. Each
 * test starts with emptied subscription tables and a freshly built provider. StatusWithAsync logs
 * the account service out, stores the given account and asks for a status, so one test can walk
 * through several account states in turn. The package sync test writes the cloud's package list to
 * the fixture's PackagesFile and then deletes the file to make the cloud fail.
 */
using CBT.Admin.Services;
using CBT.Shared.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CBT.Tests;

/// <summary>
/// Subscription status, the expiration monitor and the package sync from the cloud stand-in
/// </summary>
public class SubscriptionStatusTests : IClassFixture<TestDatabase>, IClassFixture<ServicesCloudApi>
{
    private readonly TestDatabase _db;
    private readonly ServicesCloudApi _cloud;
    private readonly ServiceProvider _services;

    public SubscriptionStatusTests(TestDatabase db, ServicesCloudApi cloud)
    {
        _db = db;
        _cloud = cloud;
        SubscriptionAppServices.Reset(db);
        _services = SubscriptionAppServices.Build(SubscriptionAppServices.Settings(db, cloud));
    }

    private async Task<SubscriptionStatusResult> StatusWithAsync(SubscriptionAccount? account)
    {
        // Logging out before the next account is stored lets each step in the first test read the
        // account it has just added.
        await _services.GetRequiredService<ISubscriptionAccountService>().LogoutAsync();
        if (account != null)
        {
            var unitOfWork = _db.CreateUnitOfWork();
            await unitOfWork.SubscriptionAccounts.AddAsync(account);
            await unitOfWork.SaveChangesAsync();
        }
        return await _services.GetRequiredService<ISubscriptionStatusService>().GetSubscriptionStatusAsync();
    }

    /// <summary>
    /// A paid card account ending the given number of days from now; negative days produce one that
    /// has already expired.
    /// </summary>
    private static SubscriptionAccount Paid(int days) =>
        new() { AccountId = "A-1", Email = "owner@example.org", PlanName = "Standard", PaymentMethod = "card", EndDate = DateTime.UtcNow.AddDays(days) };

    [Fact]
    public async Task Status_ForTrialActiveExpiringExpiredAndNoAccount()
    {
        var none = await StatusWithAsync(null);
        // With no stored account the status carries a message and blocks content creation.
        Assert.Equal(("No subscription account found", false), (none.StatusMessage, none.CanCreateContent));

        SubscriptionAppServices.AddPackage(_db, "Free Trial", 14, 2, 1);
        await _services.GetRequiredService<ISubscriptionAccountService>().AutoLoginIfEmptyAsync();
        var trial = await _services.GetRequiredService<ISubscriptionStatusService>().GetSubscriptionStatusAsync();
        // The trial created from the Free Trial package reports its plan name as the message.
        Assert.Equal(("Free Trial", true, false), (trial.StatusMessage, trial.CanCreateContent, trial.IsExpired));

        var active = await StatusWithAsync(Paid(30));
        Assert.Equal(("Active", true, true), (active.StatusMessage, active.IsActive, active.CanCreateContent));

        var expiring = await StatusWithAsync(Paid(3));
        // With three days left, content is still allowed, but the message becomes an expiry
        // warning.
        Assert.Equal((3, true, false), (expiring.DaysUntilExpiration, expiring.CanCreateContent, expiring.IsExpired));
        Assert.StartsWith("Expires in 3 days", expiring.StatusMessage);

        var expired = await StatusWithAsync(Paid(-2));
        // Two days past the end date the account counts as expired by 2 days, is inactive, and
        // blocks content.
        Assert.Equal((true, 2, false, false), (expired.IsExpired, expired.DaysExpired, expired.IsActive, expired.CanCreateContent));
    }

    [Fact]
    public async Task ExpirationMonitor_MarksAnExpiredAccountExpired()
    {
        await StatusWithAsync(Paid(-2));
        var toasts = new ServicesToastRecorder();
        var monitor = new SubscriptionExpirationMonitorService(
            _services.GetRequiredService<ISubscriptionStatusService>(), _db.CreateUnitOfWork(), toasts);

        // One check marks the stored account's Status as expired and raises a warning toast giving
        // the days since expiry.
        await monitor.CheckExpirationAsync();

        Assert.Equal("expired", (await _db.CreateUnitOfWork().SubscriptionAccounts.GetAllAsync()).Single().Status);
        Assert.Contains(toasts.Messages, m => m.StartsWith("Warning: Your subscription has expired 2 days ago"));
    }

    [Fact]
    public async Task PackageSync_InsertsNewUpdatesChangedDeactivatesVanished_AndAFailingCloudChangesNothing()
    {
        SubscriptionAppServices.AddPackage(_db, "Free Trial", 14, 2, 1);
        SubscriptionAppServices.AddPackage(_db, "Legacy", 30, 50, 5);
        File.WriteAllText(_cloud.PackagesFile, """
            [ { "id": 9001, "name": "Free Trial", "price": 0, "durationDays": 30, "features": ["Trial"], "examLimit": 3, "candidateMax": 20 },
              { "id": 9002, "name": "Pro", "price": 150, "durationDays": 365, "features": ["All"], "examLimit": 100, "candidateMax": 1000 } ]
            """);
        var sync = new SubscriptionPackageSyncService(_db.CreateUnitOfWork(), SubscriptionAppServices.Settings(_db, _cloud));

        Assert.True(await sync.SyncPackagesAsync());

        // ToDictionary throws on a repeated name, so getting a single Free Trial row shows the
        // cloud entry updated the existing package by name rather than adding a new one.
        var packages = (await _db.CreateUnitOfWork().SubscriptionPackages.GetAllAsync()).ToDictionary(p => p.Name);
        // The cloud's durationDays, candidateMax and examLimit end up in DurationDays, MaxStudents
        // and MaxExams.
        Assert.Equal((30, 20, 3, true), (packages["Free Trial"].DurationDays, packages["Free Trial"].MaxStudents, packages["Free Trial"].MaxExams, packages["Free Trial"].IsActive));
        Assert.Equal((150m, 1000, true), (packages["Pro"].Price, packages["Pro"].MaxStudents, packages["Pro"].IsActive));
        // Legacy is missing from the cloud list, so it is deactivated but kept.
        Assert.False(packages["Legacy"].IsActive);

        // With the package file gone the cloud request fails, so the sync returns false and the
        // same names and active flags must remain.
        File.Delete(_cloud.PackagesFile);
        Assert.False(await new SubscriptionPackageSyncService(_db.CreateUnitOfWork(), SubscriptionAppServices.Settings(_db, _cloud)).SyncPackagesAsync());
        var after = (await _db.CreateUnitOfWork().SubscriptionPackages.GetAllAsync()).ToDictionary(p => p.Name);
        Assert.Equal(packages.Keys.Order(), after.Keys.Order());
        Assert.All(after.Values, p => Assert.Equal(packages[p.Name].IsActive, p.IsActive));
    }
}
