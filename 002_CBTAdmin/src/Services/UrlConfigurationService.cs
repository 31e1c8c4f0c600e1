using Microsoft.Extensions.Configuration;

namespace CBT.Admin.Services
{
    public class UrlConfigurationService
    {
        private const string DEFAULT_BASE_URL = "https://cbt-cloud.example";
        private readonly IConfiguration _configuration;

        public UrlConfigurationService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Read from configuration on every access. Only a missing key falls back to the default.
        /// </summary>
        public string BaseUrl => _configuration["CloudApiSettings:BaseUrl"] ?? DEFAULT_BASE_URL;
        
        public static string DefaultBaseUrl => DEFAULT_BASE_URL;
        
        public static string DefaultLoginUrl => $"{DEFAULT_BASE_URL}/login";

        /// <summary>
        /// Gets the login URL based on configured base URL
        /// </summary>
        public string LoginUrl => $"{BaseUrl.TrimEnd('/')}/login";

        /// <summary>
        /// Gets a full URL by combining the base URL with the given path
        /// </summary>
        /// <param name="path">The path to append (e.g., "/login", "/dashboard")</param>
        /// <returns>The full URL</returns>
        public string GetUrl(string path)
        {
            // Slashes are trimmed on both sides so exactly one joins the base and path, e.g.
            // "/dashboard" gives "{base}/dashboard".
            var cleanPath = path.TrimStart('/');
            return $"{BaseUrl.TrimEnd('/')}/{cleanPath}";
        }

        /// <summary>
        /// Gets the API endpoint URL
        /// </summary>
        /// <param name="endpoint">The API endpoint (e.g., "/api/versions/latest", "/version")</param>
        /// <returns>The full API URL</returns>
        public string GetApiUrl(string endpoint)
        {
            // "/version" becomes "{base}/api/version", while "/api/versions/latest" is kept as is.
            // The check is case-sensitive.
            var cleanEndpoint = endpoint.TrimStart('/');
            if (!cleanEndpoint.StartsWith("api/"))
            {
                cleanEndpoint = $"api/{cleanEndpoint}";
            }
            return $"{BaseUrl.TrimEnd('/')}/{cleanEndpoint}";
        }
    }
}
