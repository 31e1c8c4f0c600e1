/*
 * Declares toast notifications of four kinds, each with its own default duration, and a ToastType
 * enum with the same four names.
 */
namespace CBT.Admin.Services
{
    /// <summary>
    /// Service for showing toast notifications
    /// </summary>
    public interface IToastService
    {
        void ShowSuccess(string message, int duration = 3);
        void ShowError(string message, int duration = 5);
        void ShowWarning(string message, int duration = 4);
        void ShowInfo(string message, int duration = 3);
        /// <summary>
        /// These default interface methods narrow a long to int and forward it to the int
        /// overloads. In an unchecked context, a value above int.MaxValue wraps.
        /// </summary>
        void ShowSuccess(string message, long durationSeconds) => ShowSuccess(message, (int)durationSeconds);
        void ShowError(string message, long durationSeconds) => ShowError(message, (int)durationSeconds);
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
