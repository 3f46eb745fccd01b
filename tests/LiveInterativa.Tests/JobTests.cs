using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    static Label Status(LiveWindow window) { return window.Controls.OfType<Label>().Single(); }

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
        var exit = Run.Start(page);
        var main = Run.Loaded(page);
        Assert.Equal("Live Interativa 1.5", main.Text);
        Assert.False(Run.On(main, () => Status(main).Visible));
        central.Dispose();
        Run.On(main, () => main.Core.Navigate(page));
        Assert.StartsWith("A Central está indisponível.", Run.Wait(() => Run.On(main, () => Status(main).Visible ? Status(main).Text : null)));
        Run.On(main, main.Close);
        Assert.Equal(0, Run.Ended(exit));
    }

    [Fact]
    public void OverlayOpensTitledAfterItsPage()
    {
        using (var central = new Central()) {
            var exit = Run.Start(central.Url("/twitch/overlay/timer"), "--overlay");
            var overlay = Run.Loaded(central.Url("/twitch/overlay/timer"));
            Assert.Equal("/twitch/overlay/timer • Live Interativa", overlay.Text);
            Run.On(overlay, overlay.Close);
            Assert.Equal(0, Run.Ended(exit));
        }
    }
}
