using System.IO;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for database backup and restore operations
    /// </summary>
    public interface IDatabaseBackupService
    {
        /// <summary>
        /// Creates a backup of the current database
        /// </summary>
        /// <returns>Path to the backup file</returns>
        Task<string> BackupDatabaseAsync();
        
        /// <summary>
        /// Restores database from a backup file
        /// </summary>
        /// <param name="backupFilePath">Path to the backup file</param>
        Task<bool> RestoreBackupAsync(string backupFilePath);
        
        /// <summary>
        /// Deletes a database from PostgreSQL
        /// </summary>
        /// <param name="databaseName">Name of the database to delete</param>
        /// <returns>True if deletion was successful</returns>
        Task<bool> DeleteDatabaseAsync(string databaseName);
    }
}
