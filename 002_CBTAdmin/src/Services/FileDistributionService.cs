/*
 * Lets the user save a copy of an installer shipped with the app. Both public methods call
 * SaveBundledFileAsync with a configuration key for the file name, a default name and a dialog
 * title. SaveBundledFileAsync finds the source file, asks for a target through a save dialog on
 * the UI thread, copies the file on a background thread and reports through a toast. It returns
 * the saved path, or an empty string when the file is missing, the user cancels or any step
 * throws.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Serilog;

namespace CBT.Admin.Services;

/// <summary>
/// Saves the bundled installers (PC client, VC++ redistributable) where the user picks;
/// they are bundled in FileDistribution:InstallersFolder (default: Installers beside the app)
/// </summary>
public class FileDistributionService : IFileDistributionService
{
    private readonly IConfiguration _configuration;
    private readonly IToastService _toastService;

    public FileDistributionService(IConfiguration configuration, IToastService toastService)
    {
        _configuration = configuration;
        _toastService = toastService;
    }

    public Task<string> SavePCClientAsync() =>
        SaveBundledFileAsync("FileDistribution:PCClientFileName", "CBTClientSetup.exe", "Save PC Client Installer");

    public Task<string> SaveRedistributableAsync() =>
        SaveBundledFileAsync("FileDistribution:RedistributableFileName", "VC_redist.x64.exe", "Save Microsoft Visual C++ Redistributable");

    private async Task<string> SaveBundledFileAsync(string fileNameKey, string defaultFileName, string title)
    {
        try
        {
            // A missing key falls back to the default name; an empty configured value is kept, and
            // it then fails the existence check below.
            var fileName = _configuration[fileNameKey] ?? defaultFileName;
            var folder = _configuration["FileDistribution:InstallersFolder"];
            // Without a configured folder, the source is Installers under the app's base
            // directory, e.g. Installers\CBTClientSetup.exe there for the PC client.
            var sourcePath = Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(AppContext.BaseDirectory, "Installers") : folder, fileName);
            if (!File.Exists(sourcePath))
            {
                Log.Warning("Bundled installer not found: {SourcePath}", sourcePath);
                _toastService.ShowError($"Installer not found:\n{sourcePath}", 5);
                return string.Empty;
            }

            // Set inside the dialog callback; stays null unless the user confirms a file name.
            string? savedPath = null;

            // Show save file dialog on UI thread
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The filter lists the installer's own extension first, e.g. "Installer
                // (*.exe)|*.exe|All Files (*.*)|*.*" for an .exe name.
                var saveDialog = new SaveFileDialog
                {
                    FileName = fileName,
                    Filter = $"Installer (*{Path.GetExtension(fileName)})|*{Path.GetExtension(fileName)}|All Files (*.*)|*.*",
                    Title = title
                };
                // ShowDialog returns bool?, and only an explicit true counts, so closing the
                // dialog leaves savedPath null.
                if (saveDialog.ShowDialog() == true)
                {
                    savedPath = saveDialog.FileName;
                }
            });

            if (string.IsNullOrEmpty(savedPath))
            {
                return string.Empty; // User cancelled
            }

            // The copy runs off the UI thread and overwrites any existing file at the chosen path.
            await Task.Run(() => File.Copy(sourcePath, savedPath, true));
            Log.Information("Installer {FileName} saved to: {SavedPath}", fileName, savedPath);
            _toastService.ShowSuccess($"{fileName} saved successfully to:\n{Path.GetDirectoryName(savedPath)}", 3);
            return savedPath;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving installer");
            _toastService.ShowError($"Failed to save installer:\n{ex.Message}", 5);
            return string.Empty;
        }
    }
}
