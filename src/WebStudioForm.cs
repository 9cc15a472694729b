/*
 * Hosts a web editor in a WinForms window through WebView2: it loads the online editor first and,
 * if that load fails, switches once to a bundled local copy served through a virtual host, or
 * warns when no bundled copy exists. When the window is first shown, InitializeAsync sets up a
 * per-user WebView2 profile, cache handling, an injected drag-and-drop script and the navigation
 * handlers before it starts the first navigation, and the startup update check runs only after
 * that. The same update check is reachable from a caption right-click menu and is guarded by a
 * flag against overlapping runs. Its result is stored in a field that the navigation handler reads
 * when it rebuilds the window title.
 */
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VisualSlicer.Batch;

public sealed class WebStudioForm : Form
{
    /// <summary>
    /// Its host name is also written out as a literal in the new-window and navigation-completed
    /// handlers, so changing this address alone leaves those host checks on the old host.
    /// </summary>
    internal const string OnlineEditorUrl = "https://editor.online-host.example/app.html";
    private const string OfflineOrigin = "https://visualslicer.test/";
    /// <summary>
    /// This address resolves only after InitializeAsync maps the virtual host to the bundled
    /// folder, and that mapping is made only when the bundled files exist.
    /// </summary>
    private const string OfflineEditorUrl = "https://visualslicer.test/app.html";
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Set when the first failed online load is handled, so the offline navigation or the warning
    /// dialog happens at most once per window.
    /// </summary>
    private bool offlineFallbackAttempted;
    /// <summary>
    /// Shown from WndProc; it holds the update-check entry and a disabled entry that only displays
    /// the installed version.
    /// </summary>
    private readonly ContextMenuStrip nativeMenu = new();
    /// <summary>
    /// Stops a menu click from starting a second check while the startup check is still awaiting
    /// its network calls.
    /// </summary>
    private bool updateCheckInProgress;
    /// <summary>
    /// Null when the last check found no release; the navigation-completed handler reads it to
    /// rebuild the title after the online editor loads.
    /// </summary>
    private UpdateChecker.ReleaseInfo? availableUpdate;
    public WebStudioForm()
    {
        Text = "Visual Slicer Pro";
        StartPosition = FormStartPosition.CenterScreen;
        Width = 1360;
        Height = 900;
        MinimumSize = new Size(780, 540);
        BackColor = Color.FromArgb(30, 30, 47);
        Controls.Add(browser);
        // Manual checks pass true so the user also gets a confirmation when the app is current, or
        // an error message when the check fails; the startup check passes false and stays silent
        // in both cases.
        nativeMenu.Items.Add("Auf Updates prüfen", null, async (_, _) => await CheckForInstallerUpdatesAsync(true));
        nativeMenu.Items.Add($"Installierte Version: {UpdateChecker.InstalledVersion}").Enabled = false;
        // Waiting for Shown gives the message boxes a visible owner window; the update check runs
        // even when InitializeAsync returned early or reported an error.
        Shown += async (_, _) =>
        {
            await InitializeAsync();
            await CheckForInstallerUpdatesAsync(false);
        };
    }

