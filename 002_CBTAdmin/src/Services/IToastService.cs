namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for showing toast notifications
    /// </summary>
    public interface IToastService
    {
        void ShowSuccess(string message, int autoCloseSeconds = 3);
        void ShowError(string message, int autoCloseSeconds = 5);
        void ShowWarning(string message, int autoCloseSeconds = 4);
        void ShowInfo(string message, int autoCloseSeconds = 3);
    }
}

namespace CBT.Admin.Views
{
    /// <summary>
    /// Toast notification severity levels
    /// </summary>
    public enum ToastType
    {
        Success,
        Error,
        Warning,
        Info
    }
}
