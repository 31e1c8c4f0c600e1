using System.IO;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for file distribution operations
    /// </summary>
    public interface IFileDistributionService
    {
        /// <summary>
        /// Saves PCClient installer to a user-selected location
        /// </summary>
        /// <returns>Path where the file was saved</returns>
        Task<string> SavePCClientAsync();
        
        /// <summary>
        /// Saves redistributable package to a user-selected location
        /// </summary>
        /// <returns>Path where the file was saved</returns>
        Task<string> SaveRedistributableAsync();
    }
}