    protected override void WndProc(ref Message m)
    {
        // Right-click on the caption (WM_NCRBUTTONUP with HTCAPTION) opens the native menu.
        if (m.Msg == 0xA5 && m.WParam.ToInt32() == 2) { nativeMenu.Show(Cursor.Position); return; }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Finds a release, then asks once before downloading and again before running the installer.
    /// Each await is followed by an IsDisposed check because the window may close in the meantime.
    /// The finally block clears the guard flag on every early return and on every error.
    /// </summary>
    private async Task CheckForInstallerUpdatesAsync(bool showWhenCurrent)
    {
        if (IsDisposed || updateCheckInProgress) return;
        updateCheckInProgress = true;
        try
        {
            var update = await UpdateChecker.FindUpdateAsync();
            // Returning here avoids setting Text or showing dialogs on a window that closed while
            // the request was pending.
            if (IsDisposed) return;
            availableUpdate = update;
            if (update is null)
            {
                Text = $"Visual Slicer Pro {UpdateChecker.InstalledVersion.ToString(3)}";
                if (showWhenCurrent) MessageBox.Show(this, $"Die Windows-App ist aktuell (Version {UpdateChecker.InstalledVersion.ToString(3)}).", "Visual Slicer Pro – Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Text = $"Visual Slicer Pro – Update {update.Version} verfügbar";
            // Declining keeps availableUpdate set, so later successful online loads still show the
            // update in the title.
            if (MessageBox.Show(this,
                $"Version {update.Version} ist verfügbar.\n\nInstaller jetzt herunterladen? Der Download wird anhand der veröffentlichten SHA-256-Prüfsumme überprüft. Deine geöffneten Animationen werden dadurch nicht verändert.",
                "Visual Slicer Pro – Update verfügbar", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            var installer = await UpdateChecker.DownloadVerifiedInstallerAsync(update);
            if (IsDisposed) return;
            if (MessageBox.Show(this,
                $"Version {update.Version} wurde heruntergeladen und geprüft.\n\nBitte speichere alle offenen Animationen als Projektdatei, bevor du installierst. Starte den Installer nur, wenn du bereit bist, die App-Fenster zu schließen.\n\nInstaller jetzt starten?",
                "Visual Slicer Pro – Installation vorbereiten", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                UpdateChecker.RunInstaller(installer);
        }
        catch (Exception ex)
        {
            // On the startup check, any failure from finding or downloading an update is swallowed
            // without a message.
            if (showWhenCurrent && !IsDisposed)
                MessageBox.Show(this, $"Updateprüfung nicht möglich: {ex.Message}", "Visual Slicer Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { updateCheckInProgress = false; }
    }

    private async Task InitializeAsync()
    {
        // The offline copy counts as present only when all three files exist; otherwise no virtual
        // host mapping is made, and a failed online load ends in a warning instead.
        var offlineRoot = Path.Combine(AppContext.BaseDirectory, "WebStudio");
        var bundled = File.Exists(Path.Combine(offlineRoot, "app.html"))
            && File.Exists(Path.Combine(offlineRoot, "animator.html"))
            && File.Exists(Path.Combine(offlineRoot, "vendor", "jszip.min.js"));
        try
        {
            // A non-blank value in this environment variable replaces the default profile folder
            // under local application data.
            var userData = Environment.GetEnvironmentVariable("VISP_TEST_PROFILE");
            if (string.IsNullOrWhiteSpace(userData))
                userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alridex Studios", "Visual Slicer Pro", "WebView2");
            Directory.CreateDirectory(userData);
            // A null browser folder selects the installed WebView2 runtime; the user data folder
            // holds the profile, including the cache cleared below and the version marker file.
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            if (IsDisposed) return;
            await browser.EnsureCoreWebView2Async(environment);

            // Disable the HTTP cache so the installed version always loads fresh files.
            try
            {
                // The Network domain is enabled first so that the cache-disable command that
                // follows applies to this view.
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");
            }
            catch (Exception) { /* The startup reload marker below remains the fresh-start fallback. */ }
            try
            {
                // The marker records the version for which the cache was last cleared. The cache
                // is cleared when the marker is missing, does not parse as a version, or is older
                // than the installed version; for example, a marker of 2.4.0 with 2.4.1 installed
                // clears the cache and rewrites the marker as 2.4.1. If clearing throws, the
                // marker is not written, so the next start tries again.
                var marker = Path.Combine(userData, "visp-last-cache-version.txt");
                var previous = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
                var currentBuild = UpdateChecker.InstalledVersion.ToString(3);
                if (!Version.TryParse(previous, out var previousVersion) || UpdateChecker.InstalledVersion > previousVersion)
                {
                    await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
                    File.WriteAllText(marker, currentBuild);
                }
            }
            catch (Exception) { /* A cache-cleanup failure must not prevent the editor from opening. */ }

            // Registered before any navigation, so it runs in every later document ahead of page
            // scripts, though it returns at once on paths other than animator.html. All three
            // listeners use the capture phase, so they see events before page handlers do. A file
            // drop onto .work is always blocked, while a drop onto #frames passes only when the
            // toggle is checked and the data carries files.
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "(() => {\n" +
                "    if (!/\\/animator\\.html(?:$|[?#])/.test(location.pathname)) return;\n" +
                "    // Safety net installed by the native shell before document scripts execute.\n" +
                "    // A cached legacy Animator must never reinterpret an internal thumbnail as\n" +
                "    // a newly imported virtual PNG file from Windows.\n" +
                "    document.addEventListener('dragstart', function(event) {\n" +
                "        if (event.target?.closest?.('#frames')) {\n" +
                "            event.preventDefault();\n" +
                "            event.stopImmediatePropagation();\n" +
                "        }\n" +
                "    }, true);\n" +
                "    // Opt-in external PNG drop is permitted ONLY onto the timeline.\n" +
                "    // Native in-timeline drags are still stopped at dragstart.\n" +
                "    const timelinePngDropAllowed = event =>\n" +
                "        !!event.target?.closest?.('#frames') &&\n" +
                "        document.getElementById('externalFrameDropToggle')?.checked === true &&\n" +
                "        event.dataTransfer?.types?.includes('Files');\n" +
                "    document.addEventListener('drop', function(event) {\n" +
                "        if (event.target?.closest?.('#frames, .work') &&\n" +
                "            !timelinePngDropAllowed(event)) {\n" +
                "            event.preventDefault();\n" +
                "            event.stopImmediatePropagation();\n" +
                "        }\n" +
                "    }, true);\n" +
                "    document.addEventListener('dragover', function(event) {\n" +
                "        if (event.target?.closest?.('#frames, .work') &&\n" +
                "            event.dataTransfer?.types?.includes('Files') &&\n" +
                "            !timelinePngDropAllowed(event)) {\n" +
                "            event.preventDefault();\n" +
                "            event.dataTransfer.dropEffect='none';\n" +
                "            event.stopPropagation();\n" +
                "        }\n" +
                "    }, true);\n" +
                "})()");
            // DenyCors serves the folder to pages on this host but refuses cross-origin requests
            // for its files.
            if (bundled) browser.CoreWebView2.SetVirtualHostNameToFolderMapping("visualslicer.test", offlineRoot, CoreWebView2HostResourceAccessKind.DenyCors);
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.NavigationStarting += (_, args) =>
            {
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)
                    || !uri.AbsolutePath.EndsWith("/animator.html", StringComparison.OrdinalIgnoreCase)
                    || uri.Query.Contains("desktopAsset=", StringComparison.OrdinalIgnoreCase))
                    return;
                args.Cancel = true;
                // Uri.Query includes its leading question mark and is empty when there is no
                // query, so animator.html gets ?desktopAsset=… while animator.html?a=1 gets
                // &desktopAsset=….
                var separator = string.IsNullOrWhiteSpace(uri.Query) ? "?" : "&";
                // Cancels the original navigation and re-issues it with desktopAsset appended to the
                // query, ahead of any fragment; the Query check above stops the second navigation
                // from being rewritten again, so the loop ends after one pass.
                browser.CoreWebView2.Navigate(uri.GetLeftPart(UriPartial.Query) + separator + "desktopAsset=0313" + uri.Fragment);
            };
            // Marking every request handled means no popup window ever opens. The online editor
            // host and the virtual host load in this same view, other http or https links open in
            // the system browser, and every other scheme is dropped.
            browser.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                {
                    if (uri.Host.Equals("editor.online-host.example", StringComparison.OrdinalIgnoreCase)
                        || uri.Host.Equals("visualslicer.test", StringComparison.OrdinalIgnoreCase))
                    {
                        browser.CoreWebView2.Navigate(uri.AbsoluteUri);
                    }
                    else
                    {
                        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
                        catch { /* System-Browser nicht verfügbar; das Projekt bleibt im Studio. */ }
                    }
                }
            };
            // Branches on the host of the view's current Source, not on the requested address.
            browser.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                var currentHost = Uri.TryCreate(browser.CoreWebView2.Source, UriKind.Absolute, out var sourceUri)
                    ? sourceUri.Host : null;
                if (currentHost?.Equals("editor.online-host.example", StringComparison.OrdinalIgnoreCase) == true && args.IsSuccess)
                {
                    // A successful online load overwrites any offline or no-connection title with
                    // the same text that the update check sets.
                    Text = availableUpdate is null
                        ? $"Visual Slicer Pro {UpdateChecker.InstalledVersion.ToString(3)}"
                        : $"Visual Slicer Pro - Update {availableUpdate.Version} verfügbar";
                    return;
                }
                // The offline fallback runs at most once per window; a later failure, online or
                // offline, does not navigate again or show the dialog a second time. A cancelled
                // navigation, such as the animator rewrite above, is no failure of the online editor.
                if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && !offlineFallbackAttempted && currentHost?.Equals("editor.online-host.example", StringComparison.OrdinalIgnoreCase) == true)
                {
                    offlineFallbackAttempted = true;
                    if (bundled)
                    {
                        Text = "Visual Slicer Pro (Offline)";
                        browser.CoreWebView2.Navigate(OfflineEditorUrl);
                    }
                    else
                    {
                        Text = "Visual Slicer Pro (keine Verbindung)";
                        MessageBox.Show(this, "Der Online-Editor ist gerade nicht erreichbar und die Offline-Dateien fehlen.", "Visual Slicer Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else if (currentHost?.Equals("visualslicer.test", StringComparison.OrdinalIgnoreCase) == true)
                {
                    Text = "Visual Slicer Pro (Offline)";
                }
            };
            // The query parameter carries the current Unix time in seconds, so the startup URL
            // changes every second.
            browser.CoreWebView2.Navigate($"{OnlineEditorUrl}?desktopBoot={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // The window stays empty with no fallback; the update check still runs afterwards
            // because this catch returns normally.
            MessageBox.Show(this,
                "Die Microsoft Edge WebView2 Runtime wird benötigt.",
                "Visual Slicer Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Covers setup failures such as profile folder creation or a failed script
            // registration; navigation failures that happen after the navigation starts arrive
            // through NavigationCompleted instead.
            MessageBox.Show(this, $"Der Editor konnte nicht geöffnet werden: {ex.Message}", "Visual Slicer Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
