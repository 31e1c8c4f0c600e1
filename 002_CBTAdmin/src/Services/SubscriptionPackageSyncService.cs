/*
 * Pulls the list of subscription packages from a cloud HTTP API and mirrors it into the local
 * SubscriptionPackages table. SyncPackagesAsync fetches the cloud list, then either inserts
 * everything when the table is empty or reconciles the two lists. Reconciling matches each cloud
 * package to a local row by Id or name, updates changed rows, adds unmatched ones and deactivates
 * local rows whose names are gone, with one SaveChangesAsync at the end. CheckForUpdatesAsync runs
 * the same fetch and a read-only, name-based comparison to report whether a sync would change
 * anything. The HttpClient is configured once in the constructor from CloudApiSettings and is
 * disposed only when this class created it.
 */
using System.Net.Http;
using System.Text.Json;
using CBT.Data.UnitOfWork;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for synchronizing subscription packages from cloud API to local database
    /// </summary>
    public class SubscriptionPackageSyncService : ISubscriptionPackageSyncService, IDisposable
    {
        /// <summary>
        /// Nullable: each public method returns false when it is missing instead of throwing.
        /// </summary>
        private readonly IUnitOfWork? _unitOfWork;
        private readonly IConfiguration _configuration;
        private readonly HttpClient _httpClient;
        private readonly ILogger<SubscriptionPackageSyncService>? _logger;
        /// <summary>
        /// True only when the constructor created the HttpClient itself. Dispose checks it, so a
        /// client from the factory is left to the factory.
        /// </summary>
        private readonly bool _isHttpClientOwned;

        public SubscriptionPackageSyncService(
            IUnitOfWork? unitOfWork,
            IConfiguration configuration,
            IHttpClientFactory? httpClientFactory = null,
            ILogger<SubscriptionPackageSyncService>? logger = null)
        {
            _unitOfWork = unitOfWork;
            _configuration = configuration;
            _logger = logger;

            // Get configuration
            var baseUrl = _configuration["CloudApiSettings:BaseUrl"] ?? "";
            // Missing settings become empty strings, which the checks below treat as "leave the
            // client unconfigured" rather than as an error.
            var apiKey = _configuration["CloudApiSettings:ApiKey"] ?? "";

            // Initialize HttpClient
            if (httpClientFactory != null)
            {
                _httpClient = httpClientFactory.CreateClient();
                _isHttpClientOwned = false;
            }
            else
            {
                _httpClient = new HttpClient();
                _isHttpClientOwned = true;
            }

            // Configure HttpClient
            if (!string.IsNullOrEmpty(baseUrl))
            {
                // Without a base URL, the relative endpoint requested later has nothing to resolve
                // against, and the request throws. The sync turns that into false.
                _httpClient.BaseAddress = new Uri(baseUrl);
            }
            if (!string.IsNullOrEmpty(apiKey))
            {
                // Sent with every request made by this client instance.
                _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
            }
            // A request running past 30 seconds is cancelled and surfaces as
            // TaskCanceledException, which both public methods log and turn into false.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Sync packages from cloud API to local database
        /// </summary>
        public async Task<bool> SyncPackagesAsync(CancellationToken cancellationToken = default)
        {
            // Returns false rather than throwing, the same result the caller gets for any fetch or
            // save failure.
            if (_unitOfWork == null)
            {
                Serilog.Log.Warning("UnitOfWork is not available. Cannot sync subscription packages.");
                return false;
            }

            try
            {
                Serilog.Log.Information("Starting subscription packages sync...");

                // Step 1: Fetch packages from cloud API
                var cloudPackages = await FetchPackagesFromCloudAsync(cancellationToken);
                // The fetch returns null for a non-success status, a failure flag or empty data,
                // so an empty cloud reply never clears or deactivates local packages.
                if (cloudPackages == null || !cloudPackages.Any())
                {
                    Serilog.Log.Warning("No packages received from cloud API or API call failed.");
                    return false;
                }

                Serilog.Log.Information("Fetched {Count} packages from cloud API", cloudPackages.Count);

                // Step 2: Fetch local packages using direct query (like AccountProfileService)
                // to avoid any potential issues with repository method caching or EF Core query caching
                // Use the same DbContext instance to ensure consistency
                var context = ((UnitOfWork)_unitOfWork).Context;
                // Requires the concrete UnitOfWork: any other implementation throws
                // InvalidCastException, which the outer catch turns into false. Every row is
                // loaded, active or not, so inactive packages can still be matched and updated by
                // the next step.
                var localPackages = await context.SubscriptionPackages.ToListAsync(cancellationToken);

                // Step 3: Check if this is an initial sync (no local packages)
                if (!localPackages.Any())
                {
                    // An empty table takes the insert path, which skips matching and deactivation
                    // entirely.
                    Serilog.Log.Information("Local database is empty. Inserting all packages from cloud.");
                    await InsertAllPackagesAsync(cloudPackages);
                    return true;
                }

                // Step 4: Compare and update packages
                try
                {
                    // Exceptions from the update step are logged here and again by the outer
                    // catch, which converts them to false.
                    var hasChanges = await CompareAndUpdatePackagesAsync(cloudPackages, localPackages, cancellationToken);
                    
                    if (hasChanges)
                    {
                        Serilog.Log.Information("Packages synchronized successfully with changes detected.");
                    }
                    else
                    {
                        Serilog.Log.Information("Packages are up to date. No changes detected.");
                    }
                    
                    // True means the local table now matches the cloud list, whether or not
                    // anything had to be written.
                    return true;
                }
                catch (Exception updateEx)
                {
                    Serilog.Log.Error(updateEx, "Error during package comparison and update: {Message}", updateEx.Message);
                    throw; // Re-throw to be caught by outer catch block
                }
            }
            catch (HttpRequestException httpEx)
            {
                Serilog.Log.Error(httpEx, "HTTP error while syncing subscription packages from cloud API");
                return false;
            }
            catch (TaskCanceledException timeoutEx)
            {
                // Covers both the 30-second client timeout and cancellation through the caller's
                // token; both end as false.
                Serilog.Log.Error(timeoutEx, "Timeout while syncing subscription packages from cloud API");
                return false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error syncing subscription packages from cloud API");
                return false;
            }
        }

        /// <summary>
        /// Check if there are updates available without applying them
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            if (_unitOfWork == null)
            {
                return false;
            }

            try
            {
                var cloudPackages = await FetchPackagesFromCloudAsync(cancellationToken);
                if (cloudPackages == null || !cloudPackages.Any())
                {
                    return false;
                }

                // Uses the repository rather than the context query used by the sync. The result
                // is only read, never modified.
                var localPackages = (await _unitOfWork.SubscriptionPackages.GetAllAsync()).ToList();

                if (!localPackages.Any())
                {
                    return true; // Initial sync needed
                }

                // Matches by name only, so a cloud package whose Id matches a local row but whose
                // name differs is reported as new.
                return await ComparePackagesAsync(cloudPackages, localPackages);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error checking for subscription package updates");
                return false;
            }
        }

        /// <summary>
        /// Fetch packages from cloud API
        /// </summary>
        private async Task<List<SubscriptionPackageDto>?> FetchPackagesFromCloudAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A relative path, which HttpClient resolves against the BaseAddress set in the
                // constructor.
                var endpoint = _configuration["CloudApiSettings:PackagesEndpoint"] ?? "/api/subscription/packages";
                var baseUrl = _configuration["CloudApiSettings:BaseUrl"] ?? "";
                // Built only for the log line below; the request itself is sent with the relative
                // endpoint.
                var fullUrl = !string.IsNullOrEmpty(_httpClient.BaseAddress?.ToString())
                    ? $"{_httpClient.BaseAddress}{endpoint.TrimStart('/')}"
                    : endpoint;
                
                Serilog.Log.Information("Fetching packages from cloud API. BaseUrl: {BaseUrl}, Endpoint: {Endpoint}, FullUrl: {FullUrl}", 
                    baseUrl, endpoint, fullUrl);
                
                var response = await _httpClient.GetAsync(endpoint, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read for the log and cut to its first 500 characters. The
                    // method then returns null rather than throwing.
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    Serilog.Log.Warning("Cloud API returned status code {StatusCode}. Response: {Content}", 
                        response.StatusCode, errorContent.Length > 500 ? errorContent.Substring(0, 500) : errorContent);
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                Serilog.Log.Debug("Cloud API response content (first 500 chars): {Content}", 
                    json.Length > 500 ? json.Substring(0, 500) : json);

                SubscriptionPackageResponseDto? apiResponse = null;
                try
                {
                    // Case-insensitive matching lets lowercase JSON keys such as "success" and
                    // "data" bind to the DTO's Success and Data properties.
                    apiResponse = JsonSerializer.Deserialize<SubscriptionPackageResponseDto>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (JsonException jsonEx)
                {
                    Serilog.Log.Error(jsonEx, "Failed to deserialize API response. Response content (first 1000 chars): {Content}", 
                        json.Length > 1000 ? json.Substring(0, 1000) : json);
                    // Rethrown after logging the first 1000 characters. The outer JsonException
                    // catch logs it a second time and rethrows it to the caller.
                    throw;
                }

                if (apiResponse == null)
                {
                    Serilog.Log.Warning("Cloud API response is null after deserialization");
                    return null;
                }

                // A well-formed reply can still report failure through its Success flag. That case
                // and an empty Data list both yield null, which SyncPackagesAsync treats the same
                // as an HTTP failure.
                if (!apiResponse.Success)
                {
                    Serilog.Log.Warning("Cloud API response indicates failure. Success: {Success}, Message: {Message}", 
                        apiResponse.Success, apiResponse.Message);
                    return null;
                }

                if (apiResponse.Data == null || apiResponse.Data.Count == 0)
                {
                    Serilog.Log.Warning("Cloud API response has no data. Success: {Success}, Message: {Message}, DataCount: {Count}",
                        apiResponse.Success, apiResponse.Message, apiResponse.Data?.Count ?? 0);
                    return null;
                }

                Serilog.Log.Information("Successfully fetched {Count} packages from cloud API", apiResponse.Data.Count);
                return apiResponse.Data;
            }
            catch (HttpRequestException httpEx)
            {
                // These catches only log and rethrow. Network, timeout and JSON errors reach the
                // caller as exceptions, while bad statuses and empty replies come back as null.
                Serilog.Log.Error(httpEx, "HTTP error while fetching packages from cloud API");
                throw;
            }
            catch (TaskCanceledException timeoutEx)
            {
                Serilog.Log.Error(timeoutEx, "Timeout while fetching packages from cloud API");
                throw;
            }
            catch (JsonException jsonEx)
            {
                Serilog.Log.Error(jsonEx, "Error deserializing packages from cloud API response");
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unexpected error while fetching packages from cloud API");
                throw;
            }
        }

        /// <summary>
        /// Insert all packages (initial sync)
        /// </summary>
        private async Task InsertAllPackagesAsync(List<SubscriptionPackageDto> cloudPackages)
        {
            if (_unitOfWork == null)
            {
                return;
            }

            var packagesToAdd = new List<SubscriptionPackage>();

            foreach (var cloudPackage in cloudPackages)
            {
                // The cloud Id is not copied, so local rows get their own Ids. A missing duration
                // defaults to 30 days, and every inserted package starts active.
                var newPackage = new SubscriptionPackage
                {
                    Name = cloudPackage.Name,
                    Description = cloudPackage.Description,
                    Price = cloudPackage.Price,
                    DurationDays = cloudPackage.DurationDays ?? 30,
                    Features = ConvertFeaturesToString(cloudPackage.Features),
                    MaxExams = cloudPackage.ExamLimit,
                    MaxStudents = cloudPackage.CandidateMax,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow,
                    ModifiedAt = DateTime.UtcNow
                };

                packagesToAdd.Add(newPackage);
            }

            // Rows are added one by one and written together by the single SaveChangesAsync after
            // the loop.
            foreach (var package in packagesToAdd)
            {
                await _unitOfWork.SubscriptionPackages.AddAsync(package);
            }

            await _unitOfWork.SaveChangesAsync();
            // Logs the cloud count, which equals the number of rows added because one row is built
            // per cloud package.
            Serilog.Log.Information("Inserted {Count} packages into local database", cloudPackages.Count);
        }

        /// <summary>
        /// Convert features list to string (comma-separated)
        /// </summary>
        private string? ConvertFeaturesToString(List<string>? features)
        {
            // Null and empty lists both become null, so the change check sees no difference
            // between them.
            if (features == null || features.Count == 0)
                return null;

            // For example, ["Reports", "Export"] becomes "Reports, Export".
            return string.Join(", ", features);
        }

        /// <summary>
        /// Convert features string to list
        /// </summary>
        private List<string> ConvertFeaturesFromString(string? featuresString)
        {
            if (string.IsNullOrWhiteSpace(featuresString))
                return new List<string>();

            // Reverses the join: "Reports, Export" splits into "Reports" and " Export", which trim
            // to ["Reports", "Export"]. Blank pieces are dropped.
            return featuresString.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Trim())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToList();
        }

        /// <summary>
        /// Compare and update packages
        /// </summary>
        private async Task<bool> CompareAndUpdatePackagesAsync(
            List<SubscriptionPackageDto> cloudPackages,
            List<SubscriptionPackage> localPackages,
            CancellationToken cancellationToken = default)
        {
            if (_unitOfWork == null)
            {
                return false;
            }

            var hasChanges = false;
            // Local Ids are unique keys. Names go into a case-insensitive map, so two local rows
            // whose names differ only by case make ToDictionary throw, and the sync returns false.
            var localPackagesById = localPackages.ToDictionary(p => p.Id);
            var localPackagesByName = localPackages.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

            // Update existing packages or add new ones
            foreach (var cloudPackage in cloudPackages)
            {
                SubscriptionPackage? existingPackage = null;

                // Try to match by ID first (if cloud package has ID)
                if (cloudPackage.Id > 0 && localPackagesById.TryGetValue(cloudPackage.Id, out var packageById))
                {
                    existingPackage = packageById;
                    Serilog.Log.Debug("Matched package by ID: {Name} (Id: {Id})", cloudPackage.Name, cloudPackage.Id);
                }
                // Otherwise, try to match by name (fallback)
                else if (localPackagesByName.TryGetValue(cloudPackage.Name, out var packageByName))
                {
                    existingPackage = packageByName;
                    Serilog.Log.Debug("Matched package by name: {Name} (Id: {Id})", cloudPackage.Name, existingPackage.Id);
                }

                if (existingPackage != null)
                {
                    // Check if package has changed
                    if (HasPackageChanged(cloudPackage, existingPackage))
                    {
                        try
                        {
                            // Update existing package
                            existingPackage.Description = cloudPackage.Description;
                            existingPackage.Price = cloudPackage.Price;
                            existingPackage.DurationDays = cloudPackage.DurationDays ?? 30;
                            existingPackage.Features = ConvertFeaturesToString(cloudPackage.Features);
                            existingPackage.MaxExams = cloudPackage.ExamLimit;
                            existingPackage.MaxStudents = cloudPackage.CandidateMax;
                            // Presence in the cloud list turns a previously deactivated row back
                            // on, but only when one of its compared fields changed.
                            existingPackage.IsActive = true; // Ensure it's active if it's in cloud
                            existingPackage.ModifiedAt = DateTime.UtcNow;

                            // Update name if it changed
                            if (!string.Equals(existingPackage.Name, cloudPackage.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                existingPackage.Name = cloudPackage.Name;
                            }

                            // UnitOfWork uses a single DbContext instance, so updates are tracked
                            hasChanges = true;
                            Serilog.Log.Information("Updated package: {Name} (Id: {Id})", cloudPackage.Name, existingPackage.Id);
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error(ex, "Error updating package {Name}: {Message}", cloudPackage.Name, ex.Message);
                            throw;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Add new package
                        var newPackage = new SubscriptionPackage
                        {
                            Name = cloudPackage.Name,
                            Description = cloudPackage.Description,
                            Price = cloudPackage.Price,
                            DurationDays = cloudPackage.DurationDays ?? 30,
                            Features = ConvertFeaturesToString(cloudPackage.Features),
                            MaxExams = cloudPackage.ExamLimit,
                            MaxStudents = cloudPackage.CandidateMax,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow,
                            ModifiedAt = DateTime.UtcNow
                        };

                        // New rows go to the unit of work but not into localPackages, so the
                        // deactivation pass below never sees them.
                        await _unitOfWork.SubscriptionPackages.AddAsync(newPackage);
                        hasChanges = true;
                        Serilog.Log.Information("Added new package: {Name}", cloudPackage.Name);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Error adding new package {Name}: {Message}", cloudPackage.Name, ex.Message);
                        throw;
                    }
                }
            }

            // Mark packages as inactive if they're no longer in cloud
            var cloudPackageNames = new HashSet<string>(cloudPackages.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);

            // Runs after all updates, so renamed rows are checked under their new names. Only
            // active rows are considered, so an already inactive row is not written again.
            foreach (var localPackage in localPackages)
            {
                if (!cloudPackageNames.Contains(localPackage.Name) && localPackage.IsActive)
                {
                    try
                    {
                        localPackage.IsActive = false;
                        localPackage.ModifiedAt = DateTime.UtcNow;
                        hasChanges = true;
                        Serilog.Log.Information("Deactivated package (removed from cloud): {Name} (Id: {Id})", localPackage.Name, localPackage.Id);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Error deactivating package {Name}: {Message}", localPackage.Name, ex.Message);
                        throw;
                    }
                }
            }

            // Save changes if there are any
            if (hasChanges)
            {
                try
                {
                    // One save covers every update, insert and deactivation in this call. The
                    // count returned is the number of rows EF Core wrote.
                    var changesSaved = await _unitOfWork.SaveChangesAsync();
                    Serilog.Log.Information("Successfully saved package changes to database. Saved {Count} changes", changesSaved);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error saving package changes to database: {Message}. StackTrace: {StackTrace}", 
                        ex.Message, ex.StackTrace);
                    throw;
                }
            }

            // False means nothing was changed and no save was attempted.
            return hasChanges;
        }

        /// <summary>
        /// Compare packages to check if there are differences
        /// </summary>
        private async Task<bool> ComparePackagesAsync(
            List<SubscriptionPackageDto> cloudPackages,
            List<SubscriptionPackage> localPackages)
        {
            // Uses the same case-insensitive name map as the sync, so names that differ only by
            // case throw here too, and CheckForUpdatesAsync returns false.
            var localPackagesByName = localPackages.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

            // Check for new or changed packages
            foreach (var cloudPackage in cloudPackages)
            {
                // Returns at the first difference, so later packages are not examined.
                if (!localPackagesByName.TryGetValue(cloudPackage.Name, out var localPackage))
                {
                    return true; // New package found
                }

                if (HasPackageChanged(cloudPackage, localPackage))
                {
                    return true; // Changed package found
                }
            }

            // Check for packages that should be inactive
            var cloudPackageNames = new HashSet<string>(cloudPackages.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            // Mirrors the sync's deactivation rule: an active local row whose name is missing from
            // the cloud list means a sync would change it.
            if (localPackages.Any(p => p.IsActive && !cloudPackageNames.Contains(p.Name)))
            {
                return true; // Package removed from cloud
            }

            return false;
        }

        /// <summary>
        /// Check if a package has changed
        /// </summary>
        private bool HasPackageChanged(SubscriptionPackageDto cloudPackage, SubscriptionPackage localPackage)
        {
            // Uses the same 30-day default as the code that writes rows, so a cloud package with
            // no duration equals a stored 30.
            var cloudDurationDays = cloudPackage.DurationDays ?? 30;
            // Local features are parsed back from the stored comma-separated text before the
            // comparison.
            var featuresChanged = !AreFeaturesEqual(
                cloudPackage.Features, 
                ConvertFeaturesFromString(localPackage.Features));

            // Null and empty descriptions compare equal. Price, duration, features, exam limit and
            // candidate limit are compared directly.
            return (cloudPackage.Description ?? string.Empty) != (localPackage.Description ?? string.Empty) ||
                   cloudPackage.Price != localPackage.Price ||
                   cloudDurationDays != localPackage.DurationDays ||
                   featuresChanged ||
                   cloudPackage.ExamLimit != localPackage.MaxExams ||
                   cloudPackage.CandidateMax != localPackage.MaxStudents;
        }

        /// <summary>
        /// Compare two feature lists
        /// </summary>
        private bool AreFeaturesEqual(List<string>? features1, List<string>? features2)
        {
            // A null cloud list equals an empty local list, which matches how a null or empty list
            // is stored as null and read back as empty.
            if (features1 == null && (features2 == null || features2.Count == 0))
                return true;

            if (features1 == null || features2 == null)
                return false;

            // Lists of different lengths cannot match, so the sort is skipped.
            if (features1.Count != features2.Count)
                return false;

            // Sorting makes order irrelevant, so ["B", "A"] equals ["A", "B"]. The comparison
            // stays case-sensitive, so "a" and "A" differ.
            var sorted1 = features1.OrderBy(f => f).ToList();
            var sorted2 = features2.OrderBy(f => f).ToList();

            return sorted1.SequenceEqual(sorted2);
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // A client from the factory is left alone because the factory manages its lifetime.
            if (_isHttpClientOwned)
            {
                _httpClient?.Dispose();
            }
        }
    }
}
