using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Single throws unless exactly one Label is among the window's direct controls; callers run
    /// this through Run.On so the controls are read on the window's thread.
    /// </summary>
    static Label Status(LiveWindow window) { return window.Controls.OfType<Label>().Single(); }
    // The main window, launched at /central and loaded.
    static Task<int> OpenMain(Central central, out LiveWindow main)
    {
        // Start only queues Main on the shared UI thread, so Loaded polls, 200 tries 100 ms apart,
        // until some window's CoreWebView2 reports this address as its Source.
        var exit = Run.Start(central.Url("/central"));
        main = Run.Loaded(central.Url("/central"));
        return exit;
    }
    // The main window at /central, and an overlay at path that its page opened as a popup.
    static Task<int> Open(Central central, string path, out LiveWindow main, out LiveWindow overlay)
    {
        // The local copy is needed because a lambda cannot capture an out parameter.
        var exit = OpenMain(central, out main); var opener = main;
        // The popup request runs on main's thread, and the call returns nothing, so the overlay is
        // found afterwards by the address it loads.
        Run.On(main, () => opener.Core.RequestNewWindow(central.Url(path)));
        overlay = Run.Loaded(central.Url(path));
        return exit;
    }

    [Fact]
    public void RuntimeProbeWritesTheVersion()
    {
        var file = Path.GetTempFileName();
        Assert.Equal(0, Run.Main("--check-runtime", file));
        Assert.Contains("stand-in", File.ReadAllText(file));
    }

    [Fact]
    public void MainWindowShowsTheCentralThenSaysWhenItIsDown()
    {
        var central = new Central(); var page = central.Url("/central");
        var exit = OpenMain(central, out var main);
        Assert.Equal("Live Interativa 1.5", main.Text);
        // The status label stays hidden while the Central answers.
        Assert.False(Run.On(main, () => Status(main).Visible));
        // Disposing stops the listener, so the next GET throws HttpRequestException, the stub
        // reports IsSuccess false, and Wait polls until the label is visible and returns its text.
        central.Dispose();
        Run.On(main, () => main.Core.Navigate(page));
        Assert.StartsWith("A Central está indisponível.", Run.Wait(() => Run.On(main, () => Status(main).Visible ? Status(main).Text : null)));
        Assert.Equal(0, Run.Closed(main, exit));
    }

    [Fact]
    public void OverlayOpensTitledAfterItsPage()
    {
        using (var central = new Central()) {
            var exit = Run.Start(central.Url("/twitch/overlay/timer"), "--overlay");
            var overlay = Run.Loaded(central.Url("/twitch/overlay/timer"));
            // Central titles each page with its path, so this caption shows the window takes its
            // title from the page and appends the app name.
            Assert.Equal("/twitch/overlay/timer • Live Interativa", overlay.Text);
            Assert.Equal(0, Run.Closed(overlay, exit));
        }
    }

    [Fact]
    public void SecondMainLaunchBringsTheMainWindowBack()
    {
        using (var central = new Central()) {
            var exit = OpenMain(central, out var main);
            Run.On(main, () => main.WindowState = FormWindowState.Minimized);
            // Waiting for the minimize to take effect means the later check for Normal can pass
            // only if the second launch restored the window.
            Run.Wait(() => Run.On(main, () => main.WindowState == FormWindowState.Minimized));
            // The second Main returns 0 on the test thread without a message loop of its own, and
            // Windows() still holds one LiveWindow.
            Assert.Equal(0, Run.Main(central.Url("/central")));
            Assert.Single(Run.Windows());
            Run.Wait(() => Run.On(main, () => main.WindowState == FormWindowState.Normal));
            Assert.Equal(0, Run.Closed(main, exit));
        }
    }

    [Fact]
    public void CloseAfterUpdateClosesEveryWindow()
    {
        using (var central = new Central()) {
            var exit = Open(central, "/batalha", out var main, out var overlay);
            // The message from the overlay ends Main by itself, with no Close from the test, and
            // leaves no window open.
            Run.On(overlay, () => overlay.Core.PostWebMessageFromPage("liveinterativa-close-after-update"));
            Assert.Equal(0, Run.Ended(exit));
            Assert.Empty(Run.Windows());
        }
    }

    [Fact]
    public void WidgetSettingsFromAnOverlayTakeTheMainWindowToTheWidgets()
    {
        using (var central = new Central()) {
            var exit = Open(central, "/youtube/overlay/quiz", out var main, out var youtube);
            Run.On(main, () => main.Core.RequestNewWindow(central.Url("/overlay")));
            var overlay = Run.Loaded(central.Url("/overlay"));
            foreach (var window in new[] { main, youtube, overlay })
                Run.On(window, () => { window.TopMost = true; window.Core.PostWebMessageFromPage("liveinterativa-open-widget-settings"); });
            // All three windows were made TopMost before sending the message; only the /overlay
            // window loses it.
            Assert.True(Run.On(main, () => main.TopMost) && Run.On(youtube, () => youtube.TopMost));
            Assert.False(Run.On(overlay, () => overlay.TopMost));
            // Assert.Same shows the main window itself moves to the widgets section rather than a
            // new window opening.
            Assert.Same(main, Run.Loaded(central.Url("/central-tiktok#widgets-section")));
            Assert.Equal(0, Run.Closed(main, exit));
        }
    }

    [Fact]
    public void OnlyLocalOverlayAddressesGoToTheBrowser()
    {
        using (var central = new Central()) {
            var exit = OpenMain(central, out var main);
            // The outside address and the local non-overlay address are turned away without an
            // exception; only the local overlay address reaches Process.Start.
            Run.On(main, () => main.Core.PostWebMessageFromPage("liveinterativa-open-browser:https://example.com/overlay"));
            Run.On(main, () => main.Core.PostWebMessageFromPage("liveinterativa-open-browser:" + central.Url("/central")));
            // Mono cannot shell-execute a URL: reaching Process.Start shows as Win32Exception.
            Assert.Throws<Win32Exception>(() => Run.On(main, () => main.Core.PostWebMessageFromPage("liveinterativa-open-browser:" + central.Url("/overlay"))));
            Assert.Equal(0, Run.Closed(main, exit));
        }
    }

    [Fact]
    public void LinksLeaveTheWindowAndPopupsOpenAsOverlays()
    {
        using (var central = new Central()) {
            var exit = Open(central, "/jogo", out var main, out var popup);
            Assert.Equal("/jogo • Live Interativa", popup.Text);
            // An ftp address is dropped quietly, an http one ends in Process.Start, and neither
            // changes the main window's Source.
            Run.On(main, () => main.Core.Navigate("ftp://example.com/"));
            Assert.Throws<Win32Exception>(() => Run.On(main, () => main.Core.Navigate("http://example.com/")));
            Assert.Equal(central.Url("/central"), Run.On(main, () => main.Core.Source));
            // A popup for about:blank still opens as a window; navigating it to mailto closes it,
            // which Wait sees as it leaving Windows().
            Run.On(main, () => main.Core.RequestNewWindow("about:blank"));
            var blank = Run.Loaded("about:blank");
            Run.On(blank, () => blank.Core.Navigate("mailto:someone@example.com"));
            Run.Wait(() => !Run.Windows().Contains(blank));
            Assert.Equal(0, Run.Closed(main, exit));
        }
    }

    [Fact]
    public void ClosingTheMainWindowClosesEveryOverlay()
    {
        using (var central = new Central()) {
            var exit = Open(central, "/ranking", out var main, out var overlay);
            // Closing just the main window ends Main and leaves no overlay behind.
            Assert.Equal(0, Run.Closed(main, exit));
            Assert.Empty(Run.Windows());
        }
    }
}

