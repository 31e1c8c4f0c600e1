/*
 * Exercises the admin app's maintenance services end to end against the class's TestDatabase and
 * ServicesCloudApi fixtures, which all three tests share, so rows one test writes stay visible to
 * the others. The update test places a version.json and an installer in the fixture's InstallerDir
 * and reads them back through UpdateService. The backup test adds a webcam snapshot, backs up,
 * clears camera records and restores. The settings test writes settings through
 * SystemSettingsService and logs through the IAuditLogService resolved from
 * SubscriptionAppServices.Build. Every service gets the same ServicesToastRecorder, whose messages
 * serve as failure text.
 */
using CBT.Admin.Services;
using CBT.Shared.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CBT.Tests;

/// <summary>
/// Update check and download, backup/restore and camera-record cleanup, system settings and the audit log
/// </summary>
public class ServicesMaintenanceTests : IClassFixture<TestDatabase>, IClassFixture<ServicesCloudApi>
{
    private readonly TestDatabase _db;
    private readonly ServicesCloudApi _cloud;
    /// <summary>
    /// One recorder serves the whole class; the restore assertion prints its messages when the
    /// restore reports failure.
    /// </summary>
    private readonly ServicesToastRecorder _toasts = new();

    public ServicesMaintenanceTests(TestDatabase db, ServicesCloudApi cloud)
    {
        _db = db;
        _cloud = cloud;
    }

    [Fact]
    public async Task UpdateCheck_FindsANewerVersionAndDownloadsIt_TheSameVersionReportsNone()
    {
        // The byte cast wraps, so the 300,000-byte payload repeats 0 to 255; the downloaded file
        // must match it byte for byte.
        var installer = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(_cloud.InstallerDir, "Setup-99.0.0.exe"), installer);
        // 99.0.0 is expected to be newer than the running version, so the check reports an update
        // with these release notes and a download URL for the named file.
        File.WriteAllText(Path.Combine(_cloud.InstallerDir, "version.json"), """{"version":"99.0.0","file":"Setup-99.0.0.exe","releaseNotes":"Fixes"}""");
        var settings = SubscriptionAppServices.Settings(_db, _cloud);
        var updates = new UpdateService(settings, _toasts, new UrlConfigurationService(settings));

        var check = await updates.CheckForUpdatesAsync();
        Assert.True(check.IsUpdateAvailable, check.ErrorMessage);
        Assert.Equal(("99.0.0", "Fixes"), (check.LatestVersion, check.ReleaseNotes));
        var download = await updates.DownloadUpdateAsync(check.DownloadUrl!);
        Assert.True(download.Success, download.ErrorMessage);
        Assert.Equal(installer, File.ReadAllBytes(download.FilePath!));

        // The $$ raw string keeps single braces literal and interpolates the current version the
        // first check reported; advertising that same version must give no update and no error
        // message.
        File.WriteAllText(Path.Combine(_cloud.InstallerDir, "version.json"), $$"""{"version":"{{check.CurrentVersion}}","file":"Setup-99.0.0.exe"}""");
        var same = await updates.CheckForUpdatesAsync();
        Assert.Equal((false, null), (same.IsUpdateAvailable, same.ErrorMessage));
    }

    [Fact]
    public async Task Backup_ThenRestore_BringsTheDataBack_AndCameraRecordsAreCleared()
    {
        var folder = Directory.CreateTempSubdirectory("cbt-backup-").FullName;
        var backups = new DatabaseBackupService(SubscriptionAppServices.Settings(_db, _cloud, ("DatabaseBackup:BackupFolder", folder)), _toasts);
        using (var context = _db.CreateContext())
        {
            var admin = context.Users.First(u => u.Role == UserRole.Admin);
            var session = new ExamSession { Exam = new Exam { Title = "Maths", CreatedBy = admin.Id }, Student = new User { Username = "cand", FullName = "Cand", Role = UserRole.Candidate } };
            context.Add(session);
            // Saved first so session.Id is set before the snapshot refers to it.
            context.SaveChanges();
            context.Add(new WebcamSnapshot { ExamSessionId = session.Id, ImageUrl = "a.jpg" });
            context.SaveChanges();
        }

        var backupPath = await backups.BackupDatabaseAsync();
        Assert.True(File.Exists(backupPath));

        // Each assertion uses a fresh unit of work, so it reads the database rather than an
        // earlier tracked context.
        Assert.True(await new DatabaseCleanupService(_db.CreateUnitOfWork(), _toasts).ClearCameraRecordsAsync());
        Assert.Empty(await _db.CreateUnitOfWork().WebcamSnapshots.GetAllAsync());

        // The restore must bring back the snapshot the backup captured before the clear; the
        // toasts explain a false result.
        Assert.True(await backups.RestoreBackupAsync(backupPath), string.Join("\n", _toasts.Messages));
        Assert.Single(await _db.CreateUnitOfWork().WebcamSnapshots.GetAllAsync());
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task SystemSettings_AreWrittenAndRead_TheChangeIsNoticed_AndAuditEventsAreLogged()
    {
        var services = SubscriptionAppServices.Build(SubscriptionAppServices.Settings(_db, _cloud));
        var settings = new SystemSettingsService(null, services);
        var changes = new SettingsChangedService();
        var noticed = 0;
        // The handler keeps the last interval raised, so noticed stays 0 unless the notify call
        // fires.
        changes.RefreshIntervalChanged += (_, interval) => noticed = interval;

        await settings.SetSettingAsync("RefreshInterval", 15);
        // Reading with a default of 5 shows the stored 15 takes precedence over the fallback.
        changes.NotifyRefreshIntervalChanged(await settings.GetSettingAsync("RefreshInterval", 5));
        await settings.SetSettingAsync("SystemName", "Exam Hall");

        Assert.Equal(15, noticed);
        // SystemName is expected to be filed under the Server category.
        Assert.Equal("Exam Hall", (await settings.GetSettingsByCategoryAsync("Server"))["SystemName"]);

        await services.GetRequiredService<CBT.Shared.Services.IAuditLogService>().LogEventAsync("SETTINGS_CHANGED", "INFO", "Refresh interval set to 15");
        Assert.Contains(await _db.CreateUnitOfWork().AuditLogs.GetAllAsync(), a => a.EventType == "SETTINGS_CHANGED" && a.Message == "Refresh interval set to 15");
    }
}
