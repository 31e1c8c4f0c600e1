/*
 * An xUnit class fixture that gives each test class its own PostgreSQL database. The constructor
 * derives a connection string for a freshly named database and migrates it. CreateContext and
 * CreateUnitOfWork each open a new context on that database, and Dispose drops the database once
 * the class is done.
 */
using CBT.Data;
using CBT.Data.UnitOfWork;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CBT.Tests;

/// <summary>
/// A uniquely named PostgreSQL database, migrated on creation and dropped on Dispose (use as IClassFixture).
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private readonly string _serverConnection;
    /// <summary>
    /// Guid format N gives 32 hex digits with no hyphens, keeping the name a plain identifier that
    /// is unique to each fixture.
    /// </summary>
    private readonly string _name = "cbt_test_" + Guid.NewGuid().ToString("N");

    public TestDatabase()
    {
        // CBT_TEST_CONNECTION overrides the default local server; only its database name is
        // replaced below.
        _serverConnection = Environment.GetEnvironmentVariable("CBT_TEST_CONNECTION")
            ?? "Host=localhost;Username=postgres;Password=postgres";
        ConnectionString = new NpgsqlConnectionStringBuilder(_serverConnection) { Database = _name }.ConnectionString;
        using var context = CreateContext();
        // Migrate creates the database if it is absent and applies every migration.
        context.Database.Migrate();
    }

    public string ConnectionString { get; }

    public CbtDbContext CreateContext() =>
        new(new DbContextOptionsBuilder<CbtDbContext>().UseNpgsql(ConnectionString).Options);

    /// <summary>
    /// Built from the context alone, without the limit validator and audit service that
    /// SubscriptionAppServices.Build passes.
    /// </summary>
    public UnitOfWork CreateUnitOfWork() => new(CreateContext());

    public void Dispose()
    {
        // Pooled connections can still hold sessions on the test database; clearing the pools
        // closes the idle ones.
        NpgsqlConnection.ClearAllPools();
        // Connects through the server connection string, because a session cannot drop the
        // database it is connected to.
        using var connection = new NpgsqlConnection(_serverConnection);
        connection.Open();
        // WITH (FORCE) ends any sessions still open on the database before dropping it.
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}
