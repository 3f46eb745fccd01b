using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Program's statics (Origin, Context) and its message loop are one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Serves every path as a page titled after that path, on 127.0.0.1 at a port of its own.
sealed class Central : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    internal Central() { listener.Start(); Serve(); }
    internal string Url(string path) { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + path; }
    async void Serve()
    {
        try {
            while (true) using (var client = await listener.AcceptTcpClientAsync()) {
                var stream = client.GetStream(); var reader = new StreamReader(stream);
                var path = reader.ReadLine().Split(' ')[1];
                while (reader.ReadLine() != "") { }
                var answer = Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/html\r\n\r\n<title>" + path + "</title>");
                await stream.WriteAsync(answer, 0, answer.Length);
            }
        }
        catch (ObjectDisposedException) { }
    }
    public void Dispose() { listener.Stop(); }
}

static class Run
{
    internal static int Main(params string[] args) { return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
    // Every Main that opens windows runs on this one thread: Mono's WindowsFormsSynchronizationContext posts to a
    // control made on the first thread that had one, so awaits on any other UI thread never resume.
    static readonly BlockingCollection<Action> loop = new BlockingCollection<Action>();
    static Run()
    {
        var thread = new Thread(() => { foreach (var job in loop.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    // The task ends with Main's exit code.
    internal static Task<int> Start(params string[] args)
    {
        var exit = new TaskCompletionSource<int>();
        loop.Add(() => exit.SetResult(Main(args)));
        return exit.Task;
    }
    internal static T Wait<T>(Func<T> value)
    {
        for (var tries = 0; tries < 200; tries++, Thread.Sleep(100)) {
            try { var found = value(); if (!Equals(found, default(T))) return found; } catch (InvalidOperationException) { }
        }
        throw new TimeoutException("open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
    }
    internal static int Ended(Task<int> exit) { Assert.True(exit.Wait(20000)); return exit.Result; }
    internal static int Closed(Form window, Task<int> exit) { On(window, window.Close); return Ended(exit); }
    internal static LiveWindow[] Windows() { return Application.OpenForms.OfType<LiveWindow>().ToArray(); }
    // On the window's thread; Mono's Invoke wraps what the action throws.
    internal static T On<T>(Control control, Func<T> action) { try { return (T)control.Invoke(action); } catch (TargetInvocationException error) { throw error.InnerException; } }
    internal static void On(Control control, Action action) { On(control, () => { action(); return 0; }); }
    // The window that opens for address once its page has loaded.
    internal static LiveWindow Loaded(string address) { return Wait(() => Windows().FirstOrDefault(w => On(w, () => w.Core != null && w.Core.Source == address))); }
}
