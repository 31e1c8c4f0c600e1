/*
 * Checks that PaymentHistoryViewModel loads stored payments newest first and totals them. One
 * completed and one pending payment are seeded, then read back through a fresh unit of work.
 */
using CBT.Admin.ViewModels;
using CBT.Shared.Models;

namespace CBT.Tests;

public class SubscriptionPaymentHistoryViewModelTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public SubscriptionPaymentHistoryViewModelTests(TestDatabase db) => _db = db;

    [Fact]
    public async Task PaymentsLoadNewestFirstWithTheirTotals()
    {
        var uow = _db.CreateUnitOfWork();
        await uow.PaymentHistories.AddRangeAsync(new[]
        {
            new PaymentHistory { PaymentId = 1, PaymentReference = "REF-OLD", Amount = 30000, Status = "completed", PaidAt = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc) },
            new PaymentHistory { PaymentId = 2, PaymentReference = "REF-NEW", Amount = 90000, Status = "pending", CreatedAt = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc) }
        });
        await uow.SaveChangesAsync();

        // InitializeAsync is expected to succeed with the other two dependencies passed as null.
        var vm = new PaymentHistoryViewModel(_db.CreateUnitOfWork(), null!, null!);
        await vm.InitializeAsync();

        Assert.Equal(new[] { "REF-NEW", "REF-OLD" }, vm.Payments.Select(p => p.PaymentReference));
        // 30000 plus 90000 gives 120000: the pending payment counts toward the total as well as
        // the completed one.
        Assert.Equal(120000m, vm.TotalAmount);
        Assert.True(vm.HasActiveSubscription);
        Assert.False(vm.IsEmptyStateVisible);
    }
}
