/*
 * Checks that SMS settings saved through SettingsSMSViewModel survive a reload. One view model
 * sets a sender id, adds a template, fills its text and saves. A second view model, built on a
 * fresh unit of work, then loads those values from the database.
 */
using CBT.Admin.Services;
using CBT.Admin.ViewModels;
using CBT.Shared.DTOs;

namespace CBT.Tests;

public class SettingsSmsTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public SettingsSmsTests(TestDatabase db) => _db = db;

    private async Task<SettingsSMSViewModel> LoadedViewModelAsync(IUserContextService user)
    {
        var vm = new SettingsSMSViewModel(new SystemSettingsService(_db.CreateUnitOfWork()), null, user);
        // The constructor starts loading without the caller awaiting it, so the helper polls
        // IsLoading every 10 ms before handing the view model over.
        while (vm.IsLoading)
        {
            await Task.Delay(10);
        }
        return vm;
    }

    [Fact]
    public async Task SavedSenderIdAndTemplateAreLoadedAgain()
    {
        var user = new SignedInAdmin();

        var vm = await LoadedViewModelAsync(user);
        vm.SenderId = "SCHOOL";
        vm.AddTemplateCommand.Execute(null);
        vm.MessageText = "Hello (Candidate Name), (Reg No)";
        await vm.SaveSettingsCommand.ExecuteAsync(null);

        var reloaded = await LoadedViewModelAsync(user);
        Assert.Equal("SCHOOL", reloaded.SenderId);
        Assert.Contains(reloaded.Templates, t => t.Content == "Hello (Candidate Name), (Reg No)");
    }

    // The signed-in staff member (UserContextService also writes WPF application properties)
    private sealed class SignedInAdmin : IUserContextService
    {
        /// <summary>
        /// A fixed user with Id 1 represents the signed-in admin; the remaining members do nothing.
        /// </summary>
        public UserDto? CurrentUser { get; } = new UserDto { Id = 1, Username = "admin" };
        public string? AuthToken => null;
        public bool IsAuthenticated => true;
        public void SetUser(UserDto user, string? token = null) { }
        public void ClearUser() { }
    }
}
