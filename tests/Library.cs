[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IClippy.Tests;

/// <summary>A library in its own folder, standing for one device.</summary>
static class Library
{
    public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "iclippy-tests", Guid.NewGuid().ToString())).FullName;
    public static LibraryStore New() => new(Folder());
    public static LibraryStore WithVault() { var store = New(); store.State.Pairing = new Pairing(Wire.RandomKey()); return store; }
    public static Clip Live(this LibraryStore store, string text) => store.State.Clips.Single(c => !c.Deleted && c.Text == text);
    public const string GitHubToken = "ghp_abcdefghijklmnopqrstuvwxyz0123456789";
}

/// <summary>The stub server in this test process, on a free loopback port, with the app pointed at it.</summary>
static class Relay
{
    public static readonly StubServer Server = Start();
    static StubServer Start()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var server = new StubServer(port);
        Environment.SetEnvironmentVariable("ICLIPPY_SERVER", server.Address);
        return server;
    }

    public const string Password = "correct horse battery";
    public static string Email() => Guid.NewGuid().ToString("N")[..8] + "@example.com";

    /// <summary>Two devices on one new account, both synced.</summary>
    public static async Task<(LibraryStore First, LibraryStore Second, string Email)> Devices()
    {
        _ = Server; string email = Email();
        var first = Library.New(); await first.Authenticate(email, Password, true, _ => { }); await first.Sync();
        var second = Library.New(); await second.Authenticate(email, Password, false, _ => { }); await second.Sync();
        return (first, second, email);
    }
}

/// <summary>The app's windows on one thread of their own, as in the app, their messages pumped as its message loop does.</summary>
static class Ui
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = [];
    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var test in work.GetConsumingEnumerable()) test();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }

    public static void On(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { test(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public static void Pump(Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < until; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    /// <summary>Raises a window's own event handler, as Windows does with its message.</summary>
    public static void Raise(Control window, string method, EventArgs e) =>
        typeof(Form).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(window, [e]);

    /// <summary>A tray window whose library is in its own folder, with these items in it.</summary>
    public static TrayWindow Tray(params string[] history)
    {
        string data = Library.Folder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var library = new LibraryStore(Path.Combine(data, "iClippy"));
        for (int i = 0; i < history.Length; i++) { library.Capture(history[i], null); library.Update(library.Live(history[i]) with { Created = i + 1 }, false); }
        return new TrayWindow();
    }
}
