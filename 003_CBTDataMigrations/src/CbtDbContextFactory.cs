using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CBT.Data;

/// <summary>
/// Design-time only: lets `dotnet ef` build the context to generate migrations (no database is opened for that).
/// </summary>
public class CbtDbContextFactory : IDesignTimeDbContextFactory<CbtDbContext>
{
    public CbtDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<CbtDbContext>().UseNpgsql("Host=localhost;Username=postgres").Options);
}
