/*
 * Checks that SubscriptionPackagesViewModel lists only active packages, cheapest first, and takes
 * the current plan id from the stored account. Three packages are seeded, one of them inactive,
 * along with an account on Premium. The view model loads them through its own unit of work and an
 * account service built on an empty configuration.
 */
using CBT.Admin.ViewModels;
using CBT.Admin.Services;
using CBT.Shared.Models;
using Microsoft.Extensions.Configuration;

namespace CBT.Tests;

public class SubscriptionPackagesViewModelTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public SubscriptionPackagesViewModelTests(TestDatabase db) => _db = db;

    [Fact]
    public async Task ActivePackagesAreListedByPriceWithTheCurrentPlanMarked()
    {
        var uow = _db.CreateUnitOfWork();
        var premium = new SubscriptionPackage { Name = "Premium", Price = 90000, DurationDays = 365 };
        var regular = new SubscriptionPackage { Name = "Regular", Price = 30000, DurationDays = 365 };
        var retired = new SubscriptionPackage { Name = "Retired", Price = 10000, DurationDays = 30, IsActive = false };
        await uow.SubscriptionPackages.AddRangeAsync(new[] { premium, regular, retired });
        // Saving the packages first gives premium its Id before the account refers to it.
        await uow.SaveChangesAsync();
        await uow.SubscriptionAccounts.AddAsync(new SubscriptionAccount { AccountId = "acc-1", Email = "school@example.test", PlanId = premium.Id, PlanName = "Premium" });
        await uow.SaveChangesAsync();

        var accountService = new SubscriptionAccountService(_db.CreateUnitOfWork(), new ConfigurationBuilder().Build(), null, null, null);
        var vm = new SubscriptionPackagesViewModel(_db.CreateUnitOfWork(), null, null, accountService);
        await vm.LoadPackagesCommand.ExecuteAsync(null);

        // Regular at 30000 comes before Premium at 90000, and the inactive Retired package is left
        // out.
        Assert.Equal(new[] { "Regular", "Premium" }, vm.Packages.Select(p => p.Name));
        Assert.Equal(premium.Id, vm.CurrentPlanId);
    }
}
