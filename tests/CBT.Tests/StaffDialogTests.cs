using CBT.Admin.ViewModels;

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

        dialog.Password = "abc123";
        dialog.ConfirmPassword = "abc124";
        Assert.False(dialog.HasPasswordError);
        Assert.Equal("Passwords do not match", dialog.ConfirmPasswordError);

        dialog.ConfirmPassword = "abc123";
        Assert.False(dialog.HasConfirmPasswordError);
    }
}
