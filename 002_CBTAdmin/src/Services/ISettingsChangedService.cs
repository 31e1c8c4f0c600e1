namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for notifying settings changes across the application
    /// </summary>
    public interface ISettingsChangedService
    {
        /// <summary>
        /// Event raised when refresh interval setting changes
        /// </summary>
        event EventHandler<int> RefreshIntervalChanged;
        
        /// <summary>
        /// Notify that refresh interval setting has changed
        /// </summary>
        /// <param name="newInterval">The new refresh interval in seconds</param>
        void NotifyRefreshIntervalChanged(int newInterval);
    }
}
