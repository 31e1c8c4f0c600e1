/*
 * Keeps typed system settings as string rows in the database, each keyed by key plus category,
 * with a DataType label written beside the value. Reads and writes both get a unit of work through
 * GetUnitOfWork, then use ConvertToString and GetDataType on the way in and ConvertValue on the
 * way out. Reads never throw and fall back to the caller's defaultValue, while write and delete
 * errors are logged and rethrown. GetClientVersion reads the version from the running assembly and
 * does not touch the database.
 */
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for managing system settings stored in database
    /// </summary>
    public class SystemSettingsService : ISystemSettingsService
    {
        /// <summary>
        /// When set, the constructor-supplied unit of work always takes precedence over resolving
        /// one from the service provider.
        /// </summary>
        private readonly IUnitOfWork? _unitOfWork;
        private readonly IServiceProvider? _serviceProvider;

        /// <summary>
        /// Both arguments may be null; every database operation then logs a warning and returns its
        /// fallback without throwing.
        /// </summary>
        public SystemSettingsService(IUnitOfWork? unitOfWork, IServiceProvider? serviceProvider = null)
        {
            _unitOfWork = unitOfWork;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Get UnitOfWork instance (from constructor or service provider)
        /// </summary>
        private IUnitOfWork? GetUnitOfWork()
        {
            if (_unitOfWork != null)
                return _unitOfWork;
            
            // Resolved again on each call, so a scoped registration is looked up every time;
            // GetService returns null when nothing is registered.
            if (_serviceProvider != null)
                return _serviceProvider.GetService(typeof(IUnitOfWork)) as IUnitOfWork;
            
            return null;
        }

        /// <summary>
        /// Get a setting value as typed object
        /// </summary>
        public async Task<T?> GetSettingAsync<T>(string key, T? defaultValue = default, string category = "Server")
        {
            var unitOfWork = GetUnitOfWork();
            if (unitOfWork == null)
            {
                Log.Warning("UnitOfWork not available. Cannot get setting: {Key}", key);
                return defaultValue;
            }

            try
            {
                // The match needs both key and category, so the same key under two categories is
                // two separate settings.
                var settings = await unitOfWork.SystemSettings.FindAsync(s => 
                    s.SettingKey == key && s.Category == category);
                var setting = settings?.FirstOrDefault();
                
                // An empty or whitespace stored value counts as missing, so the caller gets
                // defaultValue.
                if (setting == null || string.IsNullOrWhiteSpace(setting.SettingValue))
                {
                    return defaultValue;
                }

                // ConvertValue also returns defaultValue when parsing fails, e.g. "abc" read as
                // int.
                return ConvertValue<T>(setting.SettingValue, setting.DataType, defaultValue);
            }
            catch (Exception ex)
            {
                // Lookup errors are swallowed, so readers always get a value and never an
                // exception.
                Log.Error(ex, "Error getting setting: {Key}", key);
                return defaultValue;
            }
        }

        /// <summary>
        /// Set a setting value
        /// </summary>
        public async Task SetSettingAsync<T>(string key, T? value, string category = "Server", 
            string? description = null, int? modifiedBy = null)
        {
            var unitOfWork = GetUnitOfWork();
            if (unitOfWork == null)
            {
                Log.Warning("UnitOfWork not available. Cannot set setting: {Key}", key);
                return;
            }

            try
            {
                var settings = await unitOfWork.SystemSettings.FindAsync(s => 
                    s.SettingKey == key && s.Category == category);
                var setting = settings?.FirstOrDefault();

                // A null value is stored as a null SettingValue, which GetSettingAsync later
                // treats as missing.
                var stringValue = value == null ? null : ConvertToString(value);
                // The label is taken from T on every write, so writing again with another type
                // replaces the stored DataType.
                var dataType = GetDataType<T>();

                if (setting == null)
                {
                    setting = new SystemSettings
                    {
                        SettingKey = key,
                        SettingValue = stringValue,
                        Category = category,
                        Description = description,
                        DataType = dataType,
                        ModifiedAt = DateTime.UtcNow,
                        ModifiedBy = modifiedBy
                    };
                    await unitOfWork.SystemSettings.AddAsync(setting);
                }
                else
                {
                    setting.SettingValue = stringValue;
                    // A null description keeps the existing one, but ModifiedBy below is
                    // overwritten even when null.
                    setting.Description = description ?? setting.Description;
                    setting.DataType = dataType;
                    setting.ModifiedAt = DateTime.UtcNow;
                    setting.ModifiedBy = modifiedBy;
                    unitOfWork.SystemSettings.Update(setting);
                }

                // One SaveChangesAsync commits either the insert or the update.
                await unitOfWork.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting setting: {Key}", key);
                // Unlike the read methods, write failures reach the caller after logging.
                throw;
            }
        }

        /// <summary>
        /// Get all settings for a category
        /// </summary>
        public async Task<Dictionary<string, string>> GetSettingsByCategoryAsync(string category)
        {
            var unitOfWork = GetUnitOfWork();
            if (unitOfWork == null)
            {
                Log.Warning("UnitOfWork not available. Cannot get settings for category: {Category}", category);
                return new Dictionary<string, string>();
            }

            try
            {
                var settings = await unitOfWork.SystemSettings.FindAsync(s => s.Category == category);
                // ToDictionary throws if one category holds the same key twice; the catch below
                // then returns an empty dictionary.
                return settings?.ToDictionary(s => s.SettingKey, s => s.SettingValue) ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting settings for category: {Category}", category);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Delete a setting
        /// </summary>
        public async Task DeleteSettingAsync(string key, string category = "Server")
        {
            var unitOfWork = GetUnitOfWork();
            if (unitOfWork == null)
            {
                Log.Warning("UnitOfWork not available. Cannot delete setting: {Key}", key);
                return;
            }

            try
            {
                var settings = await unitOfWork.SystemSettings.FindAsync(s => 
                    s.SettingKey == key && s.Category == category);
                var setting = settings?.FirstOrDefault();
                
                // A missing setting is a no-op and nothing is saved.
                if (setting != null)
                {
                    unitOfWork.SystemSettings.Remove(setting);
                    await unitOfWork.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting setting: {Key}", key);
                throw;
            }
        }

        /// <summary>
        /// Get the client (admin) version from the executing assembly's file version
        /// </summary>
        public string GetClientVersion()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Location can be an empty string, for example in a single-file bundle; the next
                // check then skips straight to the assembly version.
                var assemblyLocation = assembly.Location;
                
                // Prefer the file version of the assembly on disk
                if (!string.IsNullOrWhiteSpace(assemblyLocation) && File.Exists(assemblyLocation))
                {
                    var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyLocation);
                    if (versionInfo != null)
                    {
                        if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion))
                        {
                            return $"Version {versionInfo.FileVersion}";
                        }
                    }
                }
                
                // Fallback to assembly version
                var version = assembly.GetName().Version;
                if (version != null)
                {
                    // Format: Version 1.2.0.0
                    return $"Version {version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                }
                
                // The same fixed string is returned here and from the catch below when no version
                // can be read.
                return "Version 2.5.0.4";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting client (admin) version");
                return "Version 2.5.0.4";
            }
        }

        #region Helper Methods

        /// <summary>
        /// Turns a value into the stored text: strings stay as they are, bools become
        /// "true"/"false", primitives and decimal use ToString, and anything else, including
        /// nullable types such as int?, is JSON-serialized, e.g. int? 5 gives "5".
        /// </summary>
        private static string ConvertToString<T>(T value)
        {
            if (value == null)
                return string.Empty;

            var type = typeof(T);

            if (type == typeof(string))
                return value as string ?? string.Empty;

            // bool.Parse in ConvertValue accepts the lower-case form regardless of case, so bools
            // round-trip.
            if (type == typeof(bool))
                return value.ToString()?.ToLowerInvariant() ?? "false";

            // Both this ToString and the Parse calls in ConvertValue use the current culture, so a
            // decimal value round-trips only under matching culture settings.
            if (type.IsPrimitive || type == typeof(decimal))
                return value.ToString() ?? string.Empty;

            // For complex types, serialize to JSON
            return System.Text.Json.JsonSerializer.Serialize(value);
        }

        /// <summary>
        /// Turns stored text back into T, trying string, int, bool, double and decimal first, then
        /// JSON, then Convert.ChangeType.
        /// </summary>
        private static T? ConvertValue<T>(string value, string dataType, T? defaultValue)
        {
            // Returns default(T) here, not defaultValue; GetSettingAsync filters such values out
            // before calling.
            if (string.IsNullOrWhiteSpace(value))
                return default;

            var type = typeof(T);

            try
            {
                // String is checked first, so a string setting starting with "{" comes back raw
                // instead of being deserialized.
                if (type == typeof(string))
                    return (T)(object)value;

                // Nullable targets work as well because the boxed int unboxes to int?, e.g. "42"
                // read as int? gives 42.
                if (type == typeof(int) || type == typeof(int?))
                    return (T)(object)int.Parse(value);

                if (type == typeof(bool) || type == typeof(bool?))
                    return (T)(object)bool.Parse(value);

                if (type == typeof(double) || type == typeof(double?))
                    return (T)(object)double.Parse(value);

                if (type == typeof(decimal) || type == typeof(decimal?))
                    return (T)(object)decimal.Parse(value);

                // For JSON or complex types (including Dictionary), deserialize
                if (dataType == "JSON" || value.TrimStart().StartsWith("{") || value.TrimStart().StartsWith("["))
                {
                    // Chosen when the stored label is "JSON" or the text looks like a JSON object
                    // or array, e.g. a Dictionary written through SetSettingAsync.
                    return System.Text.Json.JsonSerializer.Deserialize<T>(value);
                }

                // Handles remaining simple types using the non-nullable type; e.g. a long stored
                // as "5" with label "Int" reaches here and becomes 5L.
                return (T?)Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
            }
            catch (Exception ex)
            {
                // Any parse or conversion failure falls back to the caller's defaultValue.
                Log.Warning(ex, "Error converting setting value '{Value}' to type {Type}", value, type.Name);
                return defaultValue;
            }
        }

        /// <summary>
        /// Labels are coarse: long and short map to "Int", float and decimal to "Double", and any
        /// other type to "JSON"; ConvertValue only acts on the "JSON" label.
        /// </summary>
        private static string GetDataType<T>()
        {
            var type = typeof(T);

            if (type == typeof(string))
                return "String";
            if (type == typeof(int) || type == typeof(int?) ||
                type == typeof(long) || type == typeof(long?) ||
                type == typeof(short) || type == typeof(short?))
                return "Int";
            if (type == typeof(bool) || type == typeof(bool?))
                return "Bool";
            if (type == typeof(double) || type == typeof(double?) || 
                type == typeof(float) || type == typeof(float?) ||
                type == typeof(decimal) || type == typeof(decimal?))
                return "Double";

            return "JSON";
        }

        #endregion
    }
}
