/*
 * Runs candidate-page actions against the test database. A deactivate, reactivate and delete cycle
 * goes through one long-lived unit of work, and each result is checked through a fresh one. A
 * registration-number duplicate check must report a failing database as a field error rather than
 * an exception.
 */
using CBT.Admin.ViewModels;
using CBT.Data;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT.Tests;

public class CandidateManagementTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public CandidateManagementTests(TestDatabase db) => _db = db;

    [Fact]
    public async Task Candidate_DeactivatedReactivatedAndDeleted_ThroughThePagesOneUnitOfWork()
    {
        // The candidates page holds one unit of work and re-reads the list after each change
        var page = _db.CreateUnitOfWork();
        await page.Users.AddAsync(new User { Username = "REG001", RegistrationNumber = "REG001", FullName = "Ada Obi", Role = UserRole.Candidate });
        await page.SaveChangesAsync();

        // The first pass flips IsActive to false and the second flips it back to true, so the
        // newly saved candidate must start active.
        foreach (var expected in new[] { false, true })
        {
            var listed = (await page.Users.FindAsync(u => u.Role == UserRole.Candidate)).Single();
            listed.IsActive = !listed.IsActive;
            page.Users.Update(listed);
            await page.SaveChangesAsync();
            Assert.Equal(expected, (await _db.CreateUnitOfWork().Users.FirstOrDefaultAsync(u => u.Username == "REG001"))!.IsActive);
        }

        page.Users.Remove((await page.Users.FindAsync(u => u.Role == UserRole.Candidate)).Single());
        await page.SaveChangesAsync();
        Assert.Null(await _db.CreateUnitOfWork().Users.FirstOrDefaultAsync(u => u.Username == "REG001"));
    }

    [Fact]
    public async Task RegistrationNumberLookup_WhenTheDatabaseFails_IsShownAsAFieldError()
    {
        // Typing runs the duplicate check in the background: a failing lookup must not escape it
        var unreachable = new UnitOfWork(new CbtDbContext(new DbContextOptionsBuilder<CbtDbContext>()
            .UseNpgsql("Host=127.0.0.1;Port=1;Username=postgres;Password=postgres").Options));
        var dialog = new CandidateDialogViewModel(unreachable) { RegistrationNumber = "REG001" };

        // Polls for up to 500 × 20 ms, about ten seconds, because the check runs in the background
        // after RegistrationNumber is set.
        for (var wait = 0; wait < 500 && !dialog.HasRegistrationNumberError; wait++)
            await Task.Delay(20);

        Assert.StartsWith("Could not check Registration Number", dialog.RegistrationNumberError);
    }
}
