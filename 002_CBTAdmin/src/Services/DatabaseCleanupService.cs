/*
 * Deletes every webcam snapshot row in one statement and reports the outcome through a log entry
 * and a toast. The unit of work may be absent; the method then reports an error and returns false
 * without touching the database.
 */
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace CBT.Admin.Services;

/// <summary>
/// Clears records from the database (webcam snapshot records)
/// </summary>
public class DatabaseCleanupService : IDatabaseCleanupService
{
    private readonly IUnitOfWork? _unitOfWork;
    private readonly IToastService _toastService;

    public DatabaseCleanupService(IUnitOfWork? unitOfWork, IToastService toastService)
    {
        _unitOfWork = unitOfWork;
        _toastService = toastService;
    }

    public async Task<bool> ClearCameraRecordsAsync()
    {
        if (_unitOfWork == null)
        {
            Log.Warning("UnitOfWork is not available. Cannot clear camera records.");
            _toastService.ShowError("Database is not available. Cannot clear camera records.", 5);
            return false;
        }

        try
        {
            // ExecuteDeleteAsync issues a single DELETE in the database without loading entities
            // or using the change tracker, and returns the number of rows removed.
            var deleted = await _unitOfWork.Context.Set<WebcamSnapshot>().ExecuteDeleteAsync();
            Log.Information("Cleared {Count} camera records", deleted);
            _toastService.ShowSuccess($"{deleted} camera record(s) cleared.", 3);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure becomes false plus an error toast, so callers only see the flag.
            Log.Error(ex, "Error clearing camera records");
            _toastService.ShowError($"Failed to clear camera records:\n{ex.Message}", 5);
            return false;
        }
    }
}
