using System.IO.Compression;
using System.Reflection;

namespace IClippy.Tests;

public class LibraryTests
{
    [Fact]
    public void CaptureKeepsTextLinksAndImagesAndQueuesThemForSync()
    {
        var store = Library.New(); int changes = 0; store.Changed += () => changes++;
        store.Capture("meeting notes", null);
        store.Capture("https://example.com/page", null);
        store.CaptureEncoded("Copied image", "iVBORw0KGgo=");
        store.Capture("   ", null);
        Assert.Equal(["Text", "Link", "Image"], store.State.Clips.Select(c => c.Kind));
        Assert.Equal(store.State.Clips.Select(c => c.Id), store.State.Pending.Select(m => m.Id));
        Assert.Equal(3, changes);
        Assert.Contains("Sign in through Settings", store.Status);
    }

    [Fact]
    public void CredentialGoesToTheVaultAndCanBeMovedBack()
    {
        var store = Library.WithVault();
        store.Capture(Library.GitHubToken, null);
        var routed = store.State.Clips.Single();
        Assert.True(routed.IsVault);
        Assert.DoesNotContain("ghp_", routed.Text);
        store.ExpireNotice();
        Assert.Equal(new { Protected = true, Reason = "provider key" }, new { store.Notice!.Protected, store.Notice.Reason });
        store.UndoCredentialRouting();
        Assert.Null(store.Notice);
        Assert.False(store.Live(Library.GitHubToken).IsVault);
    }

    [Fact]
    public void WithoutAVaultACredentialStaysInHistoryAndTheNoticeIsNotProtected()
    {
        var store = Library.New();
        store.Capture(Library.GitHubToken, null);
        Assert.False(store.Notice!.Protected);
        Assert.False(store.Live(Library.GitHubToken).IsVault);
        store.State.Preferences.CredentialDetection = false;
        store.Capture("sk_live_abcdefghijklmnopqrstuvwx", null);
        Assert.Null(store.Notice);
    }

    [Fact]
    public void HistoryScanMovesFlaggedItemsToTheVault()
    {
        var store = Library.WithVault();
        store.State.Preferences.CredentialDetection = false;
        store.Capture("API_TOKEN=q8Zr2LmX0pTe", "Terminal");
        store.Capture("lunch at noon", null);
        var findings = store.ScanHistoryForCredentials();
        Assert.Equal(("credential assignment", "Terminal"), (findings.Single().Reason, findings.Single().Source));
        Assert.Equal(1, store.MoveFlaggedToVault(findings.Select(f => f.Id)));
        Assert.Empty(store.ScanHistoryForCredentials());
        Assert.Throws<InvalidOperationException>(() => Library.New().MoveFlaggedToVault(["x"]));
    }

    [Fact]
    public void VaultItemsAreSealedUnlockedWithTheKeyAndMovedOut()
    {
        var store = Library.WithVault(); string key = store.State.Pairing!.Key;
        store.Capture("door code 4411", null);
        var clip = store.Live("door code 4411") with { Title = "Door" };
        var locked = Wire.Lock(clip, key);
        Assert.True(locked.IsVault);
        Assert.Null(locked.Title);
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Wire.Unlock(locked, Wire.RandomKey()));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Wire.Unlock(locked, null));
        store.Update(locked, false);
        var unlocked = Wire.Unlock(store.State.Clips.Single(), key);
        Assert.Equal(("door code 4411", "Door", true), (unlocked.Text, unlocked.Title, unlocked.IsVault));
        store.MoveOut(unlocked);
        Assert.Equal(("Door", false), (store.Live("door code 4411").Title, store.Live("door code 4411").IsVault));
    }

    [Fact]
    public void CategoriesAndTheKeepToggleDecideWhatIsRemovedWhenFull()
    {
        var store = Library.New();
        var kept = store.AddCategory("Recipes", true);
        var rolling = store.AddCategory("Scratch", true);
        Assert.Throws<ArgumentException>(() => store.AddCategory(" recipes ", true));
        store.Update(rolling with { KeepForever = rolling.KeepForever == false }, false);
        Assert.Equal(["Recipes", "Scratch"], store.Categories.Select(c => c.Text));
        foreach (var (text, category) in new[] { ("soup", kept.Id), ("old scratch", rolling.Id), ("old history", null), ("pinned", null), ("new scratch", rolling.Id) })
        {
            store.Capture(text, null);
            var clip = store.Live(text);
            store.Update(clip with { CategoryID = category, Pinned = text == "pinned", Created = store.State.Clips.Count }, false);
        }
        store.State.PlanQuotaBytes = store.State.Clips.Where(c => !c.Deleted).Sum(c => c.Text.Length) - 15;
        store.Capture("newest", null);
        Assert.Equal(["Recipes", "Scratch", "soup", "pinned", "new scratch", "newest"], store.State.Clips.Where(c => !c.Deleted).Select(c => c.Text));
        Assert.Contains(store.State.Pending, m => m.Clip.Deleted);
    }

    [Fact]
    public void PinRenameMoveAndDeleteAreQueuedAsMutations()
    {
        var store = Library.New();
        var category = store.AddCategory("Work", true);
        store.Capture("draft", null);
        store.State.Pending.Clear(); store.State.Revisions[store.Live("draft").Id] = 7;
        store.Update(store.Live("draft") with { Pinned = true, Title = "Draft", CategoryID = category.Id, Modified = Wire.Now }, false);
        var change = store.State.Pending.Single();
        Assert.Equal((true, "Draft", category.Id, 7L), (change.Clip.Pinned, change.Clip.Title, change.Clip.CategoryID, change.Base));
        var id = change.Id;
        store.Remove(store.Live("draft"), false);
        var tombstone = store.State.Pending.Single();
        Assert.Equal((id, true, ""), (tombstone.Id, tombstone.Clip.Deleted, tombstone.Clip.Text));
        store.Update(new Clip { Text = "from another device" }, true);
        Assert.Single(store.State.Pending);
    }

    [Fact]
    public void LibraryIsSavedEncryptedAndReloaded()
    {
        string folder = Library.Folder();
        var store = new LibraryStore(folder);
        store.Capture("keep me", null);
        store.State.Preferences.Paused = true; store.Save();
        Assert.DoesNotContain("keep me", File.ReadAllText(Path.Combine(folder, "library.enc")));
        var reloaded = new LibraryStore(folder);
        Assert.Equal("keep me", reloaded.State.Clips.Single().Text);
        Assert.True(reloaded.State.Preferences.Paused);
        Assert.Equal(store.State.DeviceID, reloaded.State.DeviceID);
        File.WriteAllText(Path.Combine(folder, "library.enc"), "damaged");
        var damaged = new LibraryStore(folder);
        Assert.Empty(damaged.State.Clips);
        Assert.Contains("preserved", damaged.Status);
        Assert.Single(Directory.GetFiles(folder, "library.enc.unreadable-*"));
    }

    [Fact]
    public void InstallerEmbedsTheAppAsItsPayload()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "iClippy.sln"))) root = Path.GetDirectoryName(root)!;
        var setup = Assembly.LoadFile(Directory.GetFiles(Path.Combine(root, "src", "iClippy.Setup", "bin"), "iClippySetup.exe", SearchOption.AllDirectories).First());
        using var archive = new ZipArchive(setup.GetManifestResourceStream("iClippy.Payload.zip")!);
        Assert.Contains(archive.Entries, e => e.FullName == "iClippy.exe");
        Assert.Contains(archive.Entries, e => e.FullName == "iClippy.exe.config");
    }
}
