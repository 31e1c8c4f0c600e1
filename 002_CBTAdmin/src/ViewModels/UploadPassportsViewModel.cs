/*
 * Imports a folder of candidate photos and attaches each one to a candidate account by a
 * registration number read from its file name. SelectFolder records the folder.
 * UploadPassportsAsync scans its top-level image files and loads every Candidate user into a
 * case-insensitive lookup. It copies each matched file into a profile-picture folder under local
 * application data, points the candidate's ProfilePictureUrl at the copy, and saves everything at
 * the end. Old pictures are deleted only after that save succeeds; if the save fails, the new
 * copies are deleted instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Admin.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace CBT.Admin.ViewModels;

public partial class UploadPassportsViewModel : ObservableObject
{
    /// <summary>
    /// Shared by the candidate query, the per-candidate Update calls and the single
    /// SaveChangesAsync at the end, so all tracked changes are committed together.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IToastService? _toastService;
    /// <summary>
    /// Invoked only after a successful save, before the summary is shown; an aborted or failed
    /// upload never calls it.
    /// </summary>
    private readonly Action? _onUploadComplete;
    
    [ObservableProperty]
    private string _selectedFolderPath = string.Empty;
    
    [ObservableProperty]
    private string _selectedFolderName = string.Empty;
    
    /// <summary>
    /// Set true only by SelectFolder, and nothing here resets it to false.
    /// </summary>
    [ObservableProperty]
    private bool _hasSelectedFolder;
    
    /// <summary>
    /// Set at the start of the try block and cleared in its finally, so early returns inside the
    /// try still reset it. The two guard returns before the try never set it.
    /// </summary>
    [ObservableProperty]
    private bool _isUploading;
    
    /// <summary>
    /// The counters below are reset at the start of each upload and raised per file inside the
    /// loop; ProcessedFiles is raised before any work, so it counts attempted files.
    /// </summary>
    [ObservableProperty]
    private int _totalFiles;
    
    [ObservableProperty]
    private int _processedFiles;
    
    [ObservableProperty]
    private int _updatedCandidates;
    
    [ObservableProperty]
    private int _skippedFiles;
    
    [ObservableProperty]
    private int _errorFiles;
    
    /// <summary>
    /// Cleared at the start of an upload and refilled only after a successful save, so it stays
    /// empty after a failed save.
    /// </summary>
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<UploadResult> _uploadResults = new();
    
    public UploadPassportsViewModel(
        IUnitOfWork unitOfWork,
        IToastService? toastService = null,
        Action? onUploadComplete = null)
    {
        _unitOfWork = unitOfWork;
        _toastService = toastService;
        _onUploadComplete = onUploadComplete;
    }
    
    [RelayCommand]
    private void SelectFolder()
    {
        // Use OpenFileDialog with a workaround to select folder
        // This allows selecting a folder by navigating to it and clicking "Open"
        // The selected file will be ignored, we'll use the folder path instead
        var openFileDialog = new OpenFileDialog
        {
            Title = "Select folder containing candidate passport photos",
            Filter = "Folders|*.*",
            CheckFileExists = false,
            CheckPathExists = true,
            ValidateNames = false,
            FileName = "Select Folder" // Placeholder filename
        };
        
        // The dialog yields a file path rather than a folder, so the folder is taken as that
        // path's directory; a cancelled dialog leaves the previous selection untouched.
        if (openFileDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
        {
            // Get the directory containing the selected file (which is the folder we want)
            var folderPath = Path.GetDirectoryName(openFileDialog.FileName);
            if (!string.IsNullOrWhiteSpace(folderPath) && System.IO.Directory.Exists(folderPath))
            {
                // Use the directory path
                SelectedFolderPath = folderPath;
                // At a drive root, e.g. C:\Select Folder, the directory is C:\ and GetFileName
                // returns an empty string, so the next check falls back to the full path.
                SelectedFolderName = Path.GetFileName(SelectedFolderPath);
                if (string.IsNullOrWhiteSpace(SelectedFolderName))
                {
                    SelectedFolderName = SelectedFolderPath;
                }
                HasSelectedFolder = true;
                Log.Information("Selected folder for passport upload: {FolderPath}", SelectedFolderPath);
            }
        }
    }
    
    [RelayCommand]
    private async Task UploadPassportsAsync()
    {
        // Checked before IsUploading is set, so an invalid folder shows only a toast and changes
        // no counters.
        if (string.IsNullOrWhiteSpace(SelectedFolderPath) || !System.IO.Directory.Exists(SelectedFolderPath))
        {
            _toastService?.ShowError("Please select a valid folder first.", 5);
            return;
        }
        
        if (_unitOfWork == null)
        {
            _toastService?.ShowError("Database connection is not available.", 5);
            return;
        }
        
        try
        {
            // Resetting counters here keeps figures from a previous run out of the new summary.
            IsUploading = true;
            TotalFiles = 0;
            ProcessedFiles = 0;
            UpdatedCandidates = 0;
            SkippedFiles = 0;
            ErrorFiles = 0;
            UploadResults.Clear();
            
            _toastService?.ShowInfo("Uploading passports... Please wait.", 3);
            
            // Supported image extensions
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
            
            // Get all image files from the folder (top level only)
            var imageFiles = Directory.GetFiles(SelectedFolderPath, "*.*", SearchOption.TopDirectoryOnly)
                .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();
            
            // The extension test lowercases first, so PHOTO.JPG counts, while files such as .webp
            // or .tiff are ignored.
            TotalFiles = imageFiles.Count;
            
            // This return is inside the try, so the finally still clears IsUploading.
            if (TotalFiles == 0)
            {
                _toastService?.ShowError("No image files found in the selected folder.", 5);
                MessageBox.Show("No image files found in the selected folder.\n\nPlease ensure the folder contains image files (JPG, PNG, GIF, BMP).", "No Images Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Get all candidates from database
            var candidates = (await _unitOfWork.Users.FindAsync(u => u.Role == CBT.Shared.Models.UserRole.Candidate))
                .ToList();
            
            // Create a dictionary for faster lookup (case-insensitive)
            var candidateDict = candidates
                .Where(c => !string.IsNullOrWhiteSpace(c.RegistrationNumber))
                .ToDictionary(c => c.RegistrationNumber!.ToUpperInvariant(), c => c, StringComparer.OrdinalIgnoreCase);
            
            // Create profile pictures folder if it doesn't exist
            var profilePicFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelteDorCBT", "ProfilePictures");
            
            // Created on first use; CreateDirectory would also accept an existing folder.
            if (!Directory.Exists(profilePicFolder))
            {
                Directory.CreateDirectory(profilePicFolder);
            }
            
            // results is built off to the side and copied into UploadResults only after the save.
            // oldPictures and newPictures record files to delete once the save outcome is known.
            var results = new List<UploadResult>();
            var oldPictures = new List<string>();
            var newPictures = new List<string>();
            
            foreach (var filePath in imageFiles)
            {
                try
                {
                    // Counted before extraction, so skipped and failed files are included too.
                    ProcessedFiles++;
                    var fileName = Path.GetFileNameWithoutExtension(filePath);
                    
                    // Extract registration number from filename
                    var registrationNumber = ExtractRegistrationNumber(fileName, candidateDict.ContainsKey);
                    
                    // A file is skipped when no token of at least three letters or digits can be
                    // found, e.g. "A-B.jpg".
                    if (string.IsNullOrWhiteSpace(registrationNumber))
                    {
                        SkippedFiles++;
                        results.Add(new UploadResult
                        {
                            FileName = Path.GetFileName(filePath),
                            RegistrationNumber = null,
                            CandidateName = null,
                            Status = "Skipped",
                            Message = "Could not extract registration number from filename",
                            IsError = false
                        });
                        continue;
                    }
                    
                    // Find candidate by registration number (case-insensitive)
                    if (!candidateDict.TryGetValue(registrationNumber.ToUpperInvariant(), out var candidate))
                    {
                        // Reached when extraction fell back to its pattern match. For example,
                        // "Jane_Doe.jpg" yields "Jane", which is not a registered number.
                        SkippedFiles++;
                        results.Add(new UploadResult
                        {
                            FileName = Path.GetFileName(filePath),
                            RegistrationNumber = registrationNumber,
                            CandidateName = null,
                            Status = "Skipped",
                            Message = $"No candidate found with registration number: {registrationNumber}",
                            IsError = false
                        });
                        continue;
                    }
                    
                    // Copy the file to profile pictures folder
                    try
                    {
                        // Old profile picture is deleted once the database points at the new one
                        if (!string.IsNullOrWhiteSpace(candidate.ProfilePictureUrl) &&
                            File.Exists(candidate.ProfilePictureUrl))
                        {
                            // Only existing files are queued. Deletion waits until the save
                            // succeeds, so a failed save leaves the database pointing at a file
                            // that still exists.
                            oldPictures.Add(candidate.ProfilePictureUrl);
                        }
                        
                        // Generate destination path with original extension
                        var originalExtension = Path.GetExtension(filePath);
                        // Uses the candidate's stored registration number, not the token from the
                        // file name, plus a local timestamp to the second. Two files for one
                        // candidate copied within the same second produce the same name, and
                        // overwrite replaces the first copy.
                        var destinationFileName = $"{candidate.RegistrationNumber}_{DateTime.Now:yyyyMMddHHmmss}{originalExtension}";
                        var destinationPath = Path.Combine(profilePicFolder, destinationFileName);
                        
                        // Copy the image file
                        File.Copy(filePath, destinationPath, overwrite: true);
                        // Recorded so that a failed save can remove the copy again.
                        newPictures.Add(destinationPath);
                        
                        // Update candidate profile picture URL
                        candidate.ProfilePictureUrl = destinationPath;
                        candidate.ModifiedAt = DateTime.UtcNow;
                        // Only marks the entity as changed; nothing is persisted until
                        // SaveChangesAsync after the loop.
                        _unitOfWork.Users.Update(candidate);
                        
                        UpdatedCandidates++;
                        results.Add(new UploadResult
                        {
                            FileName = Path.GetFileName(filePath),
                            RegistrationNumber = registrationNumber,
                            CandidateName = candidate.FullName,
                            Status = "Updated",
                            Message = "Profile picture updated successfully",
                            IsError = false
                        });
                        
                        Log.Information("Updated profile picture for candidate: {Name} ({RegNumber})", 
                            candidate.FullName, registrationNumber);
                    }
                    catch (Exception ex)
                    {
                        // Failures after a candidate was matched, mostly from File.Copy, keep the
                        // candidate's name in the result row. Processing then continues with the
                        // next file.
                        ErrorFiles++;
                        results.Add(new UploadResult
                        {
                            FileName = Path.GetFileName(filePath),
                            RegistrationNumber = registrationNumber,
                            CandidateName = candidate.FullName,
                            Status = "Error",
                            Message = $"Failed to update: {ex.Message}",
                            IsError = true
                        });
                        Log.Error(ex, "Error updating profile picture for candidate: {RegNumber}", registrationNumber);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures before a candidate is matched, so the row carries neither
                    // registration number nor name.
                    ErrorFiles++;
                    results.Add(new UploadResult
                    {
                        FileName = Path.GetFileName(filePath),
                        RegistrationNumber = null,
                        CandidateName = null,
                        Status = "Error",
                        Message = $"Error processing file: {ex.Message}",
                        IsError = true
                    });
                    Log.Error(ex, "Error processing file: {FilePath}", filePath);
                }
            }
            
            // Save all changes to database
            try
            {
                // One save covers every candidate updated in the loop. If it throws, none of those
                // updates are reported as stored.
                await _unitOfWork.SaveChangesAsync();
                Log.Information("Successfully uploaded {Count} passport photos", UpdatedCandidates);
                // Except keeps a path that is both old and new from being deleted. In the
                // same-second case above, the second file queues the first copy's path as old, but
                // it is also the current destination. A failed delete is only logged.
                foreach (var oldPicture in oldPictures.Except(newPictures))
                {
                    try
                    {
                        File.Delete(oldPicture);
                        Log.Information("Deleted old profile picture: {Path}", oldPicture);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Failed to delete old profile picture: {Path}", oldPicture);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving passport uploads to database");
                // Removes the copies made in this run, keeping any path also recorded as an old
                // picture. The method then returns, so the results, the callback and the summary
                // are all skipped.
                newPictures.Except(oldPictures).ToList().ForEach(File.Delete);
                _toastService?.ShowError($"Error saving updates: {ex.Message}", 5);
                return;
            }
            
            // Update results collection on UI thread
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs the refill on the UI thread, which owns the bound
                // collection.
                UploadResults.Clear();
                foreach (var result in results)
                {
                    UploadResults.Add(result);
                }
            });
            
            // Notify the caller that the upload finished
            _onUploadComplete?.Invoke();
            
            // Show summary
            var summaryMessage = $"Upload completed!\n\n";
            // The summary uses the final counters. Skipped and error lines appear only when their
            // counts are above zero.
            summaryMessage += $"✅ Updated: {UpdatedCandidates} candidate(s)";
            
            if (SkippedFiles > 0)
            {
                summaryMessage += $"\n⚠️ Skipped: {SkippedFiles} file(s) (no matching candidate or invalid filename)";
            }
            
            if (ErrorFiles > 0)
            {
                summaryMessage += $"\n❌ Errors: {ErrorFiles} file(s)";
            }
            
            // Shown whenever the save succeeded, even if no candidate was updated.
            _toastService?.ShowSuccess($"Uploaded {UpdatedCandidates} passport photo(s) successfully!", 3);
            
            // The icon turns to a warning when any file failed, while skipped files alone keep it
            // informational.
            MessageBox.Show(
                summaryMessage,
                "Upload Complete",
                MessageBoxButton.OK,
                ErrorFiles > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            
            // Close dialog
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Finds the dialog bound to this instance; if none is open, nothing is closed.
                var window = System.Windows.Application.Current.Windows
                    .OfType<UploadPassportsDialog>()
                    .FirstOrDefault(w => w.DataContext == this);
                window?.Close();
            });
        }
        catch (Exception ex)
        {
            // Covers failures outside the per-file handlers: listing the folder, querying
            // candidates, building the lookup and creating the destination folder. ToDictionary
            // throws when two candidates share a registration number ignoring case, which ends the
            // upload here before any file is processed.
            _toastService?.ShowError($"Error uploading passports: {ex.Message}", 5);
            MessageBox.Show($"Error uploading passports: {ex.Message}\n\n{ex.InnerException?.Message}", 
                "Error", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
            Log.Error(ex, "Error uploading passports");
        }
        finally
        {
            // Runs on every exit from the try, including the early returns and the failed-save
            // return.
            IsUploading = false;
        }
    }
    
    /// <summary>
    /// Extracts registration number from filename.
    /// </summary>
    private string? ExtractRegistrationNumber(string fileName, Func<string, bool> isRegistered)
    {
        // Callers pass the name without its extension.
        if (string.IsNullOrWhiteSpace(fileName))
            return null;
        
        // Remove common variations
        var cleaned = fileName.Trim();
        
        // A known registration number is taken first: the whole name, or a part split at one separator (it may hold the others)
        var registered = new[] { '_', ' ', '-', '.', '(' }.SelectMany(separator => cleaned.Split(separator))
            .Prepend(cleaned).Select(part => part.Trim()).FirstOrDefault(isRegistered);
        // Matching uses the lookup's case-insensitive comparer, so "csc-001_photo" finds a
        // candidate stored as CSC-001. The whole name is tried first, then the parts split at '_',
        // then the parts split at ' ', and so on. For "CSC-001_John", the '_' parts give
        // "CSC-001", which is returned even though it contains '-'.
        if (registered != null)
            return registered;
        
        // Try each common separator in turn
        foreach (var separator in new[] { '_', ' ', '-', '.', '(' })
        {
            // Fallback when nothing is registered. Separators are tried in the order '_', ' ',
            // '-', '.', '(' and the first part made of at least three letters or digits wins, so
            // "John_Doe" returns "John". A name with no separator comes back as a single part and
            // is tested whole.
            var parts = cleaned.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            
            // Look for registration number pattern
            foreach (var part in parts)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
                var trimmed = part.Trim();
                
                // If it matches registration number format (alphanumeric, at least 3 chars)
                if (trimmed.Length >= 3 && trimmed.All(c => char.IsLetterOrDigit(c)))
                {
                    return trimmed;
                }
            }
        }
        
        // If no pattern found, try the whole filename
        if (cleaned.All(c => char.IsLetterOrDigit(c)) && cleaned.Length >= 3)
        {
            return cleaned;
        }
        
        // Null makes the caller record the file as skipped.
        return null;
    }
}

/// <summary>
/// Holds one result row per processed file. Its properties are plain auto-properties set once at
/// creation, so they raise no change notifications.
/// </summary>
public class UploadResult : ObservableObject
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// The upload code sets this to "Skipped", "Updated" or "Error".
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Null when no number could be extracted or the file failed before matching.
    /// </summary>
    public string? RegistrationNumber { get; set; }
    /// <summary>
    /// Set only when a candidate was matched.
    /// </summary>
    public string? CandidateName { get; set; }
    /// <summary>
    /// True only for rows with the "Error" status.
    /// </summary>
    public bool IsError { get; set; }
}
