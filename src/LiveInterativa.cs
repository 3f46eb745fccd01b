/*
 * Hosts a local web app in WebView2 windows for a loopback http address given on the command line,
 * as either the main window or an overlay. Main validates the address and records its origin. A
 * per-port mutex and registered window message make a second main launch wake the first instead.
 * One shared browser environment task is started, HostContext opens the windows and ends the
 * message loop when the last closes. Each LiveWindow keeps navigation on the origin, sends other
 * http(s) links to the default browser, and turns local pop-ups into overlay windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Process-wide state is set once in Main and read by every window; IsLocal and IsOverlay need
/// Origin set first.
/// </summary>
static class Program
{
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string value);
    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Carried in wParam of the activation message to ask for the widgets section; zero only
    /// activates.
    /// </summary>
    internal const int OpenWidgets = 1;
    internal static Uri Origin;
    internal static Task<CoreWebView2Environment> EnvironmentTask;
    internal static HostContext Context;
    internal static uint ActivateMessage;
    static System.Threading.Mutex mainInstance;
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            // Probe mode writes the runtime version to args[1] and returns 0; on failure the catch
            // writes "Indisponível: " plus the exception type and returns 2.
            if (args.Length == 2 && args[0] == "--check-runtime") 
            { 
                File.WriteAllText(args[1], CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)); 
                return 0; 
            }
            Uri parsedUrl; 
            bool overlayMode = args.Length == 2 && args[1] == "--overlay"; 
            if ((args.Length != 1 && !overlayMode) || !Uri.TryCreate(args[0], UriKind.Absolute, out parsedUrl) || parsedUrl.Scheme != "http" || parsedUrl.Host != "127.0.0.1" || parsedUrl.UserInfo != "" || parsedUrl.Port < 1024) 
            { throw new Exception("Use o atalho Live Interativa para abrir o aplicativo."); }
            Origin = new Uri(parsedUrl.GetLeftPart(UriPartial.Authority));
            if (overlayMode && !IsOverlay(parsedUrl.AbsoluteUri)) {
                throw new Exception("Overlay inválida.");
            }
            // The port is in both the message and mutex names, so instances on different ports
            // don't interfere.
            ActivateMessage = RegisterWindowMessage("LiveInterativa.Activate." + parsedUrl.Port);
            if (!overlayMode) {
                bool created;
                // Only the first main launch for a port creates the mutex; later ones broadcast
                // the activation message so the existing main window comes forward, then exit with
                // 0.
                mainInstance = new System.Threading.Mutex(true, "Local\\LiveInterativa.Main." + parsedUrl.Port, out created);
                if (!created) {
                    PostMessage(new IntPtr(0xffff), ActivateMessage, IntPtr.Zero, IntPtr.Zero);
                    mainInstance.Dispose();
                    return 0;
                }
            }
            // Throws when the runtime is missing, so the message below is shown before any window.
            CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            Application.EnableVisualStyles(); 
            Application.SetCompatibleTextRenderingDefault(false);
            // Trimming the trailing separator makes GetParent return the folder above the
            // executable's folder; browser data goes under dados\webview2 there.
            string rootDirectory = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
            string webViewDirectory = Path.Combine(rootDirectory, "dados", "webview2"); 
            Directory.CreateDirectory(webViewDirectory);
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
            // Created once and awaited by every window, so all windows share one user data folder.
            EnvironmentTask = CoreWebView2Environment.CreateAsync(null, webViewDirectory, options);
            Context = new HostContext();
            Context.Open(parsedUrl.AbsoluteUri, overlayMode);
            Application.Run(Context);
            return 0;
        }
        catch (Exception error)
        {
            if (args.Length == 2 && args[0] == "--check-runtime") { File.WriteAllText(args[1], "Indisponível: " + error.GetType().Name); return 2; }
            MessageBox.Show("Não foi possível abrir a janela do aplicativo. Confirme se o Microsoft Edge WebView2 Runtime está instalado.\n\nVocê ainda pode acessar a Central pelo endereço local informado no inicializador.\n\n" + error.Message, "Live Interativa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 2;
        }
    }
    /// <summary>
    /// Compares scheme, host and port with Origin and rejects user info; path and query are not
    /// checked.
    /// </summary>
    internal static bool IsLocal(string value)
    {
        Uri parsed;
        return Uri.TryCreate(value, UriKind.Absolute, out parsed) && parsed.Scheme == Origin.Scheme && parsed.Host == Origin.Host && parsed.Port == Origin.Port && parsed.UserInfo == "";
    }
    internal static bool IsOverlay(string value)
    {
        if (!IsLocal(value)) return false;
        var path = new Uri(value).AbsolutePath;
        // Path must equal a listed path or match the platform pattern, e.g. /twitch/overlay/quiz;
        // a trailing slash or extra segment fails.
        return Array.IndexOf(new[] { "/overlay", "/jogo", "/ranking", "/opiniao", "/opinion", "/batalha", "/quiz-overlay" }, path) >= 0 || Regex.IsMatch(path, "^/(youtube|twitch)/overlay/(word|quiz|ranking|timer|opinion|complete)$");
    }
    internal static void OpenExternal(string value)
    {
        Uri parsed;
        // Only http or https go to the shell's default handler; other schemes or unparsable values
        // are ignored.
        if (Uri.TryCreate(value, UriKind.Absolute, out parsed) && (parsed.Scheme == "https" || parsed.Scheme == "http")) Process.Start(new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
    }
    internal static void ShowWidgetSettings()
    {
        // Answered by the main window's WndProc; overlay windows ignore the message.
        PostMessage(new IntPtr(0xffff), ActivateMessage, new IntPtr(OpenWidgets), IntPtr.Zero);
    }

}
sealed class HostContext : ApplicationContext
{
    /// <summary>
    /// Set by CloseAll so the main window's FormClosed handler doesn't start CloseAll again
    /// mid-loop.
    /// </summary>
    internal bool ClosingAll;
    readonly List<LiveWindow> windows = new List<LiveWindow>();
    internal LiveWindow Open(string url, bool overlay)
    {
        var window = new LiveWindow(url, overlay);
        windows.Add(window);
        window.FormClosed += (s, e) => { windows.Remove(window); if (windows.Count == 0) ExitThread(); };
        window.Show();
        if (overlay) { window.BringToFront(); window.Activate(); }
        return window;
    }
    internal void CloseAll() {
        ClosingAll = true;
        // Iterates a copy because each Close raises FormClosed, which removes the window from the
        // list.
        foreach (var window in windows.ToArray()) window.Close();
    }
}
sealed class LiveWindow : Form
{
    readonly WebView2 view = new WebView2();
    readonly Label status = new Label();
    /// <summary>
    /// Completed once the core exists and handlers are attached; a parent's NewWindowRequested
    /// awaits it before taking Core.
    /// </summary>
    readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
    readonly string url; readonly bool overlay;
    internal Task Ready { get { return ready.Task; } }
    internal CoreWebView2 Core { get { return view.CoreWebView2; } }
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == Program.ActivateMessage && !overlay)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront(); Activate();
            Uri current;
            if (message.WParam.ToInt64() == Program.OpenWidgets && Core != null)
            {
                // On the central page it sets the hash, or re-fires hashchange when already at
                // widgets-section, so the page reacts without reloading; elsewhere it navigates
                // there.
                if (Uri.TryCreate(Core.Source, UriKind.Absolute, out current) && Program.IsLocal(Core.Source) && current.AbsolutePath == "/central-tiktok") Core.ExecuteScriptAsync("if(location.hash==='#widgets-section') window.dispatchEvent(new Event('hashchange')); else location.hash='widgets-section';");
                else Core.Navigate(new Uri(Program.Origin, "/central-tiktok#widgets-section").AbsoluteUri);
            }
        }
        base.WndProc(ref message);
    }
    internal LiveWindow(string start, bool child) {
        url = start; overlay = child;
        Text = child ? "Overlay • Live Interativa" : "Live Interativa 1.5"; Width = child ? 1100 : 1450; Height = 900; MinimumSize = new Size(500, 450);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(10, 18, 35);
        string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "assets", "LIVE_INTERATIVA_GOLD.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);
        view.Dock = DockStyle.Fill; Controls.Add(view); status.Text = "Abrindo Live Interativa…"; status.ForeColor = Color.White; status.Dock = DockStyle.Top; status.Height = 30; status.Padding = new Padding(10, 6, 0, 0); Controls.Add(status);
        Shown += async (s, e) => await Initialize();
        // Closing the main window closes all others; an overlay closing affects only itself.
        FormClosed += (s, e) => { view.Dispose(); if (!overlay && !Program.Context.ClosingAll) Program.Context.CloseAll(); };
    }
    async Task Initialize()
    {
        try {
            // If environment creation failed, the exception reaches the catch below and faults
            // Ready.
            await view.EnsureCoreWebView2Async(await Program.EnvironmentTask);
            view.CoreWebView2.Settings.IsStatusBarEnabled = false; view.CoreWebView2.Settings.AreDevToolsEnabled = false; view.CoreWebView2.Settings.IsZoomControlEnabled = true;
            view.CoreWebView2.WebMessageReceived += (s, e) => {
                // Messages from pages off the origin are dropped before reading them.
                if (!Program.IsLocal(e.Source)) return;
                try {
                    var message = e.TryGetWebMessageAsString();
                    // BeginInvoke closes the windows after this handler returns.
                    if (message == "liveinterativa-close-after-update") { BeginInvoke(new Action(Program.Context.CloseAll)); return; }
                    // Only an overlay window showing an overlay path without a platform prefix may
                    // ask; it drops TopMost so the main window can come in front.
                    if (message == "liveinterativa-open-widget-settings" && overlay && Program.IsOverlay(e.Source) && !Regex.IsMatch(new Uri(e.Source).AbsolutePath, "^/(youtube|twitch)/")) { TopMost = false; Program.ShowWidgetSettings(); return; }
                    const string prefix = "liveinterativa-open-browser:";
                    if (message.StartsWith(prefix, StringComparison.Ordinal)) { var address = message.Substring(prefix.Length); if (Program.IsOverlay(address)) Program.OpenExternal(address); }
                }
                catch (ArgumentException) { }
            };
            view.CoreWebView2.NavigationStarting += (s, e) => {
                if (e.Uri == "about:blank" || Program.IsLocal(e.Uri)) return;
                // A window started at about:blank has nothing else to show, so it closes after
                // handing the link out.
                e.Cancel = true; Program.OpenExternal(e.Uri); if (url == "about:blank") BeginInvoke(new Action(Close));
            };
            view.CoreWebView2.NewWindowRequested += async (s, e) => {
                e.Handled = true;
                if (e.Uri == "about:blank" || Program.IsLocal(e.Uri)) {
                    // The deferral holds the request until the child overlay is ready, so its Core
                    // can become NewWindow.
                    var deferral = e.GetDeferral();
                    try { var child = Program.Context.Open(e.Uri, true); await child.Ready; e.NewWindow = child.Core; }
                    catch (Exception) { status.Text = "Não foi possível abrir a nova janela. Tente novamente."; }
                    finally { deferral.Dispose(); }
                } else Program.OpenExternal(e.Uri);
            };
            view.CoreWebView2.NavigationCompleted += (s, e) => { 
                // The status bar shows only after a failed navigation and hides after a successful
                // one.
                status.Visible = !e.IsSuccess; 
                if (!e.IsSuccess) {
                    status.Text = "A Central está indisponível. Confira se o servidor continua aberto e use Recarregar.";
                }
            };
            view.CoreWebView2.DocumentTitleChanged += (s, e) => { if (overlay) Text = view.CoreWebView2.DocumentTitle + " • Live Interativa"; };
            ready.SetResult(true);
            view.CoreWebView2.Navigate(url);
        }
        catch (Exception error) { ready.TrySetException(error); status.Text = "Não foi possível carregar a Central: " + error.Message; }
    }
}
