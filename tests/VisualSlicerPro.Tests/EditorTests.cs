/*
 * Drives WebStudioForm on its own STA thread with a message loop. Checks the offline fallback, the
 * desktopAsset marker added to animator addresses, and the offline-bundle self-test, which runs as
 * a separate mono process. The test thread reaches the form only through Invoke, by Read and the
 * polling WaitFor.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using VisualSlicer.Batch;

namespace VisualSlicerPro.Tests;

public class EditorTests
{
    [Fact]
    public void EditorWindowFallsBackToOfflineCopyAndMarksTheAnimator()
    {
        WithEditor(_ => { }, (form, browser) =>
        {
            Assert.Equal("Visual Slicer Pro (Offline)", WaitFor(form, () => form.Text, text => text.EndsWith("(Offline)")));
            Assert.Equal("https://visualslicer.test/app.html", Read(form, () => browser.CoreWebView2.Source));
            // The profile folder records the installed version, in three parts, as the cached one.
            var profile = Environment.GetEnvironmentVariable("VISP_TEST_PROFILE")!;
            Assert.Equal(UpdateChecker.InstalledVersion.ToString(3), File.ReadAllText(Path.Combine(profile, "visp-last-cache-version.txt")));

            // The plain animator address is cancelled and opened again with the marker.
            form.Invoke(new Action(() => browser.CoreWebView2.Navigate("https://visualslicer.test/animator.html")));
            Assert.Equal("https://visualslicer.test/animator.html?desktopAsset=0313", WaitFor(form, () => browser.CoreWebView2.Source, source => source.Contains("desktopAsset")));
            // The marker goes into the query, ahead of the fragment.
            Assert.Equal("https://visualslicer.test/animator.html?desktopAsset=0313#frames", Read(form, () =>
            {
                // Navigate and this read share one UI call, so the rewrite is seen here only if it
                // happens during NavigationStarting.
                browser.CoreWebView2.Navigate("https://visualslicer.test/animator.html#frames");
                return browser.CoreWebView2.Source;
            }));
        });
    }

    [Fact]
    public void AnimatorOpenedInTheOnlineEditorStaysOnline()
    {
        const string online = "https://editor.online-host.example/";
        // The bundled pages answer for the online editor here.
        WithEditor(browser =>
        {
            // Runs in prepare, so the mapping is set before the form's message loop starts.
            browser.EnsureCoreWebView2Async().Wait();
            browser.CoreWebView2.SetVirtualHostNameToFolderMapping("editor.online-host.example", Path.Combine(AppContext.BaseDirectory, "WebStudio"), CoreWebView2HostResourceAccessKind.Allow);
        }, (form, browser) =>
        {
            var status = "Visual Slicer Pro " + UpdateChecker.InstalledVersion.ToString(3);
            Assert.Equal(status, WaitFor(form, () => form.Text, text => text == status));

            // The rewrite cancels the first navigation; that cancel is no failure of the online editor.
            form.Invoke(new Action(() => browser.CoreWebView2.Navigate(online + "animator.html")));
            Assert.Equal(online + "animator.html?desktopAsset=0313", Read(form, () => browser.CoreWebView2.Source));
            // The title keeps its online form although the cancelled navigation completed
            // unsuccessfully.
            Assert.Equal(status, Read(form, () => form.Text));
        });
    }

    /// <summary>
    /// Builds the form on a background STA thread with a fresh profile, lets prepare set up its
    /// WebView2, and calls use once the form is shown, within 30 s. The form is then closed on its
    /// own thread and the profile variable cleared, whatever use did.
    /// </summary>
    private static void WithEditor(Action<WebView2> prepare, Action<WebStudioForm, WebView2> use)
    {
        Environment.SetEnvironmentVariable("VISP_TEST_PROFILE", BatchTests.NewFolder());
        WebStudioForm? form = null;
        WebView2? browser = null;
        using var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            form = new WebStudioForm();
            browser = form.Controls.OfType<WebView2>().Single();
            prepare(browser);
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        try
        {
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
            use(form!, browser!);
        }
        finally
        {
            form?.BeginInvoke(new Action(form.Close));
            ui.Join(TimeSpan.FromSeconds(10));
            Environment.SetEnvironmentVariable("VISP_TEST_PROFILE", null);
        }
    }

    /// <summary>
    /// Runs the getter on the form's thread, where WinForms controls must be used, and turns null
    /// into an empty string.
    /// </summary>
    private static string Read(Control form, Func<string?> value) => (string)form.Invoke(new Func<string?>(() => value() ?? ""));

    private static string WaitFor(Control form, Func<string?> value, Func<string, bool> done)
    {
        // Polls for up to 300 x 100 ms = 30 s and returns the last value even if done never held,
        // so the caller's assertion shows it.
        for (var i = 0; i < 300 && !done(Read(form, value)); i++) Thread.Sleep(100);
        return Read(form, value);
    }

    [Fact]
    public void SelfTestPassesWithTheBundleAndFailsOnATruncatedAsset()
    {
        var (code, report) = RunSelfTest(AppContext.BaseDirectory);
        Assert.Equal(0, code);
        Assert.Equal(5, report.Count(line => line.StartsWith("OK ")));
        Assert.Equal("RESULT PASS", report.Last());

        var copy = BatchTests.NewFolder();
        // Copies the whole bundle with its relative paths, so one asset can be spoiled without
        // touching the build output.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(copy, file.Substring(AppContext.BaseDirectory.Length).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // Replacing animator.js with a bare comment must fail the self-test with exit code 3.
        File.WriteAllText(Path.Combine(copy, "WebStudio", "animator.js"), "//");
        (code, report) = RunSelfTest(copy);
        Assert.Equal(3, code);
        Assert.StartsWith("RESULT FAIL", report.Last());
    }

    private static (int Code, string[] Report) RunSelfTest(string appFolder)
    {
        var temp = BatchTests.NewFolder();
        // With TMPDIR set, the program's temp folder, where its report is read from, is fresh, so
        // the report belongs to this run.
        var start = new ProcessStartInfo("mono", "VisualSlicerPro.exe --verify-offline-bundle") { WorkingDirectory = appFolder, UseShellExecute = false };
        start.EnvironmentVariables["TMPDIR"] = temp;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, File.ReadAllLines(Path.Combine(temp, "VisualSlicerPro-offline-selftest.txt")));
    }
}
