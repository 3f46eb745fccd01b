// Stand-in for the WebView2 runtime, which only Windows has: the members that src/LiveInterativa.cs calls, no more.
// It renders nothing and runs no script; a page is fetched with a plain HTTP GET and its address and title are shown
// as text. PostWebMessageFromPage and RequestNewWindow do what a page's script would ask of the runtime.
using System;
using System.Drawing;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions { public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { } }
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Gives a fixed string whatever the arguments; the real call reports the version of the
        /// WebView2 runtime installed on the machine.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options) { return "0.0 (stand-in: stubs/WebView2.cs)"; }
        /// <summary>
        /// Ignores both folders and the options; the real environment uses them for the browser
        /// location, the profile data and the extra browser arguments.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) { return Task.FromResult(new CoreWebView2Environment()); }
    }
    public sealed class CoreWebView2Settings { public bool IsStatusBarEnabled, AreDevToolsEnabled, IsZoomControlEnabled; }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message; internal CoreWebView2WebMessageReceivedEventArgs(string source, string value) { Source = source; message = value; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return message; }
    }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public sealed class CoreWebView2Deferral : IDisposable { public void Dispose() { } }
    /// <summary>
    /// Handled and NewWindow are never read here, so nothing opens when a handler leaves them
    /// unset, unlike the runtime, which then opens a popup window of its own.
    /// </summary>
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } public bool Handled { get; set; } public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }
    public sealed class CoreWebView2
    {
        static readonly HttpClient http = new HttpClient();
        readonly Control view;
        internal CoreWebView2(Control owner) { view = owner; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        // Called on the UI thread, so the events after the GET come back on it too.
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (!starting.Cancel) Load(uri);
        }
        async void Load(string uri)
        {
            string page = ""; bool answered = true;
            if (uri != "about:blank") try { using (var response = await http.GetAsync(uri)) page = await response.Content.ReadAsStringAsync(); } catch (HttpRequestException) { answered = false; }
            Source = uri; DocumentTitle = System.Net.WebUtility.HtmlDecode(Regex.Match(page, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim());
            view.Text = Source + "\n" + DocumentTitle; view.Invalidate();
            DocumentTitleChanged?.Invoke(this, null);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = answered });
        }
        // No script runs here.
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }
        // What the loaded page's window.chrome.webview.postMessage(string) raises.
        public void PostWebMessageFromPage(string message) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message)); }
        // What the loaded page's window.open(uri) raises.
        public void RequestNewWindow(string uri) { NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri }); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;
    public class WebView2 : Control
    {
        public WebView2() { ForeColor = Color.White; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) { CoreWebView2 = new CoreWebView2(this); return Task.FromResult(0); }
        protected override void OnPaint(PaintEventArgs e) { TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak); }
    }
}
