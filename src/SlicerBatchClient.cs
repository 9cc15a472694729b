/*
 * Runs an external slicing process over a source folder or file, then reads frame and review
 * counts from the manifest it exports. ExecuteAsync first checks the input, the engine and an
 * empty output folder. It then launches either an engine executable beside the application or a
 * Python interpreter with the script, passing each setting as an option pair. Output and error
 * lines stream to the optional progress sink while the process runs, and cancellation kills the
 * process tree. Summary counts are read from manifest.json only after a zero exit code.
 */
using System.Diagnostics;
using System.Text.Json;

namespace VisualSlicer.Batch;

/// <summary>
/// Settings for one run; Python and Script matter only when no bundled engine is found, and each
/// number is passed to the process as decimal text.
/// </summary>
public sealed record BatchRequest(
    string Python,
    string Script,
    string Input,
    string Output,
    string? Catalog = null,
    int Rows = 9,
    int Columns = 9,
    int CanvasSize = 256,
    int AlphaThreshold = 38,
    string Pattern = "*.png");

/// <summary>Belegte Kennzahlen des erzeugten Runtime-Exports.</summary>
public sealed record BatchResult(int Frames, int NeedsReview, string ManifestPath);

/// <summary>Startet den mitgelieferten Slicer oder den Python-Slicer.</summary>
public static class SlicerBatchClient
{
    /// <summary>Erzeugt einen vollständigen Runtime-Export.</summary>
    public static async Task<BatchResult> ExecuteAsync(
        BatchRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        // The input may be a folder or a single file, and the run stops before touching the output
        // folder only when neither exists.
        if (!Directory.Exists(request.Input) && !File.Exists(request.Input))
        {
            throw new DirectoryNotFoundException($"Quellordner fehlt: {request.Input}");
        }
        string bundledEngine = Path.Combine(AppContext.BaseDirectory, "SlicerEngine.exe");
        // The engine file's presence alone picks the mode: when it exists, Python and Script are
        // ignored and the script need not exist.
        bool useBundledEngine = File.Exists(bundledEngine);
        if (!useBundledEngine && !File.Exists(request.Script))
        {
            throw new FileNotFoundException("Python-Slicer fehlt", request.Script);
        }
        // An existing folder with any entry is rejected so the manifest read later can only come
        // from this run; a missing folder is created next.
        if (Directory.Exists(request.Output) && Directory.EnumerateFileSystemEntries(request.Output).Any())
        {
            throw new InvalidOperationException("Ausgabeordner muss neu oder leer sein.");
        }

        Directory.CreateDirectory(request.Output);
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = useBundledEngine ? bundledEngine : request.Python,
            WorkingDirectory = Path.GetDirectoryName(useBundledEngine ? bundledEngine : request.Script),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // The interpreter needs the script path as its first argument, ahead of the options; the
        // engine gets only the options.
        if (!useBundledEngine)
        {
            process.StartInfo.ArgumentList.Add(request.Script);
        }
        // ArgumentList keeps each value a separate argument, so paths with spaces arrive whole.
        void AddOption(string key, string value)
        {
            process.StartInfo.ArgumentList.Add(key);
            process.StartInfo.ArgumentList.Add(value);
        }
        AddOption("--input", request.Input);
        AddOption("--output", request.Output);
        AddOption("--rows", request.Rows.ToString());
        AddOption("--pattern", request.Pattern);
        AddOption("--cols", request.Columns.ToString());
        AddOption("--size", request.CanvasSize.ToString());
        AddOption("--threshold", request.AlphaThreshold.ToString());
        // A catalog is passed only when it names an existing file; otherwise the option is left
        // out without error.
        if (!string.IsNullOrWhiteSpace(request.Catalog) && File.Exists(request.Catalog))
        {
            AddOption("--catalog", request.Catalog!);
        }
        if (!process.Start())
        {
            throw new IOException("Python-Prozess konnte nicht gestartet werden.");
        }
        using CancellationTokenRegistration registration = cancel.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    // Killing the whole tree also ends any child processes the slicer started.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Process exited before cancellation was observed.
            }
        });
        // Both streams are drained at once, since reading only one could let the other's pipe fill
        // and stall the process.
        Task stdout = ConsumeAsync(process.StandardOutput, progress);
        Task stderr = ConsumeAsync(process.StandardError, progress);
        // The wait ignores the token because a killed process still exits, and the readers then
        // end on end of stream before cancellation is raised.
        await process.WaitForExitAsync(CancellationToken.None);
        await Task.WhenAll(stdout, stderr);
        // A cancelled run throws OperationCanceledException here before the exit code is checked,
        // so the killed process is not reported as a failure.
        cancel.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Batch-Verarbeitung fehlgeschlagen (Exitcode {process.ExitCode}).");
        }
        string manifestPath = Path.Combine(request.Output, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new IOException("Der Export enthält kein Manifest.");
        }
        string manifest = await File.ReadAllTextAsync(manifestPath, cancel);
        using JsonDocument document = JsonDocument.Parse(manifest);
        // The manifest needs a summary object with integer frames and needsReview; a missing or
        // non-numeric property throws from the JSON API.
        JsonElement summary = document.RootElement.GetProperty("summary");
        return new BatchResult(
            summary.GetProperty("frames").GetInt32(),
            summary.GetProperty("needsReview").GetInt32(),
            manifestPath);
    }

    private static async Task ConsumeAsync(StreamReader reader, IProgress<string>? progress)
    {
        // ReadLineAsync yields null at end of stream, ending the loop.
        while (await reader.ReadLineAsync() is { } line)
        {
            progress?.Report(line);
        }
    }
}
