// Stand-in for the customer/licence cloud at CloudApiSettings:BaseUrl, which cannot be reached here.
//   dotnet run --project stubs/CloudApi -- --urls http://127.0.0.1:PORT --packages <packages.json> --installer-dir <folder>
// - GET /api/subscription/packages: the package catalogue, read from the --packages file (a JSON array of packages),
//   as {success, message, data:[...]}.
// - GET /api/version: {version, downloadUrl, releaseNotes} from <installer-dir>/version.json
//   ({"version":"1.2.0","file":"Setup-1.2.0.exe","releaseNotes":"..."}); GET /downloads/{file} sends that installer.
// - Every other /api route (account login /api/login, payment history, ...) is refused: it holds no customer account.
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapGet("/api/subscription/packages", () =>
{
    var file = app.Configuration["packages"];
    if (string.IsNullOrEmpty(file) || !File.Exists(file))
        return Results.Json(new { success = false, message = "No package catalogue was given (--packages)." }, statusCode: 503);
    var packages = JsonNode.Parse(File.ReadAllText(file))!.AsArray();
    return Results.Json(new { success = true, message = $"{packages.Count} packages", data = packages });
});

app.MapGet("/api/version", (HttpRequest request) =>
{
    var installer = ReadInstaller();
    if (installer == null)
        return Results.Json(new { message = "No installer was given (--installer-dir with version.json)." }, statusCode: 404);
    return Results.Json(new
    {
        version = installer.Version,
        downloadUrl = $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(installer.File)}",
        releaseNotes = installer.ReleaseNotes
    });
});

app.MapGet("/downloads/{file}", (string file) =>
{
    var installer = ReadInstaller();
    if (installer == null || installer.File != file)
        return Results.NotFound();
    var path = Path.Combine(app.Configuration["installer-dir"]!, installer.File);
    return File.Exists(path) ? Results.File(Path.GetFullPath(path), "application/octet-stream", installer.File) : Results.NotFound();
});

app.Map("/api/{**path}", (string path) => Results.Json(new
{
    success = false,
    message = $"Refused: /api/{path} needs a customer account, and this cloud holds none."
}, statusCode: StatusCodes.Status401Unauthorized));

app.Run();

InstallerInfo? ReadInstaller()
{
    var folder = app.Configuration["installer-dir"];
    if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, "version.json")))
        return null;
    var installer = JsonSerializer.Deserialize<InstallerInfo>(File.ReadAllText(Path.Combine(folder, "version.json")),
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    return installer is { Version: not null, File: not null } && Path.GetFileName(installer.File) == installer.File ? installer : null;
}

record InstallerInfo(string Version, string File, string? ReleaseNotes);

public partial class Program;
