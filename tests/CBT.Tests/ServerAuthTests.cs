/*
 * Drives the login endpoint over HTTP against a running server and checks both the accepted and
 * the rejected cases. The success test seeds a centre and a candidate, logs in with each request
 * form, and then reads the user row back through a fresh unit of work to see that the login was
 * recorded. The failure test sends one bad request per form and expects each to come back as a
 * readable rejection rather than a server error.
 */
using System.Net;
using System.Net.Http.Json;
using CBT.Shared.DTOs;
using CBT.Shared.Models;

namespace CBT.Tests;

public class ServerAuthTests : ServerTestBase
{
    public ServerAuthTests(TestDatabase db) : base(db) { }

    /// <summary>
    /// Reads the body as a LoginResponse whatever the status, so rejected logins must still return
    /// that JSON shape; the helper does not check the status itself.
    /// </summary>
    private async Task<(HttpStatusCode Status, LoginResponse Body)> LoginAsync(LoginRequest request)
    {
        var response = await Http.PostAsJsonAsync("/api/auth/login", request);
        return (response.StatusCode, (await response.Content.ReadFromJsonAsync<LoginResponse>())!);
    }

    [Fact]
    public async Task Login_EachLoginTypeTheServiceHandles_Succeeds()
    {
        // The online request below passes this Code as CenterId, not the centre's numeric Id.
        var center = new Center { Name = "Main Centre", Code = "CTR01" };
        var uow = Db.CreateUnitOfWork();
        await uow.Centers.AddAsync(center);
        await uow.SaveChangesAsync();
        var candidate = await AddCandidateAsync(centerId: center.Id);

        var local = await LoginAsync(new LoginRequest { LoginType = "local", RegistrationNumber = candidate.RegistrationNumber });
        Assert.Equal(HttpStatusCode.OK, local.Status);
        Assert.Equal(candidate.Id, local.Body.User!.Id);
        Assert.False(string.IsNullOrEmpty(local.Body.Token));

        var online = await LoginAsync(new LoginRequest { LoginType = "online", RegistrationNumber = candidate.RegistrationNumber, CenterId = "CTR01" });
        Assert.Equal(HttpStatusCode.OK, online.Status);
        Assert.Equal(candidate.Id, online.Body.User!.Id);

        var admin = await LoginAsync(new LoginRequest { Username = "admin", Password = "Admin@123" });
        Assert.Equal(HttpStatusCode.OK, admin.Status);
        Assert.Equal(UserRole.Admin, admin.Body.User!.Role);

        // A new unit of work, so the value comes from the database rather than from an object
        // already tracked.
        var stored = await Db.CreateUnitOfWork().Users.GetByIdAsync(candidate.Id);
        Assert.NotNull(stored!.LastLogin);
    }

    [Fact]
    public async Task Login_Failures_AnswerWithFailureResponseNotServerError()
    {
        var candidate = await AddCandidateAsync();
        // An unknown number, an empty number, a centre code that does not match, and a wrong admin
        // password; each must give 400 with Success false and a message.
        var requests = new[]
        {
            new LoginRequest { LoginType = "local", RegistrationNumber = "NO-SUCH-REG" },
            new LoginRequest { LoginType = "local", RegistrationNumber = "" },
            new LoginRequest { LoginType = "online", RegistrationNumber = candidate.RegistrationNumber, CenterId = "WRONG" },
            new LoginRequest { Username = "admin", Password = "wrong" }
        };

        foreach (var request in requests)
        {
            var result = await LoginAsync(request);
            Assert.Equal(HttpStatusCode.BadRequest, result.Status);
            Assert.False(result.Body.Success);
            Assert.False(string.IsNullOrEmpty(result.Body.Message));
        }
    }
}
