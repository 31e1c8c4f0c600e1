/*
 * Backs the SMS settings screen: it loads a sender ID and a list of message templates from the
 * system settings service under the "SMS" category, lets the user edit, add and delete templates
 * in memory, and writes both back only when the save command runs. Loading starts from the
 * constructor and falls back to a built-in default list when nothing is stored. The selected
 * template and the message text are kept in step through two change hooks: choosing a template
 * copies its content into MessageText, and editing MessageText writes back into that template and
 * refreshes PreviewText. Template edits therefore live in the Templates collection until saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Admin.Services;
using CBT.Shared.DTOs;
using System.Collections.ObjectModel;
using System.Windows;

namespace CBT.Admin.ViewModels;

/// <summary>
/// ViewModel for SMS Settings view.
/// Manages SMS configuration including templates and sender ID.
/// </summary>
public partial class SettingsSMSViewModel : ObservableObject
{
    /// <summary>
    /// All three services are optional and every use checks for null, so without the settings
    /// service loading and resetting do nothing and saving shows an error.
    /// </summary>
    private readonly ISystemSettingsService? _systemSettingsService;
    private readonly IToastService? _toastService;
    private readonly IUserContextService? _userContextService;

    /// <summary>
    /// Starts as the same fallback sender ID that loading and resetting use, so it has a value
    /// before the asynchronous load finishes.
    /// </summary>
    [ObservableProperty]
    private string _senderId = "EXAM_HUB";

    [ObservableProperty]
    private string _messageText = string.Empty;

    [ObservableProperty]
    private string _previewText = string.Empty;

    [ObservableProperty]
    private SmsTemplateViewModel? _selectedTemplate;

    /// <summary>
    /// Get-only so bindings keep one collection instance; loading and resetting clear and refill it
    /// rather than replacing it.
    /// </summary>
    public ObservableCollection<SmsTemplateViewModel> Templates { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    public SettingsSMSViewModel(
        ISystemSettingsService? systemSettingsService = null,
        IToastService? toastService = null,
        IUserContextService? userContextService = null)
    {
        _systemSettingsService = systemSettingsService;
        _toastService = toastService;
        _userContextService = userContextService;

        // Fire-and-forget: the task is discarded, so the constructor returns before settings
        // arrive, and LoadSettingsAsync reports its own errors by toast.
        _ = LoadSettingsAsync();
    }

    /// <summary>
    /// Command to show SMS keywords dialog.
    /// </summary>
    [RelayCommand]
    private void ShowKeywords()
    {
        // Runs on the UI thread so the dialog can be built and shown from wherever the command is
        // invoked; ShowDialog blocks until the dialog closes.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Find the owner window: the active window, else the main window
            var ownerWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                           ?? Application.Current?.MainWindow;

            // Create dialog (it's safe to assign Owner as long as ownerWindow != dialog)
            var dialog = new Views.SmsKeywordsDialog();

            // Only set Owner if ownerWindow exists and is not the dialog itself
            if (ownerWindow != null && ownerWindow != dialog)
            {
                // Owner ties the modal dialog to the window that opened it; when no window is
                // found the dialog is shown without an owner.
                dialog.Owner = ownerWindow;
            }

            dialog.ShowDialog();
        });
    }

    /// <summary>
    /// Command to add a new template.
    /// </summary>
    [RelayCommand]
    private void AddTemplate()
    {
        // Generate a unique key for the new template
        var existingCustomTemplates = Templates.Count(t => t.Key.StartsWith("Custom", StringComparison.OrdinalIgnoreCase));
        while (Templates.Any(t => t.Key == $"Custom_{existingCustomTemplates + 1}")) existingCustomTemplates++;
        // The counter starts at the number of keys beginning with "Custom" and steps past any
        // Custom_n already taken. With the default list, which has one key "Custom", the count is
        // 1, so the new key is Custom_2; if Custom_2 already exists the loop moves on to Custom_3.
        var newKey = $"Custom_{existingCustomTemplates + 1}";
        var newTemplate = new SmsTemplateViewModel
        {
            Key = newKey,
            DisplayName = $"⚙️ Custom {existingCustomTemplates + 1}",
            Content = string.Empty
        };
        Templates.Add(newTemplate);
        // Selecting the new template runs OnSelectedTemplateChanged, which copies its empty
        // content into MessageText, so the editor is cleared for the new entry.
        SelectedTemplate = newTemplate;
        // MessageText is already empty after the selection above, so assigning the same value
        // raises no change notification.
        MessageText = string.Empty;
    }

    /// <summary>
    /// Command to delete the selected template.
    /// </summary>
    [RelayCommand]
    private void DeleteTemplate()
    {
        // Deleting only changes the in-memory list; nothing is persisted until SaveSettingsAsync
        // runs.
        if (SelectedTemplate == null)
        {
            _toastService?.ShowWarning("Select a template to delete.");
            return;
        }

        // Prevent deleting the last template
        if (Templates.Count <= 1)
        {
            // Keeping at least one template means a selection can always be restored after a
            // deletion.
            _toastService?.ShowWarning("At least one SMS template must remain.");
            return;
        }

        // Confirm deletion
        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to delete the SMS template \"{SelectedTemplate.DisplayName}\"?\n\n" +
            "This template will be removed from the list. Click 'Update' to persist the change.",
            "Delete SMS Template",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // Remove template
        var selectedIndex = Templates.IndexOf(SelectedTemplate);
        // The index is taken before removal so the neighbour that moves into the freed slot can be
        // selected.
        Templates.Remove(SelectedTemplate);

        // Keep a selection at the same position, or the last template
        if (Templates.Count > 0)
        {
            if (selectedIndex >= Templates.Count)
            {
                // Clamps when the last item was removed: with five templates, deleting index 4
                // leaves four, so index 3 is selected.
                selectedIndex = Templates.Count - 1;
            }
            // Assigning the selection loads that template's content into MessageText through
            // OnSelectedTemplateChanged.
            SelectedTemplate = Templates[selectedIndex];
        }
    }

    /// <summary>
    /// Command to show Bulk SMS info dialog.
    /// </summary>
    [RelayCommand]
    private void SendBulk()
    {
        // Same owner lookup and modal display as ShowKeywords, but for the bulk SMS information
        // dialog.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Find the owner window: the active window, else the main window
            var ownerWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                           ?? Application.Current?.MainWindow;

            // Create dialog (it's safe to assign Owner as long as ownerWindow != dialog)
            var dialog = new Views.BulkSmsInfoDialog();

            // Only set Owner if ownerWindow exists and is not the dialog itself
            if (ownerWindow != null && ownerWindow != dialog)
            {
                dialog.Owner = ownerWindow;
            }

            dialog.ShowDialog();
        });
    }

    [RelayCommand]
    private async Task LoadSettingsAsync()
    {
      // Without the settings service the view keeps its initial sender ID and an empty template
      // list.
      if (_systemSettingsService == null)
      {
        return;
      }

        IsLoading = true;

        try
        {

            // Load sender ID
            var senderId = await _systemSettingsService.GetSettingAsync("SmsSenderId", "EXAM_HUB", "SMS");
            // The call passes "EXAM_HUB" as its default, and a null result is mapped to the same
            // value so SenderId never becomes null.
            SenderId = senderId ?? "EXAM_HUB";

            // Load templates
            var templatesData = await _systemSettingsService.GetSettingAsync<List<SmsTemplateSetting>>("SmsTemplates", null, "SMS");
            // Clearing only after both reads means an exception from either read leaves the
            // previous templates in place.
            Templates.Clear();

            // A missing or empty stored list is treated as no configuration, so the defaults are
            // shown instead; they are not stored until the user saves.
            if (templatesData != null && templatesData.Any())
            {
                // Loaded templates are shown sorted by DisplayName, so the order after a reload
                // can differ from the stored order.
                foreach (var template in templatesData.OrderBy(t => t.DisplayName))
                {
                    Templates.Add(new SmsTemplateViewModel
                    {
                        Key = template.Key,
                        DisplayName = template.DisplayName,
                        Content = template.Content
                    });
                }
            }
            else
            {
                // Default templates
                var defaultTemplates = GetDefaultTemplates();
                foreach (var template in defaultTemplates.OrderBy(t => t.DisplayName))
                {
                    Templates.Add(new SmsTemplateViewModel
                    {
                        Key = template.Key,
                        DisplayName = template.DisplayName,
                        Content = template.Content
                    });
                }
            }

            // Selecting the first template fills MessageText and PreviewText with its content;
            // with an empty list the selection is null and the text is left as it was.
            SelectedTemplate = Templates.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Errors are reported, not rethrown, which matters because the constructor discards
            // the task.
            _toastService?.ShowError($"Error loading SMS settings: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
      if (_systemSettingsService == null)
      {
        _toastService?.ShowError("System settings service is not available.");
        return;
      }

      // The current user's Id is recorded with each setting write, so saving refuses to run
      // without a signed-in user.
      var currentUser = _userContextService?.CurrentUser;
      if (currentUser == null)
      {
        _toastService?.ShowError("User context not available. Please log in again.");
        return;
      }

      // The sender ID is trimmed before it is stored, but checked here only for being blank.
      if (string.IsNullOrWhiteSpace(SenderId))
      {
        _toastService?.ShowWarning("Sender ID cannot be empty.");
        return;
      }

      IsSaving = true;

        try
        {

            // Save sender ID
            await _systemSettingsService.SetSettingAsync(
                "SmsSenderId",
                SenderId.Trim(),
                "SMS",
                "Default SMS sender ID",
                currentUser.Id);

            // Save templates
            var templatesList = Templates.Select(t => new SmsTemplateSetting
            {
                Key = t.Key,
                DisplayName = t.DisplayName,
                Content = t.Content
            }).ToList();

            // Templates are written in their current collection order. The two writes are separate
            // calls, so if this one fails the sender ID written above has already been stored.
            await _systemSettingsService.SetSettingAsync(
                "SmsTemplates",
                templatesList,
                "SMS",
                "Configured SMS templates",
                currentUser.Id);

            _toastService?.ShowSuccess("SMS settings updated successfully.");
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error saving SMS settings: {ex.Message}");
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Five built-in templates; the entry keyed "Custom" is why the first template added by
    /// AddTemplate is numbered 2.
    /// </summary>
    private static List<SmsTemplateSetting> GetDefaultTemplates()
    {
      return new List<SmsTemplateSetting>
      {
        new SmsTemplateSetting
        {
          Key = "Invitation",
          DisplayName = "📧 Invitation",
          Content = "Hi, (Candidate Name), you have been invited to a test which will take place at (Business Address), your reg no is (Reg No)"
        },
        new SmsTemplateSetting
        {
          Key = "TestResult",
          DisplayName = "📊 Test Result",
          Content = "Hi, (Candidate Name), your test result is now available. Please log in to view your score and performance."
        },
        new SmsTemplateSetting
        {
          Key = "Registration",
          DisplayName = "👤 Registration",
          Content = "Hi, (Candidate Name), your registration has been completed successfully. Your registration number is (Reg No)."
        },
        new SmsTemplateSetting
        {
          Key = "Reminder",
          DisplayName = "⏰ Reminder",
          Content = "Hi, (Candidate Name), this is a reminder about your upcoming test at (Business Address). Please arrive on time."
        },
        new SmsTemplateSetting
        {
          Key = "Custom",
          DisplayName = "⚙️ Custom",
          Content = string.Empty
        }
      };
    }

    /// <summary>
    /// Called when MessageText property changes.
    /// Updates PreviewText and syncs with SelectedTemplate.
    /// </summary>
    partial void OnMessageTextChanged(string value)
    {
      // Every edit is copied into the selected template, so the Templates collection holds the
      // latest text that SaveSettingsAsync will write.
      PreviewText = value;
      // Sync MessageText changes back to the selected template
      if (SelectedTemplate != null)
      {
        SelectedTemplate.Content = value;
      }
    }

    /// <summary>
    /// Called when SelectedTemplate property changes.
    /// Updates MessageText to display the selected template's content.
    /// </summary>
    partial void OnSelectedTemplateChanged(SmsTemplateViewModel? value)
    {
      // A null selection leaves MessageText unchanged. Setting MessageText here runs
      // OnMessageTextChanged, which writes the same content back into this template and updates
      // the preview.
      if (value != null)
      {
        MessageText = value.Content;
      }
    }

    /// <summary>
    /// Command to reset settings to defaults.
    /// </summary>
    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
      // Without the service the reset returns early and changes nothing, matching
      // LoadSettingsAsync.
      if (_systemSettingsService == null)
      {
        return;
      }

      IsLoading = true;
      try
      {
        // Reset to defaults
        SenderId = "EXAM_HUB";

        Templates.Clear();
        var defaultTemplates = GetDefaultTemplates();
        // Unlike loading, defaults are added in their declared order, so Invitation is selected
        // first.
        foreach (var template in defaultTemplates)
        {
          Templates.Add(new SmsTemplateViewModel
          {
            Key = template.Key,
            DisplayName = template.DisplayName,
            Content = template.Content
          });
        }

        SelectedTemplate = Templates.FirstOrDefault();

        // The reset is in memory only; stored settings stay as they were until the save command
        // runs.
        _toastService?.ShowInfo("SMS settings reset to defaults. Click Update to save.");
      }
      finally
      {
        IsLoading = false;
      }
    }
}

/// <summary>
/// ViewModel for an individual SMS template.
/// </summary>
public partial class SmsTemplateViewModel : ObservableObject
{
    /// <summary>
    /// Key has no change notification; it identifies the template in storage and in AddTemplate's
    /// numbering.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _content = string.Empty;
}

/// <summary>
/// DTO for SMS template settings.
/// </summary>
public class SmsTemplateSetting
{
    /// <summary>
    /// Shape stored under the "SmsTemplates" setting; the view model copies these three values
    /// one-to-one in both directions.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
