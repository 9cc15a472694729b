// Stand-in for the Microsoft Edge WebView2 runtime (a renderer) and its .NET wrapper, which can't run
// off Windows. It keeps the real namespaces and only the members that the program calls. Documents
// are loaded for real: a mapped virtual host reads the file from its folder, any other http(s)
// address is requested with HttpClient. The control shows the current address, the page's title and
// the page's links; there is no script engine and no layout.
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folder arguments are ignored and the call never fails, so
        /// WebView2RuntimeNotFoundException is never raised here; the real CreateAsync uses the
        /// given browser and user-data folders and throws that exception when no runtime is
        /// installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());

        // The stand-in is the runtime here, so it answers its own version.
        public static string GetAvailableBrowserVersionString()
            => typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus = CoreWebView2WebErrorStatus.Unknown)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
        private readonly Control host;
        private readonly Dictionary<string, string> virtualHosts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> documentScripts = new();
        private int navigation;

        internal CoreWebView2(Control host) => this.host = host;

        public string Source { get; private set; } = "about:blank";
        public CoreWebView2Settings Settings { get; } = new();
        internal string Document { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// The access kind is ignored, so every mapped folder can be read as if Allow were passed;
        /// the real runtime enforces Deny and DenyCors.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => virtualHosts[hostName] = folderPath;

        // There are no DevTools here: every method is accepted and answers an empty JSON object.
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");

        // The script is kept, but there is no script engine to run it.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                // A cancelled navigation still completes, unsuccessfully, as OperationCanceled.
                host.BeginInvoke(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled)));
                return;
            }
            Source = uri;
            var current = ++navigation;
            // The document loads in the background; completion is raised on the UI thread after
            // Navigate has returned, and only for the newest navigation.
            Task.Run(() => LoadAsync(uri)).ContinueWith(load => host.BeginInvoke(() =>
            {
                if (current != navigation) return;
                Document = load.Result ?? "";
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(load.Result is not null));
            }));
        }

        internal void RequestNewWindow(string uri) => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));

        private async Task<string> LoadAsync(string address)
        {
            try
            {
                var uri = new Uri(address);
                if (virtualHosts.TryGetValue(uri.Host, out var folder))
                {
                    var path = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
                    return File.Exists(path) ? File.ReadAllText(path) : null;
                }
                // Schemes other than http and https, file among them, fail here, while the real
                // runtime can also load file URIs.
                return uri.Scheme is "http" or "https" ? await Client.GetStringAsync(uri) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly TextBox address = new() { Dock = DockStyle.Top, ReadOnly = true };
        private readonly Label title = new() { Dock = DockStyle.Top, Height = 36, Font = new Font(FontFamily.GenericSansSerif, 14F) };
        private readonly FlowLayoutPanel links = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        public WebView2()
        {
            BackColor = Color.White;
            Controls.Add(links);
            Controls.Add(title);
            Controls.Add(address);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored; the real control creates its core from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2.NavigationCompleted += (_, _) => ShowDocument();
            }
            return Task.CompletedTask;
        }

        private void ShowDocument()
        {
            var document = CoreWebView2.Document;
            address.Text = CoreWebView2.Source;
            title.Text = WebUtility.HtmlDecode(Regex.Match(document, "<title[^>]*>(.*?)</title>", Html).Groups[1].Value.Trim());
            foreach (Control old in links.Controls.Cast<Control>().ToList()) old.Dispose();
            foreach (Match anchor in Regex.Matches(document, @"<a\s([^>]*)>(.*?)</a>", Html))
            {
                var href = Regex.Match(anchor.Groups[1].Value, "href\\s*=\\s*[\"']([^\"']*)[\"']", Html).Groups[1].Value;
                if (!Uri.TryCreate(new Uri(CoreWebView2.Source), WebUtility.HtmlDecode(href), out var target)) continue;
                var newWindow = Regex.IsMatch(anchor.Groups[1].Value, "target\\s*=\\s*[\"']_blank[\"']", Html);
                var text = WebUtility.HtmlDecode(Regex.Replace(anchor.Groups[2].Value, "<[^>]*>", "")).Trim();
                var link = new LinkLabel { Text = text.Length > 0 ? text : target.AbsoluteUri, AutoSize = true, Margin = new Padding(8) };
                link.LinkClicked += (_, _) =>
                {
                    if (newWindow) CoreWebView2.RequestNewWindow(target.AbsoluteUri);
                    else CoreWebView2.Navigate(target.AbsoluteUri);
                };
                links.Controls.Add(link);
            }
        }
    }
}
