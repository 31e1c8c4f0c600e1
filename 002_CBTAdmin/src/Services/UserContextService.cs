/*
 * Keeps the signed-in user and an optional token in memory and mirrors both into
 * Application.Current.Properties under CurrentUser and AuthToken, so other code can read them
 * without this service. SetUser and ClearUser update both copies together.
 */
using System.Windows;
using CBT.Shared.DTOs;

namespace CBT.Admin.Services
{
    public class UserContextService : IUserContextService
    {
        private UserDto? _currentUser;
        private string? _authToken;

        public UserDto? CurrentUser => _currentUser;
        public string? AuthToken => _authToken;
        /// <summary>
        /// Depends only on the user, so a user set without a token still counts as authenticated.
        /// </summary>
        public bool IsAuthenticated => _currentUser != null;

        public void SetUser(UserDto user, string? token = null)
        {
            _currentUser = user;
            _authToken = token;

            // Store in Application.Current.Properties for easy access from anywhere
            Application.Current.Properties["CurrentUser"] = user;
            Application.Current.Properties["AuthToken"] = token;
        }

        public void ClearUser()
        {
            _currentUser = null;
            _authToken = null;

            Application.Current.Properties.Remove("CurrentUser");
            Application.Current.Properties.Remove("AuthToken");
        }
    }
}
