using System.Threading.Tasks;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for managing system settings
    /// </summary>
    public interface ISystemSettingsService
    {
        /// <summary>
        /// Gets a system setting value by key
        /// </summary>
        /// <typeparam name="T">Type to deserialize to (supports bool, int, string, double, etc.)</typeparam>
        /// <param name="key">Setting key</param>
        /// <param name="defaultValue">Default value if setting not found</param>
        /// <param name="category">Setting category (default: "Server")</param>
        /// <returns>Setting value or default</returns>
        Task<T> GetSettingAsync<T>(string key, T defaultValue = default, string category = "Server");
        
        /// <summary>
        /// Updates or creates a system setting
        /// </summary>
        /// <typeparam name="T">Type to serialize from</typeparam>
        /// <param name="key">Setting key</param>
        /// <param name="value">Setting value</param>
        /// <param name="category">Setting category (default: "Server")</param>
        /// <param name="description">Setting description (optional)</param>
        /// <param name="modifiedBy">ID of user modifying the setting</param>
        Task SetSettingAsync<T>(string key, T value, string category = "Server", string? description = null, int? modifiedBy = null);
        
        /// <summary>
        /// Gets all settings for a specific category
        /// </summary>
        /// <param name="category">Setting category</param>
        /// <returns>Dictionary of key-value pairs</returns>
        Task<Dictionary<string, string>> GetSettingsByCategoryAsync(string category);
        
        /// <summary>
        /// Deletes a setting by key
        /// </summary>
        /// <param name="key">Setting key</param>
        /// <param name="category">Setting category (default: "Server")</param>
        Task DeleteSettingAsync(string key, string category = "Server");

        /// <summary>
        /// Gets the client application version
        /// </summary>
        /// <returns>Client application version</returns>
        string GetClientVersion();
    }
}
