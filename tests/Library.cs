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
