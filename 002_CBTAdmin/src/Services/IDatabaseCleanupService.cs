namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for database cleanup operations
    /// </summary>
    public interface IDatabaseCleanupService
    {
        /// <summary>
        /// Clears camera capture records from the database
        /// </summary>
        /// <returns>True if deletion was successful</returns>
        Task<bool> ClearCameraRecordsAsync();
    }
}
