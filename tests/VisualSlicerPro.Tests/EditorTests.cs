using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using VisualSlicer.Batch;

namespace VisualSlicerPro.Tests;

public class EditorTests
{
    [Fact]
    public void EditorWindowFallsBackToOfflineCopyAndMarksTheAnimator()
    {
        var profile = BatchTests.NewFolder();
        Environment.SetEnvironmentVariable("VISP_TEST_PROFILE", profile);
        WebStudioForm? form = null;
        using var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            form = new WebStudioForm();
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
            var browser = (WebView2)form!.Invoke(new Func<WebView2>(() => form.Controls.OfType<WebView2>().Single()));
            string Read(Func<string?> value) => (string)form.Invoke(new Func<string?>(() => value() ?? ""));
            string WaitFor(Func<string?> value, Func<string, bool> done)
            {
                for (var i = 0; i < 300 && !done(Read(value)); i++) Thread.Sleep(100);
                return Read(value);
            }

            Assert.Equal("Visual Slicer Pro (Offline)", WaitFor(() => form.Text, text => text.EndsWith("(Offline)")));
            Assert.Equal("https://visualslicer.test/app.html", Read(() => browser.CoreWebView2.Source));
            Assert.Equal(UpdateChecker.InstalledVersion.ToString(3), File.ReadAllText(Path.Combine(profile, "visp-last-cache-version.txt")));

            form.Invoke(new Action(() => browser.CoreWebView2.Navigate("https://visualslicer.test/animator.html")));
            Assert.Equal("https://visualslicer.test/animator.html?desktopAsset=0313", WaitFor(() => browser.CoreWebView2.Source, source => source.Contains("desktopAsset")));
        }
        finally
        {
            form?.Invoke(new Action(form.Close));
            ui.Join(TimeSpan.FromSeconds(10));
            Environment.SetEnvironmentVariable("VISP_TEST_PROFILE", null);
        }
    }

    [Fact]
    public void SelfTestPassesWithTheBundleAndFailsOnATruncatedAsset()
    {
        var (code, report) = RunSelfTest(AppContext.BaseDirectory);
        Assert.Equal(0, code);
        Assert.Equal(5, report.Count(line => line.StartsWith("OK ")));
        Assert.Equal("RESULT PASS", report.Last());

        var copy = BatchTests.NewFolder();
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(copy, file.Substring(AppContext.BaseDirectory.Length).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(copy, "WebStudio", "animator.js"), "//");
        (code, report) = RunSelfTest(copy);
        Assert.Equal(3, code);
        Assert.StartsWith("RESULT FAIL", report.Last());
    }

    private static (int Code, string[] Report) RunSelfTest(string appFolder)
    {
        var temp = BatchTests.NewFolder();
        var start = new ProcessStartInfo("mono", "VisualSlicerPro.exe --verify-offline-bundle") { WorkingDirectory = appFolder, UseShellExecute = false };
        start.EnvironmentVariables["TMPDIR"] = temp;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, File.ReadAllLines(Path.Combine(temp, "VisualSlicerPro-offline-selftest.txt")));
    }
}
