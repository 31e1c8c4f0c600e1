/*
 * Lets an administrator see and change the biometric records of one user. The view model loads
 * that user's records from the unit of work into a bound collection, newest first. The capture,
 * toggle and delete commands each write through the unit of work, save, then reload the whole
 * collection so the list matches the store. With no unit of work, loading leaves the list as it is
 * and the commands do nothing. Failures appear in message boxes, and successes appear as toasts
 * when a toast service exists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CBT.Admin.Services;
using CBT.Admin.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CBT.Admin.ViewModels;

/// <summary>
/// ViewModel for biometric authentication management
/// </summary>
public partial class BiometricsViewModel : ObservableObject
{
    /// <summary>
    /// Optional; when null, every read and write in this class is skipped.
    /// </summary>
    private readonly IUnitOfWork? _unitOfWork;
    /// <summary>
    /// Scopes all the work: loading filters on its Id, and each new capture is stamped with it as
    /// UserId.
    /// </summary>
    private readonly User _user;
    private readonly IToastService? _toastService;

    /// <summary>
    /// The collection is cleared and refilled in place rather than replaced, so bound views update
    /// through collection change events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BiometricData> _biometricRecords = new();

    [ObservableProperty]
    private BiometricData? _selectedRecord;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// The type used by the next capture and named in its prompt and toast; it defaults to
    /// Fingerprint.
    /// </summary>
    [ObservableProperty]
    private BiometricType _selectedBiometricType = BiometricType.Fingerprint;

    /// <summary>
    /// Every value of the enum, listed for a picker bound to SelectedBiometricType.
    /// </summary>
    public List<BiometricType> BiometricTypes { get; } = Enum.GetValues<BiometricType>().ToList();
    public User User => _user;

    public BiometricsViewModel(IUnitOfWork? unitOfWork, User user, IToastService? toastService)
    {
        _unitOfWork = unitOfWork;
        _user = user ?? throw new ArgumentNullException(nameof(user));
        _toastService = toastService;
    }

    /// <summary>
    /// Load biometric records for the user
    /// </summary>
    public async Task LoadBiometricRecordsAsync()
    {
        try
        {
            // The flag is set inside the try so that the finally block resets it even when the
            // query throws.
            IsLoading = true;

            if (_unitOfWork != null)
            {
                // The query filters by user; sorting happens in memory below.
                var records = await _unitOfWork.BiometricData.FindAsync(b => b.UserId == _user.Id);
                // The list is cleared only after the query succeeds, so a failed query leaves the
                // previous records on screen.
                BiometricRecords.Clear();
                
                // Newest first: records created at 10:00 and 12:00 are listed as 12:00, then
                // 10:00.
                foreach (var record in records.OrderByDescending(r => r.CreatedAt))
                {
                    BiometricRecords.Add(record);
                }
            }
        }
        catch (Exception ex)
        {
            // The error is shown modally, and the finally block still clears IsLoading afterwards.
            MessageBox.Show($"Error loading biometric records: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Capture new biometric data (simulated for now)
    /// </summary>
    [RelayCommand]
    private async Task CaptureBiometricAsync()
    {
        try
        {
            // Without a store the method returns before any prompt is shown.
            if (_unitOfWork == null) return;

            // Any answer other than Yes leaves everything unchanged.
            var result = MessageBox.Show(
                $"Would you like to capture {SelectedBiometricType} biometric data for {_user.FullName}?\n\n" +
                "In a production system, this would connect to biometric hardware (fingerprint scanner, face recognition camera, etc.)",
                "Capture Biometric",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Simulate biometric capture
                var biometricData = new BiometricData
                {
                    UserId = _user.Id,
                    Type = SelectedBiometricType,
                    BiometricDataEncrypted = $"SIMULATED_{SelectedBiometricType}_{Guid.NewGuid()}",
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                };

                // The save runs before the reload, so the query that refills the list runs after
                // the write.
                await _unitOfWork.BiometricData.AddAsync(biometricData);
                await _unitOfWork.SaveChangesAsync();

                await LoadBiometricRecordsAsync();
                // The toast reads SelectedBiometricType again at this point, after the awaits.
                _toastService?.ShowSuccess($"{SelectedBiometricType} biometric data captured successfully", durationSeconds: 3);
            }
        }
        catch (Exception ex)
        {
            // A capture failure is reported twice: in a modal box and in a five-second error
            // toast.
            MessageBox.Show($"Error capturing biometric: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            _toastService?.ShowError($"Failed to capture biometric: {ex.Message}", durationSeconds: 5);
        }
    }

    /// <summary>
    /// Toggle biometric active status
    /// </summary>
    [RelayCommand]
    private async Task ToggleBiometricStatusAsync(BiometricData? record)
    {
        // A null record, for example when no row is bound, or a missing store makes this a no-op.
        if (record == null || _unitOfWork == null) return;

        try
        {
            // The flag is flipped on the passed object itself, which is then marked for update and
            // saved.
            record.IsActive = !record.IsActive;
            record.ModifiedAt = DateTime.UtcNow;

            _unitOfWork.BiometricData.Update(record);
            await _unitOfWork.SaveChangesAsync();

            await LoadBiometricRecordsAsync();
            // IsActive is read after the flip, so a record that was active reports "deactivated".
            _toastService?.ShowSuccess($"Biometric record {(record.IsActive ? "activated" : "deactivated")} successfully", durationSeconds: 3);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error updating biometric status: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Delete biometric record
    /// </summary>
    [RelayCommand]
    private async Task DeleteBiometricAsync(BiometricData? record)
    {
        if (record == null || _unitOfWork == null) return;

        // The confirmation is asked outside the try; only the delete, save and reload are guarded.
        var result = MessageBox.Show(
            $"Are you sure you want to delete this {record.Type} biometric record?",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // Remove, then save; the reload that follows drops the row from the list.
                _unitOfWork.BiometricData.Remove(record);
                await _unitOfWork.SaveChangesAsync();

                await LoadBiometricRecordsAsync();
                _toastService?.ShowSuccess("Biometric record deleted successfully", durationSeconds: 3);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting biometric record: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Close dialog command
    /// </summary>
    [RelayCommand]
    private void CloseDialog()
    {
        // Window lookup and Close run on the UI dispatcher, and Invoke waits until they finish.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Only the BiometricsDialog bound to this exact instance is closed, so dialogs for
            // other users stay open; with no match, nothing closes.
            var window = Application.Current.Windows.OfType<BiometricsDialog>().FirstOrDefault(w => w.DataContext == this);
            window?.Close();
        });
    }
}
