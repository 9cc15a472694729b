/*
 * Checks a release server for a newer installer, downloads it and confirms its size and SHA-256
 * hash before it is run. FindUpdateAsync reads version.json and returns its ReleaseInfo only when
 * every field is well formed and the version beats the running assembly's. That object then drives
 * DownloadVerifiedInstallerAsync, which checks free space, streams to a temporary file, verifies
 * it and renames it to the final installer path. RunInstaller hands that path to the shell, and
 * all requests share one HttpClient with a 20 second timeout.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VisualSlicer.Batch;

/// <summary>Prüft das Release-Manifest und verifiziert den Installer vollständig.</summary>
internal static class UpdateChecker
{
    private const string DefaultReleaseRoot = "https://downloads.example/downloads/";
    // VISP_RELEASE_ROOT, read on every request, points the release address elsewhere (such as a
    // local release server); it must end with a slash.
    private static string ReleaseRoot => Environment.GetEnvironmentVariable("VISP_RELEASE_ROOT") is { } root
        && !string.IsNullOrWhiteSpace(root) ? root : DefaultReleaseRoot;
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    internal static Version InstalledVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Returns null for any malformed or older release; only a failed request or unreadable JSON
    /// throws. The query value is the current Unix time in seconds, giving a fresh address each
    /// second that caches cannot have stored.
    /// </summary>
    internal static async Task<ReleaseInfo?> FindUpdateAsync(CancellationToken token = default)
    {
        using HttpResponseMessage response = await Client.GetAsync(
            ReleaseRoot + "version.json?nocache=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), token);
        response.EnsureSuccessStatusCode();
        ReleaseInfo? update = await response.Content.ReadFromJsonAsync<ReleaseInfo>(token);
        if (update is null || !Version.TryParse(update.Version, out Version? release)) return null;
        // Only this exact, case-sensitive name is accepted, matching the fixed download address
        // used later.
        if (!string.Equals(update.Asset, "VisualSlicerProSetup.exe", StringComparison.Ordinal)) return null;
        // Exactly 64 hex digits, the length of a SHA-256 value in hex, in either letter case.
        if (!Regex.IsMatch(update.Sha256, "^[a-fA-F0-9]{64}$")) return null;
        // Schutz vor unbemerkter Fehlkonfiguration und vor übergroßen Metadaten:
        // ein Release ist plausibel zwischen 1 MiB und 600 MiB.
        if (update.Bytes is < 1_048_576 or > 629_145_600) return null;
        // Version compares component by component, so 1.10 counts as newer than 1.9.
        return release > InstalledVersion ? update : null;
    }

    internal static async Task<string> DownloadVerifiedInstallerAsync(
        ReleaseInfo update, CancellationToken token = default)
    {
        string folder = Path.Combine(Path.GetTempPath(), "LanleNia", "VisualSlicerPro");
        Directory.CreateDirectory(folder);
        // The version in both names keeps releases apart; the .download file becomes the .exe only
        // after verification.
        string tempFile = Path.Combine(folder, "VisualSlicerProSetup-" + update.Version + ".download");
        string finalFile = Path.Combine(folder, "VisualSlicerProSetup-" + update.Version + ".exe");
        // An earlier download that still matches size and hash is reused without a new request.
        if (await VerifyChecksumAsync(finalFile)) return finalFile;

        string? root = Path.GetPathRoot(Path.GetFullPath(tempFile));
        // Needs the larger of 1 GiB and three times the release size free: a 100 MiB release needs
        // 1 GiB, a 500 MiB release 1.5 GiB.
        if (!string.IsNullOrEmpty(root) && new DriveInfo(root).AvailableFreeSpace < Math.Max(
            1024L * 1024 * 1024, update.Bytes * 3))
        {
            throw new IOException("Zu wenig freier Speicher für einen sicheren Update-Download.");
        }
        try
        {
            using (HttpResponseMessage response = await Client.GetAsync(
                ReleaseRoot + "VisualSlicerProSetup.exe", HttpCompletionOption.ResponseHeadersRead, token))
            {
                // A Content-Length that differs from the manifest stops the download before the
                // body is read; a response without that header continues and relies on the later
                // check.
                if (response.Content.Headers.ContentLength is { } reportedBytes &&
                    reportedBytes != update.Bytes)
                {
                    throw new InvalidDataException("Release-Größe stimmt nicht mit version.json überein.");
                }
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync(token))
                {
                    using FileStream output = new(tempFile, FileMode.Create, FileAccess.Write, FileShare.None,
                        bufferSize: 1024 * 1024, useAsync: true);
                    await input.CopyToAsync(output, token);
                }
                // The output stream is closed when the inner block ends, so the hash covers the
                // complete file.
                if (!await VerifyChecksumAsync(tempFile))
                {
                    throw new InvalidDataException("Größe oder SHA-256-Prüfsumme des Installers stimmt nicht.");
                }
                // The .exe path receives only a file that passed the check; overwrite replaces an
                // older file there that failed it.
                File.Move(tempFile, finalFile, overwrite: true);
                return finalFile;
            }
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows the
            // original exception; a failed delete is ignored so it cannot mask that exception.
            try { File.Delete(tempFile); } catch { /* best effort */ }
            throw;
        }

        async Task<bool> VerifyChecksumAsync(string file)
        {
            // Length is checked first so a wrong-sized file is rejected without hashing it.
            if (!File.Exists(file) || new FileInfo(file).Length != update.Bytes) return false;
            using FileStream stream = File.OpenRead(file);
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
            // Convert.ToHexString produces uppercase digits, so case is ignored to match a
            // lowercase manifest hash.
            return hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static void RunInstaller(string installer)
    {
        // Returns once the process starts and does not wait for the installer to finish.
        Process.Start(new ProcessStartInfo { FileName = installer, UseShellExecute = true });
    }

    internal sealed class ReleaseInfo
    {
        /// <summary>
        /// Missing fields keep these defaults, which fail FindUpdateAsync's checks: an empty
        /// version does not parse, an empty hash fails the pattern, and zero bytes is below the
        /// minimum.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("asset")] public string Asset { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
    }
}
