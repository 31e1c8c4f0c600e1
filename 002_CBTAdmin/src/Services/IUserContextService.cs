using CBT.Shared.DTOs;

namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for managing current user context and authentication state
    /// </summary>
    public interface IUserContextService
    {
        /// <summary>
        /// Current authenticated user
        /// </summary>
        UserDto? CurrentUser { get; }
        
        /// <summary>
        /// Current authentication token
        /// </summary>
        string? AuthToken { get; }
        
        /// <summary>
        /// Whether user is currently authenticated
        /// </summary>
        bool IsAuthenticated { get; }
        
        /// <summary>
        /// Sets the current user and token
        /// </summary>
        void SetUser(UserDto user, string? token = null);
        
        /// <summary>
        /// Clears the current user context
        /// </summary>
        void ClearUser();
    }
}
