/*
 * Backs up, restores and drops the PostgreSQL database by starting the PostgreSQL command-line
 * tools as child processes. Each public method builds its tool arguments and hands them to
 * RunToolAsync, which adds host, port and user from the DefaultConnection string, passes the
 * password through the PGPASSWORD environment variable, and returns the exit code with the trimmed
 * standard error. A nonzero exit code is logged; a backup then throws, while restore and delete
 * show an error toast and return false.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Serilog;

namespace CBT.Admin.Services;

/// <summary>
/// Backs up, restores and deletes the PostgreSQL database with PostgreSQL's own tools
/// (pg_dump, pg_restore, psql, dropdb from the folder DatabaseBackup:ToolsPath, or PATH when empty)
/// </summary>
public class DatabaseBackupService : IDatabaseBackupService
{
    private readonly IConfiguration _configuration;
    private readonly IToastService _toastService;

    public DatabaseBackupService(IConfiguration configuration, IToastService toastService)
    {
        _configuration = configuration;
        _toastService = toastService;
    }

    /// <summary>
    /// Builds a new builder from DefaultConnection on every access, so a method that needs several
    /// parts should read it once, as RunToolAsync does.
    /// </summary>
    private NpgsqlConnectionStringBuilder Connection => new(_configuration.GetConnectionString("DefaultConnection"));

    public async Task<string> BackupDatabaseAsync()
    {
        // Falls back to the postgres database when the connection string names none.
        var database = Connection.Database ?? "postgres";
        var folder = _configuration["DatabaseBackup:BackupFolder"];
        if (string.IsNullOrEmpty(folder))
        {
            // Without a configured folder, backups go to a CBT Backups folder in the user's
            // Documents.
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CBT Backups");
        }
        // CreateDirectory succeeds when the folder already exists, so repeated backups reuse it.
        Directory.CreateDirectory(folder);
        // Name is the database, an underscore and local time as yyyyMMdd_HHmmss, then .backup; two
        // backups within the same second target the same path.
        var backupPath = Path.Combine(folder, $"{database}_{DateTime.Now:yyyyMMdd_HHmmss}.backup");

        // -F c writes pg_dump's custom archive format, which pg_restore reads; RestoreBackupAsync
        // sends any file not ending in .sql to pg_restore.
        var (exitCode, error) = await RunToolAsync("pg_dump", "-F", "c", "-f", backupPath, database);
        if (exitCode != 0)
        {
            Log.Error("pg_dump failed ({ExitCode}): {Error}", exitCode, error);
            // Unlike restore and delete, a failed backup throws instead of returning a flag and
            // shows no toast, so callers must catch it.
            throw new InvalidOperationException($"pg_dump failed: {error}");
        }

        Log.Information("Database backed up to: {BackupPath}", backupPath);
        _toastService.ShowSuccess($"Database backup saved to:\n{backupPath}", 5);
        return backupPath;
    }

    public async Task<bool> RestoreBackupAsync(string backupFilePath)
    {
        var database = Connection.Database ?? "postgres";
        // Files ending in .sql (any case) go to psql, which stops at the first error because of
        // ON_ERROR_STOP=1; any other file goes to pg_restore, where --clean --if-exists drops
        // existing objects first without failing on missing ones and --no-owner skips ownership
        // commands, leaving the connecting user as owner.
        var (exitCode, error) = backupFilePath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
            ? await RunToolAsync("psql", "-v", "ON_ERROR_STOP=1", "-d", database, "-f", backupFilePath)
            : await RunToolAsync("pg_restore", "--clean", "--if-exists", "--no-owner", "-d", database, backupFilePath);
        if (exitCode != 0)
        {
            Log.Error("Restore of {BackupFilePath} failed ({ExitCode}): {Error}", backupFilePath, exitCode, error);
            _toastService.ShowError($"Failed to restore database backup:\n{error}", 5);
            return false;
        }

        Log.Information("Database restored from: {BackupFilePath}", backupFilePath);
        _toastService.ShowSuccess("Database restored successfully.", 3);
        return true;
    }

    public async Task<bool> DeleteDatabaseAsync(string databaseName)
    {
        // Drops the database named by the caller, not the configured one, connecting with the
        // configured host, port and user.
        var (exitCode, error) = await RunToolAsync("dropdb", databaseName);
        if (exitCode != 0)
        {
            Log.Error("dropdb {DatabaseName} failed ({ExitCode}): {Error}", databaseName, exitCode, error);
            _toastService.ShowError($"Failed to delete database {databaseName}:\n{error}", 5);
            return false;
        }

        Log.Information("Database deleted: {DatabaseName}", databaseName);
        _toastService.ShowSuccess($"Database {databaseName} deleted.", 3);
        return true;
    }

    /// <summary>
    /// Runs a PostgreSQL client tool against the configured server
    /// </summary>
    private async Task<(int ExitCode, string Error)> RunToolAsync(string tool, params string[] arguments)
    {
        // Read once so host, port, user and password all come from a single parsed connection
        // string.
        var connection = Connection;
        // An empty or missing ToolsPath leaves just the tool name, which the system then looks up
        // through PATH.
        var startInfo = new ProcessStartInfo(Path.Combine(_configuration["DatabaseBackup:ToolsPath"] ?? string.Empty, tool))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // Connection options come before the caller's arguments, with localhost, the builder's
        // port and the postgres user as fallbacks; ArgumentList passes each item as one argument,
        // so paths with spaces stay intact.
        foreach (var argument in new[] { "-h", connection.Host ?? "localhost", "-p", connection.Port.ToString(), "-U", connection.Username ?? "postgres" }.Concat(arguments))
        {
            startInfo.ArgumentList.Add(argument);
        }
        // The password reaches the tool through the environment, so it never prompts and the
        // password is not on the command line.
        startInfo.Environment["PGPASSWORD"] = connection.Password ?? string.Empty;

        using var process = Process.Start(startInfo)!;
        // Both pipes are read before waiting for exit; waiting first could hang if a tool filled a
        // pipe buffer and blocked on the write.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Standard output is drained but discarded; only the error text is returned.
        await output;
        return (process.ExitCode, (await error).Trim());
    }
}
