namespace CBT.Admin.Services;

/// <summary>
/// Result of an update check against the update server
/// </summary>
public class UpdateCheckResult
{
    public string CurrentVersion { get; set; } = string.Empty;
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotes { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public string? ErrorMessage { get; set; }
}
