/*
 * Checks StaffDialogViewModel's field validation. Password length and confirmation are worked out
 * without any database, so that dialog is built with a null unit of work. Username and email
 * uniqueness lookups run against a PostgreSQL context aimed at an unreachable port and must
 * surface as field errors.
 */
using CBT.Admin.ViewModels;
using CBT.Data;
using CBT.Data.UnitOfWork;
using Microsoft.EntityFrameworkCore;

namespace CBT.Tests;

public class StaffDialogTests
{
    [Fact]
    public void NewStaffPassword_ShorterThanSixOrUnconfirmed_IsFlagged()
    {
        // Saving is refused while any of these flags is set (password rules need no database)
        var dialog = new StaffDialogViewModel(null!) { Password = "abc12" };
        Assert.True(dialog.HasPasswordError);
        Assert.Equal("Password must be at least 6 characters", dialog.PasswordError);

        // Six characters clear the length error, and the mismatch is now reported on
        // ConfirmPasswordError instead.
        dialog.Password = "abc123";
        dialog.ConfirmPassword = "abc124";
        Assert.False(dialog.HasPasswordError);
        Assert.Equal("Passwords do not match", dialog.ConfirmPasswordError);

        dialog.ConfirmPassword = "abc123";
        Assert.False(dialog.HasConfirmPasswordError);
    }

    [Fact]
    public async Task UsernameAndEmailLookups_WhenTheDatabaseFails_AreShownAsFieldErrors()
    {
        // Typing runs the uniqueness lookups in the background: a failing lookup must not escape them
        var unreachable = new UnitOfWork(new CbtDbContext(new DbContextOptionsBuilder<CbtDbContext>()
            .UseNpgsql("Host=127.0.0.1;Port=1;Username=postgres;Password=postgres").Options));
        // Port 1 on loopback has no server listening, so each lookup fails when it tries to
        // connect.
        var dialog = new StaffDialogViewModel(unreachable) { Username = "ada.obi", Email = "ada@example.com" };

        // Polls every 20 ms, up to 500 times (about 10 seconds), until both background lookups
        // have set their errors.
        for (var wait = 0; wait < 500 && !(dialog.HasUsernameError && dialog.HasEmailError); wait++)
            await Task.Delay(20);

        Assert.StartsWith("Could not check username", dialog.UsernameError);
        Assert.StartsWith("Could not check email", dialog.EmailError);
    }
}
