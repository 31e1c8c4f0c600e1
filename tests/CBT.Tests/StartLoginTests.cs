/*
 * Checks AuthenticationService against a user stored in the test database. A Staff account with a
 * base64 SHA-256 password hash logs in and comes back with role Teacher. A password that differs
 * only in letter case is refused and returns no user.
 */
using System.Security.Cryptography;
using System.Text;
using CBT.Admin.Server.Services;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace CBT.Tests;

public class StartLoginTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public StartLoginTests(TestDatabase db) => _db = db;

    [Fact]
    public async Task StaffLogin_AsTheLoginWindowSendsIt_TeacherInWrongPasswordOut()
    {
        // A teacher saved the way StaffDialog saves new staff (role Staff, SHA-256 base64 hash)
        var uow = _db.CreateUnitOfWork();
        await uow.Users.AddAsync(new User
        {
            Username = "teacher1",
            FullName = "Teacher One",
            Email = "teacher1@example.com",
            Role = UserRole.Staff,
            IsActive = true,
            PasswordHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("Secret#1")))
        });
        await uow.SaveChangesAsync();

        // Both services share the one unit of work through which the user was saved.
        var service = new AuthenticationService(uow, NullLogger<AuthenticationService>.Instance,
            new DeviceService(uow, NullLogger<DeviceService>.Instance));

        var teacher = await service.AuthenticateAsync(new LoginRequest { Username = "teacher1", Password = "Secret#1", MachineName = "PC" });
        Assert.True(teacher.Success);
        Assert.Equal(UserRole.Teacher, teacher.User!.Role);

        // Only the first letter's case differs from Secret#1, so the hash differs and the login
        // must fail.
        var wrong = await service.AuthenticateAsync(new LoginRequest { Username = "teacher1", Password = "secret#1", MachineName = "PC" });
        Assert.False(wrong.Success);
        Assert.Null(wrong.User);
    }
}
