/*
 * Exercises device tracking through both the HTTP device endpoints and the SignalR hub, with one
 * connection registered as admin to watch the broadcasts. Device connections register by id, send
 * heartbeats and send webcam frames. The admin connection sends commands and exam actions, and
 * receives status changes, frames and stream stops. Every expected message is hooked with Expect
 * or a channel before the call that triggers it, and each wait is capped at ten seconds by
 * WithinAsync. Device ids get a random suffix because the tests of this class share one database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CBT.Shared.DTOs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace CBT.Tests;

public class ServerDeviceTests : ServerTestBase
{
    public ServerDeviceTests(TestDatabase db) : base(db) { }

    /// <summary>
    /// Returns just the token from the login response, for hub calls that take one.
    /// </summary>
    private async Task<string> LoginTokenAsync(LoginRequest request)
    {
        var response = await Http.PostAsJsonAsync("/api/auth/login", request);
        return (await response.Content.ReadFromJsonAsync<LoginResponse>())!.Token!;
    }

    /// <summary>
    /// Registers the connection as admin with a real admin token. The tests below rely on this to
    /// get device status changes, webcam frames and stream stops routed to it, and to have its
    /// admin-only calls accepted.
    /// </summary>
    private async Task<HubConnection> ConnectAdminAsync()
    {
        var admin = await ConnectHubAsync();
        await admin.InvokeAsync("RegisterAdmin", "admin", await LoginTokenAsync(new LoginRequest { Username = "admin", Password = "Admin@123" }));
        return admin;
    }

    /// <summary>
    /// Must be called before the triggering call, or a fast reply is lost.
    /// RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
    /// connection's receive callback. TrySetResult lets later matching messages pass without
    /// throwing, and the handler stays attached for the connection's life.
    /// </summary>
    private static TaskCompletionSource<T> Expect<T>(HubConnection hub, string method, Func<T, bool>? match = null)
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<T>(method, value =>
        {
            if (match == null || match(value)) received.TrySetResult(value);
        });
        return received;
    }

    [Fact]
    public async Task RegisterAndHeartbeat_OverHttpAndHub_NotifyAdmins()
    {
        // Eight hex characters of a new GUID keep ids distinct across tests that share the
        // database.
        var deviceId = "DEV-" + Guid.NewGuid().ToString("N")[..8];
        var register = await Http.PostAsJsonAsync("/api/devices/register", new DeviceRegistrationRequest { DeviceId = deviceId, SeatNumber = "A1" });
        Assert.Equal(HttpStatusCode.OK, register.StatusCode);
        var registered = await Db.CreateUnitOfWork().Devices.FirstOrDefaultAsync(d => d.DeviceId == deviceId);
        Assert.True(registered!.IsActive);
        Assert.Equal("A1", registered.SeatNumber);

        var heartbeat = await Http.PostAsJsonAsync("/api/devices/heartbeat", new DeviceHeartbeatRequest { DeviceId = deviceId });
        Assert.Equal(HttpStatusCode.OK, heartbeat.StatusCode);
        var beaten = await Db.CreateUnitOfWork().Devices.FirstOrDefaultAsync(d => d.DeviceId == deviceId);
        // Proves the heartbeat wrote a newer LastSeen than registration did.
        Assert.True(beaten!.LastSeen > registered.LastSeen);

        var admin = await ConnectAdminAsync();
        var device = await ConnectHubAsync();
        // Hooked before RegisterDevice so the broadcast it causes cannot arrive unobserved.
        var onRegister = Expect<DeviceStatusDto>(admin, "DeviceStatusChanged");
        var status = await device.InvokeAsync<DeviceStatusDto>("RegisterDevice", new DeviceRegistrationRequest { DeviceId = deviceId, MachineName = "PC-7" });
        Assert.True(status.IsConnected);
        var notified = await WithinAsync(onRegister);
        Assert.Equal(deviceId, notified.DeviceId);
        Assert.Equal("PC-7", notified.MachineName);

        // The earlier handler is still attached but already completed; the filter on a later
        // LastSeen makes this one complete only on the heartbeat's broadcast, not on any older
        // status for the device.
        var onHeartbeat = Expect<DeviceStatusDto>(admin, "DeviceStatusChanged", s => s.LastSeen > notified.LastSeen);
        await device.InvokeAsync("SendHeartbeat", deviceId);
        Assert.True((await WithinAsync(onHeartbeat)).IsConnected);
    }

    [Fact]
    public async Task ForceLogout_LogsOutTheCandidatesOtherDevices()
    {
        var candidate = await AddCandidateAsync();
        var stay = "DEV-" + Guid.NewGuid().ToString("N")[..8];
        var other = "DEV-" + Guid.NewGuid().ToString("N")[..8];
        var otherHub = await ConnectHubAsync();
        // One device joins over the hub and one over HTTP, both bound to the candidate, so the
        // forced logout has a live connection to message and a device to spare.
        await otherHub.InvokeAsync<DeviceStatusDto>("RegisterDevice", new DeviceRegistrationRequest { DeviceId = other, UserId = candidate.Id });
        await Http.PostAsJsonAsync("/api/devices/register", new DeviceRegistrationRequest { DeviceId = stay, UserId = candidate.Id });
        var forcedLogout = Expect<string>(otherHub, "ForcedLogout");

        // The excluded id is sent in lower case while the stored one starts with "DEV-", so
        // exclusion must ignore case for stay to be spared.
        var response = await Http.PostAsJsonAsync("/api/devices/force-logout", new ForceLogoutRequest { UserId = candidate.Id, ExcludeDeviceId = stay.ToLowerInvariant() });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = (await response.Content.ReadFromJsonAsync<ForceLogoutResponse>())!;
        // Only the hub-registered device is forced. Its ForcedLogout message is awaited next, and
        // then the database must show it inactive and no longer bound to the user.
        Assert.Equal(new[] { other }, body.ForcedDeviceIds);
        await WithinAsync(forcedLogout);
        var uow = Db.CreateUnitOfWork();
        var loggedOut = await uow.Devices.FirstOrDefaultAsync(d => d.DeviceId == other);
        Assert.False(loggedOut!.IsActive);
        Assert.Null(loggedOut.UserId);
        Assert.True((await uow.Devices.FirstOrDefaultAsync(d => d.DeviceId == stay))!.IsActive);
    }

    [Fact]
    public async Task Hub_AdminCommandsWebcamRelayAndDisconnect()
    {
        var deviceId = "DEV-" + Guid.NewGuid().ToString("N")[..8];
        var admin = await ConnectAdminAsync();
        var device = await ConnectHubAsync();
        await device.InvokeAsync<DeviceStatusDto>("RegisterDevice", new DeviceRegistrationRequest { DeviceId = deviceId });

        // a candidate's client, even with its own login token, is no admin
        var candidate = await AddCandidateAsync();
        var candidateToken = await LoginTokenAsync(new LoginRequest { LoginType = "local", RegistrationNumber = candidate.RegistrationNumber });
        // The token is valid but belongs to a candidate, so RegisterAdmin throws. The connection
        // stays a plain device, and both admin-only calls after it are refused with HubException
        // too.
        await Assert.ThrowsAsync<HubException>(() => device.InvokeAsync("RegisterAdmin", "candidate", candidateToken));
        await Assert.ThrowsAsync<HubException>(() => device.InvokeAsync("SendCommandToAllDevices", "ShutdownComputer", null));
        await Assert.ThrowsAsync<HubException>(() => device.InvokeAsync("SubmitOngoingExam", 17));

        // Commands arrive one after another on a single method, so an unbounded channel queues
        // them in order; each NextCommandAsync takes the next one and fails after ten seconds.
        var commands = System.Threading.Channels.Channel.CreateUnbounded<string>();
        // The second argument is the command's payload, ignored here; every command below is sent
        // with null.
        device.On<string, JsonElement?>("ReceiveCommand", (command, _) => commands.Writer.TryWrite(command));
        async Task<string> NextCommandAsync() => await commands.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        await admin.InvokeAsync("SendCommandToDevice", deviceId, "LockScreen", null);
        Assert.Equal("LockScreen", await NextCommandAsync());
        await admin.InvokeAsync("SendCommandToAllDevices", "StartStreamWebcam", null);
        Assert.Equal("StartStreamWebcam", await NextCommandAsync());

        var forceSubmit = Expect<int>(device, "ForceSubmitExam");
        var forceLogout = Expect<int>(device, "ForceLogoutExam");
        // The admin passes an exam id, and the device receives it back under a different method
        // name: 17 as ForceSubmitExam and 18 as ForceLogoutExam.
        await admin.InvokeAsync("SubmitOngoingExam", 17);
        await admin.InvokeAsync("LogoutOngoingExam", 18);
        Assert.Equal(17, await WithinAsync(forceSubmit));
        Assert.Equal(18, await WithinAsync(forceLogout));

        // a 640x480 JPEG frame is tens of KB
        var frame = new byte[60_000];
        Random.Shared.NextBytes(frame);
        var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Filters on the device id so frames from any other device are ignored.
        admin.On<string, byte[]>("ReceiveWebcamFrame", (id, bytes) => { if (id == deviceId) received.TrySetResult(bytes); });
        await device.InvokeAsync("SendWebcamFrame", deviceId, frame);
        Assert.Equal(frame, await WithinAsync(received));

        await admin.InvokeAsync("StopWebcamStream", deviceId);
        // Stopping a stream from the admin side reaches the device as an ordinary command.
        Assert.Equal("StopStreamWebcam", await NextCommandAsync());

        // the device reconnects before its old connection's disconnect is handled: it stays connected
        var reconnected = await ConnectHubAsync();
        await reconnected.InvokeAsync<DeviceStatusDto>("RegisterDevice", new DeviceRegistrationRequest { DeviceId = deviceId });
        await device.StopAsync();
        await Task.Delay(1000);
        Assert.True((await Db.CreateUnitOfWork().Devices.FirstOrDefaultAsync(d => d.DeviceId == deviceId))!.IsActive);

        // Both are hooked before the last connection stops. Its disconnect must broadcast the
        // device as not connected, announce a webcam stream stop, and leave the row inactive.
        var disconnected = Expect<DeviceStatusDto>(admin, "DeviceStatusChanged", s => s.DeviceId == deviceId && !s.IsConnected);
        var streamStopped = Expect<string>(admin, "WebcamStreamStopped", id => id == deviceId);
        await reconnected.StopAsync();
        await WithinAsync(disconnected);
        await WithinAsync(streamStopped);
        Assert.False((await Db.CreateUnitOfWork().Devices.FirstOrDefaultAsync(d => d.DeviceId == deviceId))!.IsActive);
    }
}
