using CBT.Admin.Services;

namespace CBT.Tests;

/// <summary>
/// Records the toasts the services show (the real ToastService needs a WPF window)
/// </summary>
public sealed class ServicesToastRecorder : IToastService
{
    public List<string> Messages { get; } = new();

    public void ShowSuccess(string message, int duration = 3) => Messages.Add($"Success: {message}");
    public void ShowError(string message, int duration = 5) => Messages.Add($"Error: {message}");
    public void ShowWarning(string message, int duration = 4) => Messages.Add($"Warning: {message}");
    public void ShowInfo(string message, int duration = 3) => Messages.Add($"Info: {message}");
}
