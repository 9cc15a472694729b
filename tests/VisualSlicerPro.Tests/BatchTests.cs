/*
 * Runs the batch slicer end to end through SlicerBatchClient.ExecuteAsync, using the Python script
 * batch_slicer.py or a SlicerEngine.exe placed next to the test binaries. Each test works in fresh
 * folders from NewFolder. It checks the returned counts, the JSON manifest, the frame images and
 * progress lines, the exceptions for bad requests, and that cancelling kills both the started
 * process and its child.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text.Json;
using VisualSlicer.Batch;

// The tests share environment variables (VISP_TEST_PROFILE, VISP_RELEASE_ROOT), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisualSlicerPro.Tests;

public class BatchTests
{
    private const string Python = "/usr/bin/python3";
    private static readonly string Slicer = Path.Combine(AppContext.BaseDirectory, "batch_slicer.py");

    /// <summary>
    /// Gives a new, empty folder under the temp path, named by a GUID, so no two runs share input
    /// or output; EditorTests uses it too.
    /// </summary>
    internal static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "visp-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private sealed class Lines : IProgress<string>
    {
        public readonly ConcurrentQueue<string> All = new();
        public void Report(string value) => All.Enqueue(value);
    }

    [Fact]
    public async Task SlicesSheetIntoFramesAndFlagsTheOnesToReview()
    {
        // The 2 x 2 grid cuts the 200 x 200 sheet into four 100 x 100 cells, read row by row: red
        // at top left, faint blue at top right, green at bottom left starting at x = 0 so it meets
        // the cell's border, and yellow at bottom right.
        var sheets = NewFolder();
        var sheet = Path.Combine(sheets, "monster01.png");
        using (var bitmap = new Bitmap(200, 200, PixelFormat.Format32bppArgb))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.FillRectangle(Brushes.Red, 30, 30, 40, 40);                                   // inside its cell
            using (var faint = new SolidBrush(Color.FromArgb(20, Color.Blue))) graphics.FillRectangle(faint, 110, 10, 80, 80); // under the threshold
            graphics.FillRectangle(Brushes.Green, 0, 130, 40, 40);                                 // touches the cell's border
            graphics.FillRectangle(Brushes.Yellow, 105, 120, 90, 60);                              // larger than the output size
            bitmap.Save(sheet, ImageFormat.Png);
        }
        var original = File.ReadAllBytes(sheet);
        var output = Path.Combine(NewFolder(), "export");
        var lines = new Lines();

        var result = await SlicerBatchClient.ExecuteAsync(new BatchRequest(Python, Slicer, sheets, output, null, 2, 2, 64, 38, "monster*.png"), lines);

        // The empty frame and the edge frame are the two that need review; the oversized yellow
        // frame is scaled and carries no flag.
        Assert.Equal(4, result.Frames);
        Assert.Equal(2, result.NeedsReview);
        Assert.Contains("PROGRESS 1/1 monster01.png", lines.All);
        Assert.Equal(original, File.ReadAllBytes(sheet));
        using var manifest = JsonDocument.Parse(File.ReadAllText(result.ManifestPath));
        var frames = manifest.RootElement.GetProperty("sheets")[0].GetProperty("frames").EnumerateArray().ToList();
        Assert.Equal(new[] { "", "empty", "edge", "" }, frames.Select(f => string.Join(",", f.GetProperty("flags").EnumerateArray().Select(x => x.GetString()))));
        Assert.All(frames, f => Assert.False(f.GetProperty("approved").GetBoolean()));
        // At 64 x 43 the yellow block starts about 10 rows down, so the left pixel of row 32 is
        // opaque and the top pixel of column 32 is transparent.
        using var large = new Bitmap(Path.Combine(output, frames[3].GetProperty("file").GetString()!));
        Assert.Equal(new Size(64, 64), large.Size);
        // 90 x 60 is scaled down to 64 x 43 and centred; 40 x 40 keeps its size.
        Assert.Equal("255 0", $"{large.GetPixel(0, 32).A} {large.GetPixel(32, 0).A}");
        // The 40 x 40 red block centred in 64 covers pixels 12 to 51, so x = 8 lies in the
        // transparent margin.
        using var small = new Bitmap(Path.Combine(output, frames[0].GetProperty("file").GetString()!));
        Assert.Equal("0 255", $"{small.GetPixel(8, 32).A} {small.GetPixel(32, 32).A}");
    }

    [Fact]
    public async Task RefusesMissingInputMissingScriptAndUsedOutputWithoutStarting()
    {
        var sheets = NewFolder();
        var output = Path.Combine(NewFolder(), "export");
        // A missing sheet folder and a missing script each raise their own exception before
        // anything starts, and the output folder is not created.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => SlicerBatchClient.ExecuteAsync(new BatchRequest(Python, Slicer, Path.Combine(sheets, "missing"), output)));
        await Assert.ThrowsAsync<FileNotFoundException>(() => SlicerBatchClient.ExecuteAsync(new BatchRequest(Python, Path.Combine(sheets, "missing.py"), sheets, output)));
        Assert.False(Directory.Exists(output));
        // An output folder that already holds a file is refused and left as it was.
        var used = NewFolder();
        File.WriteAllText(Path.Combine(used, "old.txt"), "old");
        await Assert.ThrowsAsync<InvalidOperationException>(() => SlicerBatchClient.ExecuteAsync(new BatchRequest(Python, Slicer, sheets, used)));
        Assert.Equal(new[] { Path.Combine(used, "old.txt") }, Directory.GetFileSystemEntries(used));
    }

    [Fact]
    public async Task BundledEngineRunsWithoutThePythonScript()
    {
        // A shell script under the engine's name forwards its arguments to the Python slicer; the
        // run succeeds although the request's script does not exist, so the client starts the
        // engine instead.
        var engine = Path.Combine(AppContext.BaseDirectory, "SlicerEngine.exe");
        File.WriteAllText(engine, $"#!/bin/sh\nexec {Python} '{Slicer}' \"$@\"\n");
        Process.Start("chmod", "+x " + engine)!.WaitForExit();
        try
        {
            var sheets = NewFolder();
            using (var bitmap = new Bitmap(64, 64)) bitmap.Save(Path.Combine(sheets, "monster01.png"), ImageFormat.Png);
            // A 64 x 64 sheet cut by a 1 x 1 grid gives exactly one frame.
            var request = new BatchRequest("python", Path.Combine(sheets, "missing", "batch_slicer.py"), sheets, Path.Combine(NewFolder(), "export"), null, 1, 1);
            Assert.Equal(1, (await SlicerBatchClient.ExecuteAsync(request)).Frames);
        }
        finally
        {
            File.Delete(engine);
        }
    }

    [Fact]
    public async Task FailsWithoutMatchingSheetAndCancelKillsTheSlicerTree()
    {
        // A folder with only a text file makes the slicer fail, and the client reports the exit
        // code in an InvalidOperationException.
        var sheets = NewFolder();
        File.WriteAllText(Path.Combine(sheets, "notes.txt"), "no sheet");
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SlicerBatchClient.ExecuteAsync(new BatchRequest(Python, Slicer, sheets, Path.Combine(NewFolder(), "export"))));
        Assert.Contains("Exitcode", failed.Message);

        var slow = Path.Combine(sheets, "slow.py");
        var pids = Path.Combine(sheets, "pids.txt");
        // The script starts a sleeping child, writes its own id and the child's id to pids.txt,
        // then sleeps itself.
        File.WriteAllText(slow, "import os, subprocess, sys, time\n" +
            "child = subprocess.Popen([sys.executable, '-c', 'import time; time.sleep(60)'])\n" +
            $"open(r'{pids}', 'w').write(f'{{os.getpid()}} {{child.pid}}')\ntime.sleep(60)\n");
        using var cancel = new CancellationTokenSource();
        var run = SlicerBatchClient.ExecuteAsync(new BatchRequest(Python, slow, sheets, Path.Combine(NewFolder(), "export")), null, cancel.Token);
        // Waits at most 100 x 100 ms = 10 s for the ids to appear, then 200 ms more before
        // cancelling.
        for (var i = 0; i < 100 && !File.Exists(pids); i++) await Task.Delay(100);
        await Task.Delay(200);
        cancel.Cancel();
        // The child holds the output pipes open: the run ends in time only when it is killed too.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(15_000)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // The pause gives the killed processes time to exit before /proc is checked.
        await Task.Delay(500);
        Assert.All(File.ReadAllText(pids).Split(' '), pid => Assert.False(IsRunning(pid), "process " + pid + " still runs"));
    }

    private static bool IsRunning(string pid)
    {
        // /proc/<pid>/stat reads "pid (name) state ..."; the text after the first ')' starts with
        // the one-letter state, and a missing file means the process is gone.
        var stat = "/proc/" + pid + "/stat";
        // A killed process whose parent is gone may stay a zombie ("Z") until it is reaped.
        return File.Exists(stat) && File.ReadAllText(stat).Split(')')[1].Trim()[0] != 'Z';
    }
}
