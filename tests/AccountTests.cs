/*
 * Runs end-to-end account and sync scenarios against the shared relay server. Each test builds
 * libraries with Library.New or Relay.Devices and drives them through Authenticate, Capture,
 * Update, Remove and Sync. It then checks their State, Status and the errors thrown. Relay.Server
 * is one static server shared by all tests. The quota test lowers FreeQuota and restores it in
 * finally so that later tests see the default again.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IClippy.Tests;

public class AccountTests
{
    [Fact]
    public async Task AccountIsCreatedOnOneDeviceAndSignedIntoOnAnother()
    {
        _ = Relay.Server; string email = Relay.Email(); var steps = new List<string>();
        var first = Library.New();
        first.Capture("captured before signing in", null);
        // Passing true creates the account, and steps collects each progress message in order.
        await first.Authenticate(email, Relay.Password, true, steps.Add);
        await first.Sync();
        Assert.Equal(["Deriving your keys on this PC…", "Creating your account…", "Downloading your history…"], steps);
        // The clip captured before signing in was pushed by the first sync, so nothing is left
        // waiting.
        Assert.Empty(first.State.Pending);
        var second = Library.New();
        await second.Authenticate(email, Relay.Password, false, _ => { });
        await second.Sync();
        // The second device signs in only with email and password, yet ends up with the same user
        // id and pairing key, which it gets back from the server at sign-in.
        Assert.Equal((email, first.State.UserId, first.State.Pairing), (second.State.Email, second.State.UserId, second.State.Pairing));
        Assert.Equal("captured before signing in", second.State.Clips.Single().Text);
        first.Capture("arrives while signing out", null); await first.Sync();
        // The pull is started and sign-out happens before it is awaited. The check below shows
        // that the pull finishing afterwards does not bring back the email, token, key or any
        // clips.
        var pulling = second.Sync();
        second.SignOut();
        await pulling;
        Assert.Equal((null, null, null, 0), (second.State.Email, second.State.RefreshToken, second.State.Pairing, second.State.Clips.Count));
    }

    [Fact]
    public async Task EditsOnOneDeviceShowOnTheOtherAfterSync()
    {
        var (first, second, _) = await Relay.Devices();
        first.Capture("plans", null); first.Capture("pin code 2291", null); first.Capture("old note", null);
        var category = first.AddCategory("Work", true);
        first.Update(first.Live("plans") with { Title = "Plans", Pinned = true, CategoryID = category.Id }, false);
        // Turns the clip into a Vault item sealed with the library key, so the second device can
        // read it only through its own copy of that key.
        first.Update(Wire.Lock(first.Live("pin code 2291"), first.State.Pairing!.Key), false);
        first.Remove(first.Live("old note"), false);
        int progress = 0; first.SyncProgressChanged += () => progress++;
        await first.Sync();
        Assert.Equal("Synced", first.Status);
        // One sync raises SyncProgressChanged at least twice.
        Assert.True(progress >= 2);
        await second.Sync();
        var plans = second.Live("plans");
        Assert.Equal(("Plans", true, "Work"), (plans.Title, plans.Pinned, second.Categories.Single(c => c.Id == plans.CategoryID).Text));
        var vault = second.State.Clips.Single(c => c.IsVault);
        Assert.Equal("pin code 2291", Wire.Unlock(vault, second.State.Pairing!.Key).Text);
        // The removal arrives as a Deleted record, and no clip keeps the text "old note".
        Assert.Contains(second.State.Clips, c => c.Deleted);
        Assert.DoesNotContain(second.State.Clips, c => c.Text == "old note");
        // Pausing on the receiving side stops new items from being pulled and changes the status
        // text.
        second.State.Preferences.Paused = true;
        first.Capture("while paused", null); await first.Sync();
        await second.Sync();
        Assert.Equal("Capture & sync paused", second.Status);
        Assert.DoesNotContain(second.State.Clips, c => c.Text == "while paused");
    }

    [Fact]
    public async Task ConflictingEditIsPreservedAndTheNewerOneShown()
    {
        var (first, second, _) = await Relay.Devices();
        first.Capture("shared draft", null); await first.Sync(); await second.Sync();
        // Both devices edit the same synced revision. The first pushes first and wins, and the
        // second's push is then refused because its base no longer matches.
        first.Update(first.Live("shared draft") with { Title = "First's title" }, false);
        second.Update(second.Live("shared draft") with { Title = "Second's title" }, false);
        await first.Sync(); await second.Sync();
        // The losing edit is kept in PreservedConflicts, the live clip shows the winner, and the
        // refused change no longer waits in Pending.
        Assert.Equal("Second's title", second.State.PreservedConflicts.Single().Clip.Title);
        Assert.Equal("First's title", second.Live("shared draft").Title);
        Assert.Contains("1 conflicting edit", second.Status);
        Assert.Empty(second.State.Pending);
    }

    [Fact]
    public async Task AccountRulesRefuseShortPasswordsTakenAddressesAndWrongPasswords()
    {
        _ = Relay.Server; string email = Relay.Email(); var store = Library.New();
        // A password under 10 characters is refused with ArgumentException, which is not a
        // RelayFailure.
        var shortPassword = await Assert.ThrowsAsync<ArgumentException>(() => store.Authenticate(email, "short", true, _ => { }));
        Assert.Contains("at least 10 characters", shortPassword.Message);
        await store.Authenticate(email, Relay.Password, true, _ => { });
        // A second account with the same email gets 409 Conflict from the server.
        var taken = await Assert.ThrowsAsync<RelayFailure>(() => Library.New().Authenticate(email, Relay.Password, true, _ => { }));
        Assert.Equal(HttpStatusCode.Conflict, taken.Status);
        var other = Library.New();
        var wrong = await Assert.ThrowsAsync<RelayFailure>(() => other.Authenticate(email, "wrong password here", false, _ => { }));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
        // A failed sign-in leaves no pairing key behind.
        Assert.Null(other.State.Pairing);
    }

    [Fact]
    public async Task RecoveryCodeConnectsTheLibraryAndAWrongOneIsRefused()
    {
        var (first, second, _) = await Relay.Devices();
        first.Capture("from the first device", null); await first.Sync();
        // The recovery code is built as base64 of the encoded pairing.
        string code = Convert.ToBase64String(Encoding.UTF8.GetBytes(Wire.Encode(first.State.Pairing!)));
        second.Capture("only on the second", null);
        var kept = second.State.Clips.ToList();
        // A random key cannot open the library, so Connect throws and the second device's clips
        // stay exactly as they were.
        var refused = await Assert.ThrowsAnyAsync<CryptographicException>(() => second.Connect(new Pairing(Wire.RandomKey())));
        Assert.Contains("Your library is preserved", refused.Message);
        Assert.Equal(kept, second.State.Clips);
        // With the right code, the clip that existed only on the second device is gone, only the
        // library's clip remains, and the sync cursor matches the first device's.
        await second.Connect(Wire.Decode<Pairing>(Encoding.UTF8.GetString(Convert.FromBase64String(code))));
        Assert.Equal(["from the first device"], second.State.Clips.Select(c => c.Text));
        Assert.Equal(first.State.Cursor, second.State.Cursor);
    }

    [Fact]
    public async Task PlanShowsUsageAndStaysUnpaidAfterCheckout()
    {
        var (first, _, email) = await Relay.Devices();
        first.Capture("some synced text", null); await first.Sync();
        var plan = await first.ReadPlan("");
        // A new account is Free with a 200 MiB quota, and one small clip is far from the
        // near-limit mark.
        Assert.Equal((false, 200L * 1024 * 1024, false), (plan.GetProperty("pro").GetBoolean(), plan.GetProperty("quotaBytes").GetInt64(), plan.GetProperty("storageNearLimit").GetBoolean()));
        Assert.True(first.State.PlanUsedBytes > 0);
        string url = await first.StartCheckout("", "year");
        using var http = new HttpClient();
        Assert.Contains("takes no payment", await http.GetStringAsync(url));
        Assert.False((await first.ReadPlan("")).GetProperty("pro").GetBoolean());
        // Without a refresh token, the plan cannot be read silently and an empty password makes
        // ReadPlan throw. Reading with the real password works again and restores silent reading.
        first.State.RefreshToken = null;
        Assert.False(first.CanReadPlanSilently);
        await Assert.ThrowsAsync<InvalidOperationException>(() => first.ReadPlan(""));
        // The only way to reach Pro here, and it raises the quota to 5 GiB.
        Relay.Server.MakePro(email);
        Assert.Equal(5L * 1024 * 1024 * 1024, (await first.ReadPlan(Relay.Password)).GetProperty("quotaBytes").GetInt64());
        Assert.True(first.CanReadPlanSilently);
    }

    [Fact]
    public async Task PushPastTheQuotaIsRefusedAndKeptForLater()
    {
        var (first, _, _) = await Relay.Devices();
        await first.ReadPlan("");
        // A 5000-character clip is over a 4000-byte quota, so its push is refused with 413.
        Relay.Server.FreeQuota = 4000;
        try
        {
            first.Capture(new string('x', 5000), null);
            await first.Sync();
            Assert.Equal("Sync storage is full. Remove large clips or upgrade for more space.", first.Status);
            // The refused clip stays pending, and its server message becomes the status.
            Assert.Single(first.State.Pending);
            var plan = await first.ReadPlan("");
            // Nothing was stored by the refused push, so usage stays under 4000 and storageAtLimit
            // is false.
            Assert.False(plan.GetProperty("storageAtLimit").GetBoolean());
            await first.ReadPlan("");
            first.Capture("captured after the plan was read again", null);
            // Local capture still works after the refusal, leaving two live clips.
            Assert.Equal(2, first.State.Clips.Count(c => !c.Deleted));
        }
        finally { Relay.Server.FreeQuota = 200L * 1024 * 1024; }
    }

    [Fact]
    public async Task DeletingTheAccountNeedsThePasswordRevokesItsFilesAndForgetsIt()
    {
        var (first, second, email) = await Relay.Devices();
        string file = Path.Combine(Library.Folder(), "note.txt"); File.WriteAllText(file, "file contents");
        var client = new FileTransferClient(first, journalDirectory: Library.Folder());
        await client.Upload(file, new Progress<double>(), CancellationToken.None);
        // A wrong password makes the server refuse before anything is removed, so the uploaded
        // file is still listed.
        await Assert.ThrowsAsync<RelayFailure>(() => first.DeleteAccount("not my password"));
        Assert.Single(await client.List(CancellationToken.None));
        var deleted = await first.DeleteAccount(Relay.Password);
        Assert.Contains("deleted", deleted);
        Assert.Equal(deleted, first.Status);
        Assert.Null(first.State.Email);
        // The delete also dropped every token of the account, so the second device cannot list
        // files, and its refresh token is cleared afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new FileTransferClient(second).List(CancellationToken.None));
        Assert.Null(second.State.RefreshToken);
        // The account is gone, so signing in with the same email and password fails.
        await Assert.ThrowsAsync<RelayFailure>(() => Library.New().Authenticate(email, Relay.Password, false, _ => { }));
    }
}
