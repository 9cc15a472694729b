/*
 * Serves version.json and installers from a local HttpListener whose address goes into
 * VISP_RELEASE_ROOT. Checks that UpdateChecker.FindUpdateAsync rejects equal, older or implausible
 * releases. Checks that DownloadVerifiedInstallerAsync rejects an installer whose body does not
 * match the published SHA-256. Tests fill files, keyed by URL path without its leading slash.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using VisualSlicer.Batch;

namespace VisualSlicerPro.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> files = new();

    public UpdateTests()
    {
        // Port 0 lets the system pick a free port, which is released again for the HttpListener to
        // take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(root);
        listener.Start();
        Environment.SetEnvironmentVariable("VISP_RELEASE_ROOT", root);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // A path not in files gets 404 with no body.
                var found = files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(body, 0, body!.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VISP_RELEASE_ROOT", null);
        listener.Close();
    }

    /// <summary>
    /// By default the hash is 64 'a' characters and the size 1,200,000 bytes; only version.json is
    /// written.
    /// </summary>
    private void Describe(string version, string asset = "VisualSlicerProSetup.exe", string sha256 = "", long bytes = 1_200_000)
        => files["version.json"] = Encoding.UTF8.GetBytes(
            $"{{\"version\":\"{version}\",\"asset\":\"{asset}\",\"sha256\":\"{(sha256.Length > 0 ? sha256 : new string('a', 64))}\",\"bytes\":{bytes}}}");

    private byte[] Publish(string version)
    {
        var installer = new byte[1_200_000];
        new Random().NextBytes(installer);
        // BitConverter gives upper-case hex pairs joined by dashes; dropping the dashes leaves a
        // 64-character hash.
        Describe(version, sha256: BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", ""), bytes: installer.Length);
        files["VisualSlicerProSetup.exe"] = installer;
        return installer;
    }

    [Fact]
    public async Task FindsNewerReleaseAndDownloadsTheVerifiedInstaller()
    {
        var installer = Publish("9.9.0");
        var update = await UpdateChecker.FindUpdateAsync();
        Assert.Equal("9.9.0", update!.Version);
        var path = await UpdateChecker.DownloadVerifiedInstallerAsync(update);
        Assert.EndsWith("VisualSlicerProSetup-9.9.0.exe", path);
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Fact]
    public async Task ImplausibleReleasesAreNoUpdateAndAWrongBodyIsRejected()
    {
        // Each description must give no update: the installed version, an older one, another asset
        // name, a non-hex hash, a size one byte under 1 MiB (1,048,576) and a size one byte over
        // 600 MiB (629,145,600).
        foreach (var describe in new Action[]
        {
            () => Describe(UpdateChecker.InstalledVersion.ToString()),
            () => Describe("0.9"),
            () => Describe("9.9.1", asset: "Other.exe"),
            () => Describe("9.9.1", sha256: new string('g', 64)),
            () => Describe("9.9.1", bytes: 1_048_575),
            () => Describe("9.9.1", bytes: 629_145_601),
        })
        {
            describe();
            Assert.Null(await UpdateChecker.FindUpdateAsync());
        }

        var installer = Publish("9.9.2");
        var update = await UpdateChecker.FindUpdateAsync();
        // The metadata still matches but the served body is reversed, so only the hash check can
        // catch it.
        files["VisualSlicerProSetup.exe"] = installer.Reverse().ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.DownloadVerifiedInstallerAsync(update!));
        var folder = Path.Combine(Path.GetTempPath(), "LanleNia", "VisualSlicerPro");
        // The rejected download leaves no file for that version in the update folder.
        Assert.Empty(Directory.GetFiles(folder, "VisualSlicerProSetup-9.9.2.*"));
    }
}
