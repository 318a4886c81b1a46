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
