/*
 * Assembles the subscription services the way the admin app wires them, and gives the tests
 * helpers around that wiring. Settings builds an in-memory configuration that points at the test
 * database and the cloud fixture. Build registers the database context, unit of work, audit log
 * and subscription services on that configuration. Reset empties the subscription tables and
 * AddPackage seeds a package; callers typically Reset, then Build from Settings, then AddPackage
 * before exercising the account service.
 */
using CBT.Admin.Services;
using CBT.Data;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Shared.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CBT.Tests;

/// <summary>
/// The subscription services joined as App.xaml.cs joins them, against a test database and the cloud stand-in
/// </summary>
public static class SubscriptionAppServices
{
    /// <summary>
    /// Extra pairs are appended after the three base keys, such as the backup folder the backup
    /// test passes.
    /// </summary>
    public static IConfiguration Settings(TestDatabase db, ServicesCloudApi cloud, params (string Key, string Value)[] extra) =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = db.ConnectionString,
            ["CloudApiSettings:BaseUrl"] = cloud.Url,
            ["CloudApiSettings:PackagesEndpoint"] = "/api/subscription/packages"
        }.Concat(extra.Select(e => new KeyValuePair<string, string?>(e.Key, e.Value)))).Build();

    public static ServiceProvider Build(IConfiguration configuration)
    {
        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        // Transient, so each resolved unit of work gets its own context.
        services.AddDbContext<CbtDbContext>(options => options.UseNpgsql(configuration.GetConnectionString("DefaultConnection")), ServiceLifetime.Transient);
        // The account service is passed as ICandidateLimitValidator through as, which yields null
        // if it does not implement that interface; this validator is what lets SaveChangesAsync
        // refuse candidates past the plan limit.
        services.AddTransient<IUnitOfWork>(sp => new UnitOfWork(
            sp.GetRequiredService<CbtDbContext>(),
            sp.GetService<ISubscriptionAccountService>() as ICandidateLimitValidator,
            new AuditLogService(null!, sp)));
        services.AddTransient<IAuditLogService>(sp => new AuditLogService(null!, sp));
        // As a singleton, the status service keeps the unit of work it receives here for the
        // provider's whole lifetime.
        services.AddSingleton<ISubscriptionStatusService>(sp => new SubscriptionStatusService(sp.GetService<IUnitOfWork>()!, sp));
        services.AddSingleton<ISubscriptionAccountService>(sp => new SubscriptionAccountService(
            null, sp.GetRequiredService<IConfiguration>(), null, sp, sp.GetService<IAuditLogService>()));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Empties what the subscription tests write, so each test starts from a first run
    /// </summary>
    public static void Reset(TestDatabase db)
    {
        using var context = db.CreateContext();
        // Audit logs, payment histories, accounts, packages and exams are all removed so the next
        // test sees a first run.
        context.Set<AuditLog>().ExecuteDelete();
        context.Set<PaymentHistory>().ExecuteDelete();
        context.Set<SubscriptionAccount>().ExecuteDelete();
        context.Set<SubscriptionPackage>().ExecuteDelete();
        context.Set<Exam>().ExecuteDelete();
        context.Set<User>().Where(u => u.Role == UserRole.Student).ExecuteDelete();
    }

    public static SubscriptionPackage AddPackage(TestDatabase db, string name, int durationDays, int? maxStudents, int? maxExams)
    {
        using var context = db.CreateContext();
        var package = new SubscriptionPackage { Name = name, DurationDays = durationDays, MaxStudents = maxStudents, MaxExams = maxExams, Price = 0 };
        context.Add(package);
        // SaveChanges fills in the generated Id, which callers use as a PlanId.
        context.SaveChanges();
        return package;
    }
}
