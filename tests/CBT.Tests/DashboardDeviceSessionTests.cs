/*
 * Exercises the admin server's device handling. A started exam session must carry the id of the
 * candidate's registered device. The admin's realtime hub connection runs through a local TCP
 * relay; after its links are cut, it must reconnect and still receive a device-status notice when
 * a device registers over SignalR.
 */
using System.Net;
using System.Net.Sockets;
using CBT.Admin.Server;
using CBT.Admin.Server.Services;
using CBT.Admin.Services;
using CBT.Shared.DTOs;
using CBT.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;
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
        // The device is saved after the student, so UserId can take the student's
        // database-generated Id.
        var device = new Device { DeviceId = "dev-1", MachineName = "PC-01", IPAddress = "10.0.0.5", UserId = student.Id, IsActive = true, LastSeen = DateTime.UtcNow };
        await uow.Devices.AddAsync(device);
        await uow.SaveChangesAsync();

        var service = new ExamService(uow, NullLogger<ExamService>.Instance);
        // Starts the session with the same IP address and machine name the device was saved with.
        var state = await service.StartExamSessionAsync(exam.Id, student.Id, "10.0.0.5", "PC-01");

        // The devices page looks up a device's ongoing sessions by ExamSession.DeviceId == Device.Id
        var active = await service.GetActiveSessionsAsync();
        Assert.Contains(active, s => s.Id == state!.SessionId && s.DeviceId == device.Id);
    }

    [Fact]
    public async Task DeviceStatusStillReachesTheAdminAfterTheHubConnectionReconnects()
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped at once so that
        // ServerHost can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new ServerHost($"http://127.0.0.1:{port}", _db.ConnectionString);
        await server.StartAsync();

        // The admin reaches the server through a relay whose connections the test cuts (a brief network drop)
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var links = new List<TcpClient>();
        // Each accepted admin connection gets its own upstream connection to the server, and both
        // are kept in links so the test can close them. Each copy direction closes the opposite
        // socket when it ends, so cutting one side tears down the pair.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await relay.AcceptTcpClientAsync();
                var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, port);
                lock (links) links.AddRange(new[] { client, upstream });
                _ = client.GetStream().CopyToAsync(upstream.GetStream()).ContinueWith(_ => upstream.Close());
                _ = upstream.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Close());
            }
        });

        // the admin signed in as the login window does it
        var login = await new AuthenticationService(_db.CreateUnitOfWork(), NullLogger<AuthenticationService>.Instance, new DeviceService(_db.CreateUnitOfWork(), NullLogger<DeviceService>.Instance))
            .AuthenticateAsync(new LoginRequest { Username = "admin", Password = "Admin@123" });
        var realtime = new AdminRealtimeService(NullLogger<AdminRealtimeService>.Instance, new SignedIn(login.Token));
        await realtime.ConnectAsync($"http://127.0.0.1:{((IPEndPoint)relay.LocalEndpoint).Port}");
        // Closing every relayed socket drops the admin connection while the server keeps running.
        // The first loop waits up to 5 s (100 × 50 ms) for the drop to be noticed. The second
        // waits up to 15 s (300 × 50 ms) for a reconnect through a new relay link.
        lock (links) links.ForEach(link => link.Close());
        for (var waited = 0; realtime.IsConnected && waited < 100; waited++)
        {
            await Task.Delay(50);
        }
        for (var waited = 0; !realtime.IsConnected && waited < 300; waited++)
        {
            await Task.Delay(50);
        }
        Assert.True(realtime.IsConnected);

        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the realtime
        // service's event handler.
        var received = new TaskCompletionSource<DeviceStatusDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        realtime.DeviceStatusChanged += (_, status) => received.TrySetResult(status);
        var device = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{port}/examhub").Build();
        await device.StartAsync();
        await device.InvokeAsync<DeviceStatusDto>("RegisterDevice", new DeviceRegistrationRequest { DeviceId = "dev-reconnect", MachineName = "PC-09" });
        // Captures a timeout instead of throwing, so the cleanup below runs before the assertion;
        // null means the notice arrived within ten seconds.
        var notified = await Record.ExceptionAsync(() => received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        await device.DisposeAsync();
        await realtime.DisposeAsync();
        relay.Stop();
        await server.StopAsync();
        Assert.Null(notified);
    }

    /// <summary>
    /// Hands only the login token to the realtime service; the other members do nothing.
    /// </summary>
    private sealed class SignedIn(string? token) : IUserContextService
    {
        public UserDto? CurrentUser => null;
        public string? AuthToken => token;
        public bool IsAuthenticated => true;
        public void SetUser(UserDto user, string? token = null) { }
        public void ClearUser() { }
    }
}
