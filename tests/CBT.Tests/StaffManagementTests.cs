/*
 * Checks that StaffManagementViewModel offers password reset to an Admin but not to a Teacher,
 * taking the role from the signed-in user it is given; no unit of work is needed for that.
 */
using CBT.Admin.Services;
using CBT.Admin.ViewModels;
using CBT.Shared.DTOs;
using CBT.Shared.Models;

namespace CBT.Tests;

public class StaffManagementTests
{
    [Theory]
    [InlineData(UserRole.Admin, true)]
    [InlineData(UserRole.Teacher, false)]
    public void ResetPassword_IsOfferedOnlyToAnAdministrator(UserRole signedIn, bool offered)
    {
        var page = new StaffManagementViewModel(null!, new SignedIn(new UserDto { Username = "someone", Role = signedIn }));
        Assert.Equal(offered, page.CanResetPassword);
    }

    /// <summary>
    /// Returns whatever UserDto the test passes in; the other members are inert.
    /// </summary>
    private sealed class SignedIn(UserDto user) : IUserContextService
    {
        public UserDto? CurrentUser => user;
        public string? AuthToken => null;
        public bool IsAuthenticated => true;
        public void SetUser(UserDto user, string? token = null) { }
        public void ClearUser() { }
    }
}
