/*
 * Starts the program as a child dotnet process on a free loopback port, giving it a catalogue path
 * and an installer folder inside a new temporary folder. The constructor blocks until the process
 * answers HTTP, and Dispose kills it and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CBT.Tests;

/// <summary>
/// Runs the CloudApi stand-in (stubs/CloudApi) as a child process on a free loopback port,
/// with a package catalogue file and an installer folder the tests fill
/// </summary>
public sealed class ServicesCloudApi : IDisposable
{
    private readonly Process _process;
    private readonly string _folder = Directory.CreateTempSubdirectory("cbt-cloud-").FullName;

    public ServicesCloudApi()
    {
        PackagesFile = Path.Combine(_folder, "packages.json");
        InstallerDir = Directory.CreateDirectory(Path.Combine(_folder, "installers")).FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "CloudApi.dll"), "--urls", Url, "--packages", PackagesFile, "--installer-dir", InstallerDir },
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Standard output is redirected and read with an empty handler so the child cannot block
        // on a full output pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();

        using var client = new HttpClient();
        // Any HTTP response, whatever its status, means the server is up. Failed connections retry
        // every 200 ms, and after 150 retries, about 30 seconds, the exception escapes the
        // constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                client.GetAsync($"{Url}/api/version").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 150)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Url { get; }
    public string PackagesFile { get; }
    public string InstallerDir { get; }

    public void Dispose()
    {
        // Waits for exit before deleting, so the folder is removed only once the process tree has
        // ended.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_folder, recursive: true);
    }
}
