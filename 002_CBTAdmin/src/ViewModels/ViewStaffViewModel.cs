/*
 * Exposes a required staff user and an IsLoading flag for a detail view to bind to.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;

namespace CBT.Admin.ViewModels;

public partial class ViewStaffViewModel : ObservableObject
{
    private readonly IUnitOfWork? _unitOfWork;
    private readonly User _staff;

    public User Staff => _staff;

    [ObservableProperty]
    private bool _isLoading;

    public ViewStaffViewModel(IUnitOfWork? unitOfWork, User staff)
    {
        _unitOfWork = unitOfWork;
        // A null staff user is rejected here, so Staff is never null.
        _staff = staff ?? throw new ArgumentNullException(nameof(staff));
    }
}
