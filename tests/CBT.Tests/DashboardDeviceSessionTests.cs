using CBT.Admin.Server.Services;
using CBT.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace CBT.Tests;

public class DashboardDeviceSessionTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _db;

    public DashboardDeviceSessionTests(TestDatabase db) => _db = db;

    [Fact]
    public async Task StartedSessionIsFoundForTheCandidatesDevice()
    {
        var uow = _db.CreateUnitOfWork();
        var student = new User { Username = "dev-student", FullName = "Dev Student", Email = "dev@student.test", Role = UserRole.Student };
        var exam = new Exam { Title = "Device Test", DurationMinutes = 30, TotalMarks = 10, IsActive = true };
        await uow.Users.AddAsync(student);
        await uow.Exams.AddAsync(exam);
        await uow.SaveChangesAsync();
        var device = new Device { DeviceId = "dev-1", MachineName = "PC-01", IPAddress = "10.0.0.5", UserId = student.Id, IsActive = true, LastSeen = DateTime.UtcNow };
        await uow.Devices.AddAsync(device);
        await uow.SaveChangesAsync();

        var service = new ExamService(uow, NullLogger<ExamService>.Instance);
        var state = await service.StartExamSessionAsync(exam.Id, student.Id, "10.0.0.5", "PC-01");

        // The devices page looks up a device's ongoing sessions by ExamSession.DeviceId == Device.Id
        var active = await service.GetActiveSessionsAsync();
        Assert.Contains(active, s => s.Id == state!.SessionId && s.DeviceId == device.Id);
    }
}
