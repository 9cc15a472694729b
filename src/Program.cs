/*
 * Starts the desktop program in one of three modes picked from the command line: a headless
 * offline self-check, a batch slicing window, or the default web studio window. The self-check
 * confirms that the bundled editor files exist and that a WebView2 runtime can be found, then
 * writes a PASS or FAIL report to the temp folder. The batch window collects paths and grid
 * options, packs them into a BatchRequest and awaits SlicerBatchClient, streaming progress lines
 * into its log. Update checks run once when the window appears and again on demand; both share the
 * availableUpdate field, so a release already found can be installed without checking again.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace VisualSlicer.Batch;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // This branch returns before the mutex and WinForms setup, so the self-check never opens a
        // window. The switch is matched case-insensitively, unlike "--batch" below.
        if (Environment.GetCommandLineArgs().Contains("--verify-offline-bundle", StringComparer.OrdinalIgnoreCase))
        {
            var lines = new List<string>();
            try
            {
                var web = Path.Combine(AppContext.BaseDirectory, "WebStudio");
                // Asset names use forward slashes and are converted to the platform separator
                // before the existence check.
                foreach (var asset in new[] { "app.html", "animator.html", "animator.js", "vendor/jszip.min.js", "auto-slice/index.html" })
                {
                    // A file shorter than 10 bytes counts as missing. The first bad asset throws
                    // and ends the loop, so the report lists only the assets checked before it.
                    var path = Path.Combine(web, asset.Replace('/', Path.DirectorySeparatorChar)); if (!File.Exists(path) || new FileInfo(path).Length < 10) throw new FileNotFoundException("Missing editor asset", path); lines.Add("OK " + asset);
                }
                // If no WebView2 runtime can be located this call throws, and the catch turns that
                // into a FAIL line.
                lines.Add("WEBVIEW2 " + CoreWebView2Environment.GetAvailableBrowserVersionString()); lines.Add("RESULT PASS"); Environment.ExitCode = 0;
            }
            catch (Exception ex) { lines.Add("RESULT FAIL " + ex.GetType().Name + ": " + ex.Message); Environment.ExitCode = 3; }
            // The report is written after both outcomes. The exit code is 0 for a pass and 3 for
            // any exception.
            File.WriteAllLines(Path.Combine(Path.GetTempPath(), "VisualSlicerPro-offline-selftest.txt"), lines); return;
        }
        // The mutex is created without taking ownership. It is never waited on, and it stays open
        // until Main returns, so the name is visible to other processes in the session while the
        // window runs.
        using var upgradeGuard = new Mutex(false, @"Local\LanleNia.VisualSlicerPro.UpgradeGuard");
        ApplicationConfiguration.Initialize();
        // Only an exact, case-sensitive "--batch" argument opens the batch window. Every other
        // launch opens WebStudioForm.
        Form form = Environment.GetCommandLineArgs().Any(x => x == "--batch") ? new MainForm() : new WebStudioForm();
        Application.Run(form);
    }
}

public sealed class MainForm : Form
{
    /// <summary>
    /// Non-null only while a batch runs. StartAsync creates it and disposes and clears it in its
    /// finally block, so a cancel click after the run finishes does nothing.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// availableUpdate is filled by CheckUpdatesAsync and read by UpdateClickedAsync. lastResult
    /// holds the output folder of the last successful run and is the only thing the open button
    /// launches.
    /// </summary>
    private UpdateChecker.ReleaseInfo? availableUpdate; private string? lastResult;
    private readonly TextBox source = new(); private readonly TextBox destination = new();
    private readonly TextBox catalog = new(); private readonly TextBox python = new();
    private readonly TextBox pattern = new(); private readonly TextBox log = new();
    private readonly NumericUpDown rows = new(), columns = new(), threshold = new(), canvasSize = new();
    private readonly Button execute = new(), open = new(), cancel = new(), updates = new();
    private readonly Label status = new();

    public MainForm()
    {
        Text = "Visual Slicer Pro – Batch Studio"; MinimumSize = new Size(840, 690); Size = new Size(1030, 750);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(15, 30, 40); ForeColor = Color.FromArgb(235, 245, 239);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(23, 19, 23, 18), BackColor = BackColor };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        for (var i = 0; i < 4; i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 61));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 51));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        Controls.Add(root);

        var title = new Panel { Dock = DockStyle.Fill };
        title.Controls.Add(new Label { Text = "VISUAL SLICER PRO", Dock = DockStyle.Top, Font = new Font("Segoe UI Semibold", 19F, FontStyle.Bold), ForeColor = Color.FromArgb(148, 220, 202), Height = 43 });
        title.Controls.Add(new Label { Text = "Monster-Sheets automatisch schneiden · Transparenz erhalten · Qualität prüfen", Dock = DockStyle.Bottom, Height = 31, ForeColor = Color.FromArgb(180, 195, 195) });
        updates.Text = "Updates prüfen"; updates.Dock = DockStyle.Right; updates.Width = 160; updates.FlatStyle = FlatStyle.Flat; updates.ForeColor = Color.White; updates.BackColor = Color.FromArgb(39, 74, 89);
        updates.Click += async (_, _) => await UpdateClickedAsync(); title.Controls.Add(updates);
        // The automatic check passes false, so it stays silent when up to date or on error, but it
        // still asks before installing if an update is found.
        Shown += async (_, _) => await CheckUpdatesAsync(false);
        root.Controls.Add(title, 0, 0);

        // Each default path is used only when it exists on this machine; otherwise the field
        // starts empty and must be filled in by hand.
        var defaultProject = @"N:\LanleNia\Unity\TamerMon-MainPlayable";
        source.Text = Directory.Exists(Path.Combine(defaultProject, "ArtSource", "Generated", "FullSheets")) ? Path.Combine(defaultProject, "ArtSource", "Generated", "FullSheets") : "";
        // The folder name is stamped to the second at launch, so each start proposes a new,
        // not-yet-existing folder.
        destination.Text = Directory.Exists(defaultProject) ? Path.Combine(defaultProject, "Exports", "VisualSlicerBatch_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")) : "";
        catalog.Text = File.Exists(Path.Combine(defaultProject, "web", "src", "data", "generated-art.json")) ? Path.Combine(defaultProject, "web", "src", "data", "generated-art.json") : "";
        var comfy = @"N:\Comfy-Desktop\ComfyUI-Installs\ComfyUI\ComfyUI\.venv\Scripts\python.exe";
        // When SlicerEngine.exe sits beside the program, the interpreter field shows a notice
        // instead of a path and is locked, and StartAsync skips its interpreter check.
        var embeddedEngine = File.Exists(Path.Combine(AppContext.BaseDirectory, "SlicerEngine.exe"));
        python.Text = embeddedEngine ? "Python/OpenCV ist im Installer enthalten" : File.Exists(comfy) ? comfy : "python";
        python.ReadOnly = embeddedEngine;

        root.Controls.Add(PathRow("Original-Spritesheets", source, true), 0, 1);
        root.Controls.Add(PathRow("Ausgabeordner (wird neu angelegt)", destination, true), 0, 2);
        root.Controls.Add(PathRow("Monster-Katalog / Namen (optional)", catalog, false, true), 0, 3);
        root.Controls.Add(PathRow("Python / OpenCV Interpreter", python, false, true), 0, 4);

        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        // Defaults are a 9×9 grid, alpha threshold 38 (range 1–254) and output size 256 (range
        // 64–1024).
        ConfigureNumeric(rows, 9, 1, 64); ConfigureNumeric(columns, 9, 1, 64); ConfigureNumeric(threshold, 38, 1, 254); ConfigureNumeric(canvasSize, 256, 64, 1024);
        options.Controls.Add(NumericGroup("Reihen", rows)); options.Controls.Add(NumericGroup("Spalten", columns));
        options.Controls.Add(NumericGroup("Alpha-Grenze", threshold)); options.Controls.Add(NumericGroup("Ausgabegröße", canvasSize));
        // The narrower monster*.png filter is proposed only when the default source folder was
        // found.
        pattern.Width = 150; pattern.Text = Directory.Exists(source.Text) ? "monster*.png" : "*.png";
        pattern.BackColor = Color.FromArgb(30, 56, 65); pattern.ForeColor = Color.White;
        var labeled = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 170, Height = 63, Margin = new Padding(0) };
        labeled.Controls.Add(new Label { Text = "Dateifilter", Width = 160, Height = 22, ForeColor = Color.FromArgb(183, 206, 199) });
        labeled.Controls.Add(pattern);
        options.Controls.Add(labeled); root.Controls.Add(options, 0, 5);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
        execute.Text = "Batch starten"; execute.Width = 172; execute.BackColor = Color.FromArgb(45, 129, 113); execute.ForeColor = Color.White; execute.FlatStyle = FlatStyle.Flat;
        execute.Click += async (_, _) => await StartAsync();
        cancel.Text = "Abbrechen"; cancel.Width = 125; cancel.Enabled = false; cancel.BackColor = Color.FromArgb(110, 57, 57); cancel.ForeColor = Color.White; cancel.FlatStyle = FlatStyle.Flat;
        cancel.Click += (_, _) => running?.Cancel();
        open.Text = "Ausgabe öffnen"; open.Width = 165; open.Enabled = false; open.BackColor = Color.FromArgb(39, 74, 89); open.ForeColor = Color.White; open.FlatStyle = FlatStyle.Flat;
        // Shell execution lets the system open the output folder in its file browser.
        open.Click += (_, _) => { if (lastResult is not null) Process.Start(new ProcessStartInfo { FileName = lastResult, UseShellExecute = true }); };
        buttons.Controls.Add(execute); buttons.Controls.Add(cancel); buttons.Controls.Add(open); root.Controls.Add(buttons, 0, 6);

        log.Multiline = true; log.ReadOnly = true; log.Dock = DockStyle.Fill; log.ScrollBars = ScrollBars.Vertical;
        log.BackColor = Color.FromArgb(8, 19, 27); log.ForeColor = Color.FromArgb(190, 220, 210); log.Font = new Font("Consolas", 9.5F);
        log.Text = "Bereit. Die Originaldateien werden niemals überschrieben.\r\nDer Export ist eine QA-Vorschau und wird NICHT automatisch ins Spiel importiert.\r\n";
        root.Controls.Add(log, 0, 7);
        status.Text = "Sicherer Modus: Originale bleiben erhalten; jeder auffällige Frame wird markiert."; status.Dock = DockStyle.Fill; status.ForeColor = Color.FromArgb(215, 175, 111);
        root.Controls.Add(status,0,8);
    }

    /// <summary>
    /// showNoUpdate separates the silent startup check from a user-requested one. Only the
    /// requested check reports "no update" or an error in a dialog. The IsDisposed checks after
    /// each await cover the window being closed while a request is pending.
    /// </summary>
    private async Task CheckUpdatesAsync(bool showNoUpdate)
    {
        updates.Enabled = false; updates.Text = "Prüfe Updates...";
        try
        {
            availableUpdate = await UpdateChecker.FindUpdateAsync();
            if (IsDisposed) return;
            if (availableUpdate is null)
            {
                updates.Text = "Aktuell";
                if (showNoUpdate) MessageBox.Show(this, "Keine neuere Version verfügbar.", "Visual Slicer Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                updates.Text = "Update " + availableUpdate.Version; status.Text = "Eine neue Version ist verfügbar: " + availableUpdate.Version;
                if (MessageBox.Show(this, "Neue Version " + availableUpdate.Version + " verfügbar. Jetzt herunterladen und installieren?", "Visual Slicer Pro – Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    await DownloadUpdateAsync(availableUpdate);
            }
        }
        catch (Exception ex)
        {
            updates.Text = "Updates prüfen"; if (showNoUpdate) MessageBox.Show(this, "Updateprüfung nicht möglich: " + ex.Message, "Visual Slicer Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { if (!IsDisposed) updates.Enabled = true; }
    }
    /// <summary>
    /// The first click runs a visible check. Once a release is known, later clicks go straight to
    /// the download prompt.
    /// </summary>
    private async Task UpdateClickedAsync()
    {
        if (availableUpdate is null) await CheckUpdatesAsync(true);
        else if (MessageBox.Show(this, "Installer " + availableUpdate.Version + " sicher herunterladen und starten?", "Visual Slicer Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            await DownloadUpdateAsync(availableUpdate);
    }
    /// <summary>
    /// On success the installer is started and the form closes. Close disposes the main form, so
    /// the finally block restores the button only when the download or launch failed, or the form
    /// was already gone.
    /// </summary>
    private async Task DownloadUpdateAsync(UpdateChecker.ReleaseInfo update)
    {
        updates.Enabled = false; updates.Text = "Lade herunter...";
        try { var installer = await UpdateChecker.DownloadVerifiedInstallerAsync(update); if (IsDisposed) return; UpdateChecker.RunInstaller(installer); Close(); }
        catch (Exception ex) { MessageBox.Show(this, "Download oder Prüfsumme fehlgeschlagen: " + ex.Message, "Visual Slicer Pro", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { if (!IsDisposed) { updates.Enabled = true; updates.Text = "Update " + update.Version; } }
    }

    /// <summary>
    /// Minimum and Maximum are set before Value because NumericUpDown throws when Value is outside
    /// the current range. For example, 256 would exceed the default maximum of 100.
    /// </summary>
    private static void ConfigureNumeric(NumericUpDown input, int value, int min, int max)
    { input.Minimum = min; input.Maximum = max; input.Value = value; input.Width = 84; input.BackColor = Color.FromArgb(30, 56, 65); input.ForeColor = Color.White; }
    private static Control NumericGroup(string label, NumericUpDown field)
    { var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 155, Height = 63, Margin = new Padding(0, 0, 20, 0) }; panel.Controls.Add(new Label { Text = label, Height = 22, Width = 142, ForeColor = Color.FromArgb(183, 206, 199) }); panel.Controls.Add(field); return panel; }
    /// <summary>
    /// chooseFolder takes precedence over chooseFile. With both false the browse button is shown
    /// but does nothing.
    /// </summary>
    private Control PathRow(string title, TextBox field, bool chooseFolder = false, bool chooseFile = false)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0, 3, 0, 0) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 107));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(172, 205, 202), Font = new Font(Font.FontFamily, 9F) }, 0, 0);
        field.Dock = DockStyle.Fill; field.BackColor = Color.FromArgb(28, 51, 62); field.ForeColor = Color.White; field.BorderStyle = BorderStyle.FixedSingle; panel.Controls.Add(field, 0, 1);
        var browse = new Button { Text = "Durchsuchen", Dock = DockStyle.Fill, BackColor = Color.FromArgb(43, 80, 89), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        browse.Click += (_, _) =>
        {
            if (chooseFolder)
            {
                // An existing path opens the dialog at that folder; otherwise it starts at its own
                // default.
                using var dialog = new FolderBrowserDialog { SelectedPath = Directory.Exists(field.Text) ? field.Text : "" };
                if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.SelectedPath;
            }
            else if (chooseFile)
            {
                // The filter is chosen from the row title. The catalog row gets JSON files, and
                // every other file row gets python.exe.
                using var dialog = new OpenFileDialog { FileName = File.Exists(field.Text) ? field.Text : "", Filter = title.Contains("Katalog") ? "JSON-Dateien|*.json|Alle Dateien|*.*" : "Python|python.exe|Alle Dateien|*.*" };
                if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.FileName;
            }
        };
        panel.Controls.Add(browse, 1, 1); return panel;
    }
    /// <summary>
    /// WriteLog can be reached from a background thread, so it re-posts itself to the UI thread.
    /// Lines starting with "PROGRESS" are also mirrored into the status bar.
    /// </summary>
    private void WriteLog(string line)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(() => WriteLog(line)); return; }
        log.AppendText(line + "\r\n");
        if (line.StartsWith("PROGRESS")) status.Text = line;
    }
    /// <summary>
    /// A run reads the current field values once into an immutable request. Later edits to the form
    /// do not affect a batch already running.
    /// </summary>
    private async Task StartAsync()
    {
        var request = new BatchRequest(python.Text.Trim(), Path.Combine(AppContext.BaseDirectory, "batch_slicer.py"), source.Text.Trim(),
            destination.Text.Trim(), catalog.Text.Trim(), (int)rows.Value, (int)columns.Value, (int)canvasSize.Value, (int)threshold.Value, pattern.Text.Trim());
        // Without the bundled engine, the interpreter must be an existing file or literally
        // "python". For example, "python3" is rejected here before anything starts.
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "SlicerEngine.exe")) && !File.Exists(request.Python) && !string.Equals(request.Python, "python", StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show(this, "Python-Interpreter wurde nicht gefunden.", "Konfiguration"); return; }
        // Buttons are switched and the log cleared before the first await, so a second start click
        // cannot begin a parallel run.
        execute.Enabled = false; cancel.Enabled = true; open.Enabled = false; log.Clear(); running = new CancellationTokenSource();
        WriteLog("Slicing gestartet. Der Originalordner wird nur gelesen.");
        try
        {
            // Progress<T> is created on the UI thread and posts callbacks back to it, so progress
            // lines reach the log in order.
            var progress = new Progress<string>(WriteLog);
            var result = await SlicerBatchClient.ExecuteAsync(request, progress, running.Token);
            // lastResult and the open button are set only after a successful run. A cancelled or
            // failed run leaves both as they were before the start.
            lastResult = request.Output; open.Enabled = true;
            status.Text = $"Fertig: {result.Frames} Frames, {result.NeedsReview} brauchen Sichtprüfung.";
            WriteLog("MANIFEST: " + result.ManifestPath);
            WriteLog("ACHTUNG: Noch keine Art automatisch als freigegeben markiert.");
            // The next run gets a fresh, millisecond-stamped folder beside the previous output, so
            // a second click never writes into the export that was just produced. The parent is
            // taken from the field's current text; a drive root has none and is used itself.
            destination.Text = Path.Combine(Path.GetDirectoryName(destination.Text) ?? destination.Text, "VisualSlicerBatch_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        }
        catch (OperationCanceledException)
        { status.Text = "Vorgang abgebrochen. Teilresultate sind nicht freigegeben."; WriteLog("ABGEBROCHEN"); }
        catch (Exception ex)
        { status.Text = "Fehler: " + ex.Message; WriteLog("FEHLER: " + ex); }
        finally { running.Dispose(); running = null; execute.Enabled = true; cancel.Enabled = false; }
    }
}
