/*
 * Manages the subscription account this installation runs under and enforces plan limits.
 * LoginAsync posts credentials to the cloud and, on a success response, removes non-trial local
 * accounts and stores the returned one. AutoLoginIfEmptyAsync acts only when no account is stored:
 * it tries a trial login, else creates a local trial account from the Free Trial package. The
 * current account is the stored row with the highest Id. CanAddCandidatesAsync and
 * CanAddExamsAsync count existing rows, have CheckLimitAsync compare them with the plan limit, and
 * audit each check.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Shared.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace CBT.Admin.Services;

/// <summary>
/// Subscription account of this installation: logs in to the customer/licence cloud (CloudApiSettings:BaseUrl),
/// keeps the account in the local database, creates the local "Free Trial" account on first run and answers
/// the candidate/exam limit checks from the current plan
/// </summary>
public class SubscriptionAccountService : ISubscriptionAccountService, ICandidateLimitValidator
{
    /// <summary>
    /// Taken from SubscriptionStatusService; the trial login and the local trial account use this
    /// email, and LogoutAsync keeps rows that have it.
    /// </summary>
    private const string TrialEmail = SubscriptionStatusService.TrialEmail;
    /// <summary>
    /// Name given to the local trial account; the package lookup matches the literal "free trial"
    /// against the lowered package name.
    /// </summary>
    private const string TrialPlanName = "Free Trial";

    /// <summary>
    /// May be null; GetUnitOfWork then resolves one from _serviceProvider on each call.
    /// </summary>
    private readonly IUnitOfWork? _unitOfWork;
    private readonly IConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly IServiceProvider? _serviceProvider;
    private readonly IAuditLogService? _auditLogService;
    /// <summary>
    /// Case-insensitive matching lets JSON names in any casing, e.g. accountId, fill AccountId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public SubscriptionAccountService(
        IUnitOfWork? unitOfWork,
        IConfiguration configuration,
        IHttpClientFactory? httpClientFactory,
        IServiceProvider? serviceProvider,
        IAuditLogService? auditLogService)
    {
        _unitOfWork = unitOfWork;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
        _auditLogService = auditLogService;
        // Uses a factory client when available, else a new one with a 30-second timeout; a
        // configured API key goes on every request made through it.
        _httpClient = httpClientFactory?.CreateClient() ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var apiKey = _configuration["CloudApiSettings:ApiKey"];
        if (!string.IsNullOrEmpty(apiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        }
    }

    /// <summary>
    /// Gets the UnitOfWork given, else a new one (own DbContext) per operation from the service provider
    /// </summary>
    private IUnitOfWork? GetUnitOfWork() =>
        _unitOfWork ?? _serviceProvider?.GetService(typeof(IUnitOfWork)) as IUnitOfWork;

    /// <summary>
    /// Trims trailing slashes from the base and joins with one slash: a base of X/ and path
    /// api/login give X/api/login, and a missing base gives /api/login.
    /// </summary>
    private string CloudUrl(string path) => $"{(_configuration["CloudApiSettings:BaseUrl"] ?? "").TrimEnd('/')}/{path}";

    /// <summary>
    /// Returns true when an account is already stored, the trial login succeeds or a local trial
    /// account is created; false when there is no unit of work or no Free Trial package.
    /// </summary>
    public async Task<bool> AutoLoginIfEmptyAsync()
    {
        var unitOfWork = GetUnitOfWork();
        if (unitOfWork == null)
        {
            Log.Warning("UnitOfWork is not available. Cannot initialize subscription account.");
            return false;
        }
        // Any stored row, trial or not, counts as logged in, so nothing below runs once an account
        // exists.
        if ((await unitOfWork.SubscriptionAccounts.GetAllAsync()).Any())
        {
            return true;
        }

        try
        {
            // The trial login uses an empty password; a refusal returns false and an HTTP or parse
            // error is caught, and both fall through to local creation.
            if (await LoginAsync(TrialEmail, string.Empty))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Trial login to the subscription server failed: {Message}", ex.Message);
        }

        Log.Information("Subscription server refused the trial login. Creating local trial account...");
        // Matches the name case-insensitively by lowering it; with several matches the first one
        // returned is used.
        var trialPackage = (await unitOfWork.SubscriptionPackages.FindAsync(p => p.Name.ToLower() == "free trial")).FirstOrDefault();
        if (trialPackage == null)
        {
            Log.Error("Local trial account creation failed: no \"{Plan}\" package in subscription_packages", TrialPlanName);
            return false;
        }

        var now = DateTime.UtcNow;
        // AccountId gets a random GUID in N format (32 hex digits); EndDate is now plus
        // DurationDays, e.g. 14 days ahead for a 14-day package, or null when DurationDays is 0 or
        // less, and a null EndDate never counts as past in CheckLimitAsync.
        await unitOfWork.SubscriptionAccounts.AddAsync(new SubscriptionAccount
        {
            AccountId = $"trial-{Guid.NewGuid():N}",
            Name = TrialPlanName,
            Email = TrialEmail,
            PlanId = trialPackage.Id,
            PlanName = trialPackage.Name,
            Status = "active",
            PaymentMethod = "trial",
            UserRegistrationDate = now,
            EndDate = trialPackage.DurationDays > 0 ? now.AddDays(trialPackage.DurationDays) : null
        });
        // Nothing is stored until this save.
        await unitOfWork.SaveChangesAsync();
        Log.Information("Local trial account created (plan {PlanId})", trialPackage.Id);
        return true;
    }

    /// <summary>
    /// Returns true only for a success status with a body whose success is the JSON literal true
    /// and which has a data member; a 422 throws with the body text, and other failures return
    /// false.
    /// </summary>
    public async Task<bool> LoginAsync(string email, string password)
    {
        var response = await _httpClient.PostAsJsonAsync(CloudUrl("api/login"), new { email, password });
        var content = await response.Content.ReadAsStringAsync();
        if ((int)response.StatusCode == 422)
        {
            throw new HttpRequestException($"API validation failed (422): {content}");
        }
        // Non-success responses skip parsing and end as a refusal; a success body that is not JSON
        // throws from Parse.
        using var json = response.IsSuccessStatusCode ? JsonDocument.Parse(content) : null;
        // A data value of JSON null deserializes to null and also counts as a refusal.
        var account = json != null && json.RootElement.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True
            && json.RootElement.TryGetProperty("data", out var data) ? data.Deserialize<SubscriptionAccount>(JsonOptions) : null;
        if (account == null)
        {
            Log.Warning("Subscription login refused by the server ({StatusCode}) for {Email}", response.StatusCode, email);
            return false;
        }

        // Removes the non-trial accounts before storing the new one, so at most one non-trial row
        // is left; trial rows stay.
        await LogoutAsync();
        var unitOfWork = GetUnitOfWork()!;
        // Clears the server's Id so the database assigns a local key for the insert.
        account.Id = 0;
        await unitOfWork.SubscriptionAccounts.AddAsync(account);
        await unitOfWork.SaveChangesAsync();
        Log.Information("Subscription account {AccountId} logged in", account.AccountId);
        return true;
    }

    public async Task<SubscriptionAccount?> GetCurrentAccountAsync()
    {
        var unitOfWork = GetUnitOfWork();
        if (unitOfWork == null)
        {
            return null;
        }
        // Loads every account and picks the highest Id; null when there are none.
        return (await unitOfWork.SubscriptionAccounts.GetAllAsync()).OrderByDescending(a => a.Id).FirstOrDefault();
    }

    public async Task LogoutAsync()
    {
        var unitOfWork = GetUnitOfWork();
        if (unitOfWork == null)
        {
            return;
        }
        // Set-based delete run directly in the database of every account whose email is not the
        // trial email, so the trial account survives logout.
        await unitOfWork.Context.Set<SubscriptionAccount>().Where(a => a.Email != TrialEmail).ExecuteDeleteAsync();
        Log.Information("Subscription account logged out");
    }

    public async Task<bool> LogoutToTrialAsync()
    {
        // If a trial row remains, AutoLoginIfEmptyAsync then does nothing and returns true;
        // otherwise it tries the trial login or creates a local trial account.
        await LogoutAsync();
        return await AutoLoginIfEmptyAsync();
    }

    public async Task<bool> SyncPaymentHistoryAsync()
    {
        var unitOfWork = GetUnitOfWork();
        // When no unit of work was injected, each GetUnitOfWork call may resolve a separate
        // instance, so the account is read through a different one than the writes below.
        var account = await GetCurrentAccountAsync();
        if (unitOfWork == null || account == null)
        {
            return false;
        }
        try
        {
            // The account id is URL-escaped; a null AccountId sends an empty value.
            var response = await _httpClient.GetAsync(CloudUrl($"api/payments?accountId={Uri.EscapeDataString(account.AccountId ?? "")}"));
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Payment history sync refused by the server ({StatusCode})", response.StatusCode);
                return false;
            }

            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // GetProperty throws when data is absent, and the catch below turns that into false; a
            // JSON null data gives an empty list.
            var payments = json.RootElement.GetProperty("data").Deserialize<List<PaymentHistory>>(JsonOptions) ?? new();
            foreach (var payment in payments)
            {
                // Matches each payment on the server's PaymentId, one lookup per payment, so n
                // payments cost n queries.
                var existing = (await unitOfWork.PaymentHistories.FindAsync(p => p.PaymentId == payment.PaymentId)).FirstOrDefault();
                // Carries the local Id over so Update targets the existing row; new payments keep
                // 0 and get a database-assigned key.
                payment.Id = existing?.Id ?? 0;
                payment.SyncedAt = DateTime.UtcNow;
                if (existing == null)
                    await unitOfWork.PaymentHistories.AddAsync(payment);
                else
                    unitOfWork.PaymentHistories.Update(payment);
            }
            // All inserts and updates are written by this single save, after the loop.
            await unitOfWork.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error syncing payment history");
            return false;
        }
    }

    /// <summary>
    /// Counts users with the Student role (0 without a unit of work) and checks that count plus
    /// countToAdd against the plan's MaxStudents; with an audit service present, every check is
    /// logged and a refused one is also logged as a violation.
    /// </summary>
    public async Task<(bool IsAllowed, int CurrentCount, int? MaxLimit, string Message)> CanAddCandidatesAsync(int countToAdd)
    {
        var unitOfWork = GetUnitOfWork();
        var currentCount = unitOfWork == null ? 0 : (await unitOfWork.Users.FindAsync(u => u.Role == UserRole.Student)).Count();
        var (allowed, max, message, account) = await CheckLimitAsync("candidates", currentCount, countToAdd, p => p.MaxStudents);
        if (_auditLogService != null)
        {
            await _auditLogService.LogCandidateLimitCheckAsync(currentCount, max, countToAdd, allowed,
                subscriptionAccountId: account?.Id, subscriptionPlanId: account?.PlanId);
            if (!allowed)
                await _auditLogService.LogCandidateLimitViolationAsync(currentCount, max, countToAdd, message,
                    subscriptionAccountId: account?.Id, subscriptionPlanId: account?.PlanId);
        }
        return (allowed, currentCount, max, message);
    }

    /// <summary>
    /// Same flow as CanAddCandidatesAsync, counting every exam against the plan's MaxExams.
    /// </summary>
    public async Task<(bool IsAllowed, int CurrentCount, int? MaxLimit, string Message)> CanAddExamsAsync(int countToAdd)
    {
        var unitOfWork = GetUnitOfWork();
        var currentCount = unitOfWork == null ? 0 : (await unitOfWork.Exams.GetAllAsync()).Count();
        var (allowed, max, message, account) = await CheckLimitAsync("exams", currentCount, countToAdd, p => p.MaxExams);
        if (_auditLogService != null)
        {
            await _auditLogService.LogExamLimitCheckAsync(currentCount, max, countToAdd, allowed,
                subscriptionAccountId: account?.Id, subscriptionPlanId: account?.PlanId);
            if (!allowed)
                await _auditLogService.LogExamLimitViolationAsync(currentCount, max, countToAdd, message,
                    subscriptionAccountId: account?.Id, subscriptionPlanId: account?.PlanId);
        }
        return (allowed, currentCount, max, message);
    }

    /// <summary>
    /// Adapts the candidate check to ICandidateLimitValidator: the message is returned only on
    /// refusal, and null when allowed.
    /// </summary>
    public async Task<(bool canAdd, int currentCount, int? maxAllowed, string? errorMessage)> ValidateCandidateLimitAsync(int countToAdd)
    {
        var (allowed, currentCount, max, message) = await CanAddCandidatesAsync(countToAdd);
        return (allowed, currentCount, max, allowed ? null : message);
    }

    /// <summary>
    /// Answers a limit check from the current account's plan: no account, an expired account or no plan refuses
    /// </summary>
    private async Task<(bool Allowed, int? Max, string Message, SubscriptionAccount? Account)> CheckLimitAsync(
        string items, int currentCount, int countToAdd, Func<SubscriptionPackage, int?> limitOf)
    {
        // Checks run in order (account, expiry, plan, limit), and the first failure decides the
        // message.
        var account = await GetCurrentAccountAsync();
        if (account == null)
        {
            return (false, null, $"No subscription account found. Please log in to a subscription account to add {items}.", null);
        }
        // Status is compared case-insensitively; an EndDate before now also expires the account,
        // while a null EndDate compares false and never expires.
        if (account.Status.Equals("expired", StringComparison.OrdinalIgnoreCase) || account.EndDate < DateTime.UtcNow)
        {
            return (false, null, $"Your subscription has expired. Please renew your subscription to add {items}.", account);
        }
        // Looks the plan up by the account's PlanId in the local packages table, not by the
        // PlanName the account carries.
        var plan = (await GetUnitOfWork()!.SubscriptionPackages.FindAsync(p => p.Id == account.PlanId)).FirstOrDefault();
        if (plan == null)
        {
            return (false, null, $"No subscription plan found for this account. Please choose a plan to add {items}.", account);
        }
        // A null limit means unlimited, so any count passes.
        var max = limitOf(plan);
        // Refuses only when the total would exceed the limit, so reaching it exactly is allowed:
        // with a limit of 50 and 48 current, adding 2 gives 50 and passes, while adding 3 gives 51
        // and is refused.
        if (max.HasValue && currentCount + countToAdd > max.Value)
        {
            return (false, max, $"Limit reached: your {plan.Name} plan allows {max} {items} and you have {currentCount}. " +
                $"Adding {countToAdd} more would exceed it. Please upgrade your plan.", account);
        }
        // Allowed results carry the limit, or null when unlimited, and an empty message.
        return (true, max, string.Empty, account);
    }
}
