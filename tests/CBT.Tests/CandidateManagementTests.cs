using CBT.Shared.Models;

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
}
