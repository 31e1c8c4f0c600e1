/*
 * Raises RefreshIntervalChanged with the new interval to any subscribers when notified.
 */
using System;

namespace CBT.Admin.Services
{
    public class SettingsChangedService : ISettingsChangedService
    {
        public event EventHandler<int>? RefreshIntervalChanged;

        public void NotifyRefreshIntervalChanged(int newInterval)
        {
            RefreshIntervalChanged?.Invoke(this, newInterval);
        }
    }
}