public class RuleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the origin is set again before every rule
    /// check.
    /// </summary>
    public RuleTests() { Program.Origin = new Uri("http://127.0.0.1:5000"); }

    [Fact]
    public void IsLocalNeedsTheOriginsSchemeHostAndPortWithoutUserInfo()
    {
        Assert.True(Program.IsLocal("http://127.0.0.1:5000/central?x=1"));
        // A query string is allowed, but any change of scheme, host spelling, port or user info
        // fails, and so does a relative or about: address.
        foreach (var other in new[] { "https://127.0.0.1:5000/", "http://localhost:5000/", "http://127.0.0.1:5001/", "http://user@127.0.0.1:5000/", "/central", "about:blank" })
            Assert.False(Program.IsLocal(other), other);
    }

    [Fact]
    public void IsOverlayTakesExactPathsAndTheYoutubeTwitchPattern()
    {
        foreach (var path in new[] { "/overlay?id=1", "/jogo", "/ranking", "/opiniao", "/opinion", "/batalha", "/quiz-overlay", "/youtube/overlay/word", "/twitch/overlay/complete" })
            Assert.True(Program.IsOverlay("http://127.0.0.1:5000" + path), path);
        // Matching is exact and case-sensitive: a trailing slash, a capital, an extra or leading
        // segment, or another platform fails, and only some last segments after /youtube/overlay/
        // or /twitch/overlay/ count.
        foreach (var path in new[] { "/overlay/", "/Overlay", "/central-tiktok", "/youtube/overlay/chat", "/kick/overlay/quiz", "/youtube/overlay/quiz/x", "/x/twitch/overlay/quiz" })
            Assert.False(Program.IsOverlay("http://127.0.0.1:5000" + path), path);
        // The right path on another port fails, because the origin's port is part of the check.
        Assert.False(Program.IsOverlay("http://127.0.0.1:5001/overlay"));
    }
}
