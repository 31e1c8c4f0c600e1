/*
 * Shows payment records stored in the local database together with summary totals, and can pull
 * fresh history from the cloud through the subscription account service. Loading reads every
 * stored payment, sorts it, maps each record to a display item with fallback text for missing
 * fields, and recomputes the totals from the same list. After a successful sync the list is
 * reloaded from the database, so the cloud call's result reaches the grid only through storage.
 * IsLoading and IsSyncing are separate flags, so during a post-sync reload both are true. The item
 * class turns a raw status and its timestamps into display text and a color.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CBT.Admin.Services;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CBT.Admin.ViewModels;

public partial class PaymentHistoryViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISubscriptionAccountService _subscriptionAccountService;
    private readonly IToastService _toastService;

    [ObservableProperty]
    private ObservableCollection<PaymentHistoryItemViewModel> _payments = new();

    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private bool _isSyncing = false;

    [ObservableProperty]
    private string _syncStatus = string.Empty;

    [ObservableProperty]
    private int _totalPayments = 0;

    [ObservableProperty]
    private decimal _totalAmount = 0;

    [ObservableProperty]
    private bool _hasActiveSubscription = false;

    [ObservableProperty]
    private DateTime? _lastSyncedAt;

    [ObservableProperty]
    private bool _isEmptyStateVisible = false;

    public PaymentHistoryViewModel(
        IUnitOfWork unitOfWork,
        ISubscriptionAccountService subscriptionAccountService,
        IToastService toastService)
    {
        _unitOfWork = unitOfWork;
        _subscriptionAccountService = subscriptionAccountService;
        _toastService = toastService;
    }

    [RelayCommand]
    public async Task LoadPaymentsAsync()
    {
        try
        {
            IsLoading = true;

            // The early return still runs the finally block, so IsLoading is reset.
            if (_unitOfWork == null)
                return;

            // Get all payments ordered by payment date (or creation date when unpaid), newest first
            var allPayments = await _unitOfWork.PaymentHistories.GetAllAsync();
            // Unpaid rows sort by their creation time. For example, a pending row created today
            // comes before a payment made yesterday. A null result from GetAllAsync becomes an
            // empty list.
            var payments = allPayments?.OrderByDescending(p => p.PaidAt ?? p.CreatedAt).ToList() ?? new List<PaymentHistory>();

            // The clear happens only after the read succeeds, so a failed read leaves the
            // previously shown rows in place.
            Payments.Clear();
            foreach (var payment in payments)
            {
                Payments.Add(new PaymentHistoryItemViewModel
                {
                    PaymentId = payment.PaymentId,
                    PaymentReference = payment.PaymentReference,
                    GatewayReference = payment.GatewayReference,
                    Amount = payment.Amount,
                    Currency = payment.Currency ?? "NGN",
                    PaymentMethod = payment.PaymentMethod ?? "Unknown",
                    PaymentGateway = payment.PaymentGateway ?? "Unknown",
                    Status = payment.Status,
                    PaidAt = payment.PaidAt,
                    CreatedAt = payment.CreatedAt,
                    PlanName = payment.PlanName ?? "Unknown",
                    PlanSlug = payment.PlanSlug,
                    SyncedAt = payment.SyncedAt
                });
            }

            // Update statistics
            TotalPayments = payments.Count;
            // Sums Amount over every row, whatever its Status or Currency.
            TotalAmount = payments.Sum(p => p.Amount);
            // The lower-casing makes this check case-insensitive. A single "Completed" or
            // "completed" row sets the flag, even though StatusDisplay below matches only
            // lower-case values.
            HasActiveSubscription = payments.Any(p => p.Status?.ToLower() == "completed");
            // Takes the latest SyncedAt among the rows. With no rows it becomes null.
            LastSyncedAt = payments.OrderByDescending(p => p.SyncedAt).FirstOrDefault()?.SyncedAt;
            IsEmptyStateVisible = payments.Count == 0;
        }
        catch (Exception ex)
        {
            _toastService?.ShowError($"Error loading payment history: {ex.Message}", 5);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task SyncPaymentsAsync()
    {
        if (_subscriptionAccountService == null)
        {
            _toastService?.ShowError("Subscription account service is not available.", 5);
            return;
        }

        try
        {
            IsSyncing = true;
            SyncStatus = "Syncing payment history from cloud...";

            // A false result and an exception are reported separately. Only a true result triggers
            // the reload.
            var result = await _subscriptionAccountService.SyncPaymentHistoryAsync();

            if (result)
            {
                SyncStatus = "Payment history synchronized successfully!";
                _toastService?.ShowSuccess("Payment history synchronized successfully!", 3);
                // The reload has its own error handling, so a failure here shows up as a
                // loading-error toast rather than a sync error, while IsSyncing stays true until
                // it ends.
                await LoadPaymentsAsync();
            }
            else
            {
                SyncStatus = "Failed to sync payment history. Please check your internet connection.";
                _toastService?.ShowError("Failed to sync payment history. Please check your internet connection.", 5);
            }
        }
        catch (Exception ex)
        {
            SyncStatus = $"Error syncing payment history: {ex.Message}";
            _toastService?.ShowError($"Error syncing payment history: {ex.Message}", 5);
        }
        finally
        {
            IsSyncing = false;
        }
    }

    public async Task InitializeAsync()
    {
        await LoadPaymentsAsync();
    }
}

/// <summary>
/// Flat display row filled by the load step. Fallback strings such as "Unknown" and "NGN" are
/// already applied there.
/// </summary>
public class PaymentHistoryItemViewModel
{
    public int PaymentId { get; set; }
    public string PaymentReference { get; set; } = string.Empty;
    public string GatewayReference { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "NGN";
    public string PaymentMethod { get; set; } = string.Empty;
    public string PaymentGateway { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime? PaidAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public string PlanName { get; set; } = string.Empty;
    public string PlanSlug { get; set; }
    public DateTime SyncedAt { get; set; }

    /// <summary>
    /// The match is case-sensitive. Any other value, such as "Completed" or "refunded", is shown
    /// exactly as stored.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "completed" => "Completed",
        "pending" => "Pending",
        "failed" => "Failed",
        _ => Status
    };

    /// <summary>
    /// Hex colors for the three known lower-case statuses. Every other status gets the last, grey
    /// value.
    /// </summary>
    public string StatusColor => Status switch
    {
        "completed" => "#10B981",
        "pending" => "#F59E0B",
        "failed" => "#EF4444",
        _ => "#6B7280"
    };

    /// <summary>
    /// The amount is formatted with the current culture's N2 pattern. For example, Currency "NGN"
    /// with Amount 1500 gives "NGN 1,500.00" under a culture that groups with commas.
    /// </summary>
    public string AmountDisplay => $"{Currency} {Amount:N2}";
    /// <summary>
    /// ToLocalTime treats a DateTime of unspecified kind as UTC, so stored timestamps are shown as
    /// local time. A missing PaidAt shows "N/A".
    /// </summary>
    public string PaidAtDisplay => PaidAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "N/A";
    public string CreatedAtDisplay => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}
