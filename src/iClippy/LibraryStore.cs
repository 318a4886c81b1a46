/*
 * Keeps this PC's clipboard library in LibraryState, saved with DPAPI under the current Windows
 * user, and syncs it with the account's relay server over JSON HTTP. Each local edit replaces the
 * clip in State.Clips and queues a Mutation in Pending, keyed by clip id and carrying the last
 * known server revision. Commit then saves and raises Changed. Authenticate derives a verifier and
 * a wrapping key from the password, creates or unwraps the library key, stores the refresh token
 * and Pairing, and starts Sync. Sync runs at most one Exchange at a time: it pushes Pending, keeps
 * refused pushes as PreservedConflicts, then pages remote records after Cursor and merges the
 * newer ones.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IClippy;

/// <summary>
/// The whole persisted state, encoded as one document by Wire; SignOut replaces it wholesale, which
/// Exchange detects by comparing references.
/// </summary>
internal sealed class LibraryState
{
    public Pairing? Pairing { get; set; }
    public string? Email { get; set; }
    public string? UserId { get; set; }
    public string? RefreshToken { get; set; }
    /// <summary>
    /// Zero until the plan has been read; Quota then falls back to the built-in limits.
    /// </summary>
    public long PlanQuotaBytes { get; set; }
    public long PlanUsedBytes { get; set; }
    /// <summary>
    /// Set when the server quota dropped below the last known one; while it is set, Trim removes
    /// nothing.
    /// </summary>
    public bool QuotaReduced { get; set; }
    /// <summary>
    /// Generated once; SignOut carries it over so the device keeps its id across accounts.
    /// </summary>
    public string DeviceID { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Highest server sequence merged so far; the next page is requested after it.
    /// </summary>
    public long Cursor { get; set; }
    public List<Clip> Clips { get; set; } = [];
    public List<Mutation> Pending { get; set; } = [];
    /// <summary>
    /// Local changes the server refused, or that a newer remote version overtook; they are kept
    /// here and not sent again.
    /// </summary>
    public List<Mutation> PreservedConflicts { get; set; } = [];
    /// <summary>
    /// Last server sequence per clip id, sent as the base of each push and used to skip remote
    /// records that are not newer.
    /// </summary>
    public Dictionary<string, long> Revisions { get; set; } = [];
    public Preferences Preferences { get; set; } = new();
}

/// <summary>
/// Carries the HTTP status so callers can filter 401 and 409 with when clauses.
/// </summary>
internal sealed class RelayFailure(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>
/// The library on this PC: kept in LibraryState, encrypted with DPAPI,
/// captured into, edited, and synced through the account's encrypted relay.
/// Every local change is queued as a Mutation for the next Sync.
/// </summary>
internal sealed class LibraryStore
{
    /// <summary>
    /// Shared by all calls so connections are reused; each request times out after 60 seconds.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// An environment variable overrides the base address; trailing slashes are trimmed because
    /// every path starts with '/'.
    /// </summary>
    static string Server => Environment.GetEnvironmentVariable("ICLIPPY_SERVER")?.TrimEnd('/') ?? "https://clipboard-app.example";
    /// <summary>
    /// Used only while the plan quota is unknown: 200 MiB (209,715,200 bytes) free, 5 GiB for Pro.
    /// </summary>
    const long FreeQuota = 200L * 1024 * 1024, ProQuota = 5L * 1024 * 1024 * 1024;
    readonly string file;
    /// <summary>
    /// access is the cached bearer token, valid until accessExpires; syncing is the current
    /// Exchange, so concurrent Sync calls share one task.
    /// </summary>
    string? access; DateTime accessExpires; Task? syncing;

    public LibraryState State { get; private set; } = new();
    public event Action? Changed, SyncProgressChanged;
    public string Status { get; private set; } = "";
    public CredentialNotice? Notice { get; private set; }
    public Func<bool> IsPro { get; set; } = () => false;
    /// <summary>
    /// A refresh token means an access token can be obtained without asking for the password.
    /// </summary>
    public bool CanReadPlanSilently => State.RefreshToken is not null;
    public IEnumerable<Clip> Categories => State.Clips.Where(c => c.RecordType == "category" && !c.Deleted).OrderBy(c => c.Created);

    public LibraryStore(string? folder = null)
    {
        file = Path.Combine(folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iClippy"), "library.enc");
        // Decryption uses CurrentUser scope, so only the same Windows user can read the file; a
        // failure to read, decrypt or decode lands in the catch.
        try { if (File.Exists(file)) State = Wire.Decode<LibraryState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))); }
        catch
        {
            // Copies the file aside under a distinct tick-stamped name; State stays empty, and the
            // next Save overwrites library.enc with it.
            File.Copy(file, file + ".unreadable-" + DateTime.UtcNow.Ticks);
            Status = "Could not open the saved library. The encrypted file is preserved beside it.";
        }
        // Left unchanged when loading failed, so the error message stays visible.
        if (Status == "") Status = Idle;
    }

    /// <summary>
    /// For example, 3 queued mutations give "3 change(s) waiting to sync".
    /// </summary>
    string Idle => State.Pairing is null ? "Saved on this PC. Sign in through Settings to sync your devices."
        : State.Pending.Count > 0 ? $"{State.Pending.Count} change(s) waiting to sync" : "Synced";

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writes a .new file and then moves it over the original, so a failed write leaves the
        // previous library intact rather than a truncated one.
        var temp = file + ".new";
        File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(Wire.Encode(State)), null, DataProtectionScope.CurrentUser));
        File.Move(temp, file, true);
    }

    void Commit(string status)
    {
        // Each change is saved before listeners are notified.
        Save(); Status = status; Changed?.Invoke();
    }

    // ---- History -----------------------------------------------------------

    public void Capture(string text, string? source)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Only absolute http or https URIs count as links; the trimmed text is used for the test,
        // but the clip keeps the original text.
        bool link = Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        Clip clip = new() { Text = text, Kind = link ? "Link" : "Text", Source = source ?? "Clipboard", DeviceName = Environment.MachineName };
        // Each capture clears the previous notice, even when the new text is not flagged.
        Notice = null;
        if (State.Preferences.CredentialDetection && CredentialDetector.Match(text) is { } reason)
        {
            Notice = new(clip.Id, CredentialDetector.Label(reason), State.Pairing is not null, Wire.Now + 120);
            // When paired, flagged text is locked with the library key before it is stored;
            // unpaired, it stays readable and only the notice is raised.
            if (State.Pairing is { } pairing) clip = Wire.Lock(clip, pairing.Key);
        }
        Add(clip);
    }

    public void CaptureEncoded(string title, string base64Png) =>
        Add(new Clip { Title = title, Image = base64Png, Kind = "Image", Source = "Clipboard", DeviceName = Environment.MachineName });

    void Add(Clip clip)
    {
        State.Clips.Add(clip); Queue(clip);
        // Trim runs after adding, so the new clip counts toward the quota; older unprotected items
        // are removed first.
        Trim();
        Commit(Idle);
    }

    void Queue(Clip clip)
    {
        // Keeps only the latest mutation per clip; its base is the revision known when it was
        // queued.
        State.Pending.RemoveAll(m => m.Id == clip.Id);
        State.Pending.Add(new(clip.Id, clip, State.Revisions.GetValueOrDefault(clip.Id)));
    }

    /// <summary>
    /// The server's plan quota wins; otherwise the Pro or Free built-in limit applies.
    /// </summary>
    long Quota => State.PlanQuotaBytes > 0 ? State.PlanQuotaBytes : IsPro() ? ProQuota : FreeQuota;
    /// <summary>
    /// An estimate: UTF-8 bytes of the text plus the character counts of the base64 image and the
    /// title.
    /// </summary>
    static long Size(Clip c) => Encoding.UTF8.GetByteCount(c.Text) + (c.Image?.Length ?? 0) + (c.Title?.Length ?? 0);

    /// <summary>When the library is full, removes the oldest items that no pin, Vault or kept category holds. After a plan's storage was reduced, nothing is removed.</summary>
    void Trim()
    {
        if (State.QuotaReduced) return;
        // KeepForever != false also counts categories where the flag is null as kept.
        var kept = Categories.Where(c => c.KeepForever != false).Select(c => c.Id).ToHashSet();
        long used = State.Clips.Where(c => !c.Deleted).Sum(Size);
        // Candidates go oldest first, excluding pinned, Vault and record items and items in kept
        // categories. For example, with a quota of 100, usage of 130 and oldest sizes 20 and 15,
        // both are tombstoned and usage falls to 95.
        foreach (var oldest in State.Clips.Where(c => !c.Deleted && !c.Pinned && !c.IsVault && c.RecordType is null && (c.CategoryID is null || !kept.Contains(c.CategoryID))).OrderBy(c => c.Created).ToArray())
        {
            if (used <= Quota) break;
            used -= Size(oldest);
            // The tombstone replaces the clip in place and is queued, so the deletion syncs to
            // other devices.
            var tombstone = Tombstone(oldest); Replace(tombstone); Queue(tombstone);
        }
    }

    /// <summary>
    /// Keeps only id, creation time, Vault flag and record type; content is dropped.
    /// </summary>
    static Clip Tombstone(Clip clip) => new() { Id = clip.Id, Created = clip.Created, Deleted = true, IsVault = clip.IsVault, RecordType = clip.RecordType };

    void Replace(Clip clip)
    {
        int index = State.Clips.FindIndex(c => c.Id == clip.Id);
        // Unknown ids are appended, which is how new remote records enter the library.
        if (index >= 0) State.Clips[index] = clip; else State.Clips.Add(clip);
    }

    /// <summary>Applies a change to one item; a local change (remote false) is queued for sync.</summary>
    public void Update(Clip clip, bool remote)
    {
        Replace(clip);
        if (!remote) Queue(clip);
        Commit(Idle);
    }

    public void Remove(Clip clip, bool remote) => Update(Tombstone(clip), remote);

    public Clip AddCategory(string name, bool keepForever)
    {
        name = name.Trim();
        // The name must be 1 to 40 characters after trimming, and duplicates are checked
        // case-insensitively among live categories.
        if (name.Length is < 1 or > 40) throw new ArgumentException("Use a category name of 1–40 characters.");
        if (Categories.Any(c => c.Text.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException($"There is already a category named {name}.");
        Clip category = new() { Text = name, RecordType = "category", KeepForever = keepForever };
        Update(category, false);
        return category;
    }

    /// <summary>Copies only what is still live in the library as it was drawn: a card whose item was deleted, or moved into or out of the Vault since, is not copied.</summary>
    public bool BlockCopy(Clip clip)
    {
        // Compares the card's copy with the version stored now.
        var stored = State.Clips.Find(c => c.Id == clip.Id);
        string? reason = stored is null || stored.Deleted ? "This item was deleted. Nothing was copied."
            : stored.IsVault != clip.IsVault ? (stored.IsVault ? "This item moved to your Vault. Unlock Vault to copy it." : "This item moved out of your Vault. Copy it from history.")
            : null;
        if (reason is not null) { Status = reason; Changed?.Invoke(); }
        return reason is not null;
    }

    // ---- Vault -------------------------------------------------------------

    public void MoveOut(Clip clip) => Update(clip with { IsVault = false, Modified = Wire.Now }, false);

    public void ExpireNotice() { if (Notice is { } notice && notice.Expires < Wire.Now) Notice = null; }
    public void DismissNotice() => Notice = null;

    /// <summary>Puts the item the last notice routed to the Vault back into ordinary history.</summary>
    public void UndoCredentialRouting()
    {
        // Only a notice whose item was routed to the Vault can be undone; the notice is cleared
        // before the lookup, so a failed undo cannot be retried.
        if (Notice is not { Protected: true } notice) return;
        Notice = null;
        var stored = State.Clips.Find(c => c.Id == notice.Id && c.IsVault && !c.Deleted) ?? throw new InvalidOperationException("That item is no longer in your Vault.");
        MoveOut(Wire.Unlock(stored, State.Pairing?.Key));
    }

    /// <summary>
    /// Scans live, text-only history items outside the Vault; the returned ids feed
    /// MoveFlaggedToVault.
    /// </summary>
    public List<(string Id, string Reason, string Source, double Created)> ScanHistoryForCredentials() =>
        State.Clips.Where(c => !c.Deleted && !c.IsVault && c.RecordType is null && c.Image is null)
            .Select(c => (c, reason: CredentialDetector.Match(c.Text))).Where(x => x.reason is not null)
            .Select(x => (x.c.Id, CredentialDetector.Label(x.reason!.Value), x.c.Source, x.c.Created)).ToList();

    public int MoveFlaggedToVault(IEnumerable<string> ids)
    {
        string key = State.Pairing?.Key ?? throw new InvalidOperationException("Sign in before using Vault");
        var wanted = ids.ToHashSet();
        var moving = State.Clips.Where(c => wanted.Contains(c.Id) && !c.Deleted && !c.IsVault).ToArray();
        // Each moved clip gets a new Modified time, is locked, replaced and queued; ids already
        // deleted or in the Vault are skipped and not counted.
        foreach (var clip in moving) { var locked = Wire.Lock(clip with { Modified = Wire.Now }, key); Replace(locked); Queue(locked); }
        Commit(Idle);
        return moving.Length;
    }

    // ---- Account and sync --------------------------------------------------

    /// <summary>Derives from the password what the server checks and the key that wraps the library key; the server sees neither the password nor that key.</summary>
    static (string Verifier, string Wrap) Derive(string email, string password)
    {
        // The salt is a fixed prefix plus the lowercased email, so one password yields the same
        // keys on every device for that account.
        using var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes("iClippy:" + email.Trim().ToLowerInvariant()), 100_000, HashAlgorithmName.SHA256);
        var bytes = pbkdf2.GetBytes(64);
        // The first 32 bytes become the verifier sent to the server; the last 32 stay on this PC
        // as the wrapping key.
        return (Convert.ToBase64String(bytes, 0, 32), Convert.ToBase64String(bytes, 32, 32));
    }

    static async Task<JsonElement> Call(string method, string path, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), Server + path);
        if (token is not null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = new StringContent(Wire.Encode(body), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        JsonElement json = default;
        // An empty body parses as an empty object; invalid JSON leaves an Undefined element, so
        // the generic message is used.
        try { json = JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone(); } catch (JsonException) { }
        // The server's "error" string is preferred when the body is an object that has one.
        if (!response.IsSuccessStatusCode)
            throw new RelayFailure(response.StatusCode, json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var error) ? error.GetString()! : $"The iClippy server answered {(int)response.StatusCode}. Try again.");
        return json;
    }

    public async Task Authenticate(string email, string password, bool create, Action<string> progress)
    {
        email = email.Trim();
        if (!email.Contains('@')) throw new ArgumentException("Enter the email address of your iClippy account.");
        if (create && password.Length < 10) throw new ArgumentException("A new password must be at least 10 characters.");
        progress("Deriving your keys on this PC…");
        // Runs the 100,000-iteration derivation off the calling thread.
        var (verifier, wrap) = await Task.Run(() => Derive(email, password));
        JsonElement account; string key;
        if (create)
        {
            progress("Creating your account…");
            // A new account gets a random library key, stored on the server only in wrapped form,
            // bound to the lowercased email.
            key = Wire.RandomKey();
            account = await Call("POST", "/api/accounts", new { email, verifier, wrappedKey = Wire.Seal(Encoding.UTF8.GetBytes(key), wrap, "library-key:" + email.ToLowerInvariant()) });
        }
        else
        {
            progress("Signing in…");
            account = await Call("POST", "/api/sessions", new { email, verifier });
            progress("Unlocking your library…");
            key = Encoding.UTF8.GetString(Wire.Open(account.GetProperty("wrappedKey").GetString()!, wrap, "library-key:" + email.ToLowerInvariant()));
        }
        State.Email = email; State.UserId = account.GetProperty("userId").GetString(); State.RefreshToken = account.GetProperty("refreshToken").GetString();
        // Resetting Cursor and Revisions makes the next Sync pull the whole library from the
        // start; the old cached access token is dropped.
        State.Pairing = new Pairing(key); State.Cursor = 0; State.Revisions.Clear(); access = null;
        Commit("Signed in. Your history is downloading in the background.");
        progress("Downloading your history…");
        // Not awaited, so Authenticate returns once the download has started.
        _ = Sync();
    }

    /// <summary>Forgets the account on this PC: its library stays in the account, not here.</summary>
    public void SignOut(string status = "Signed out. Your library stays in your account.")
    {
        // Only the device id and preferences survive; because State is replaced, a running
        // Exchange stops without committing.
        State = new LibraryState { DeviceID = State.DeviceID, Preferences = State.Preferences };
        access = null; Notice = null;
        Commit(status);
    }

    async Task<string> Access(bool refresh)
    {
        // The cached token is reused until 30 seconds before it expires.
        if (!refresh && access is not null && DateTime.UtcNow < accessExpires) return access;
        var token = State.RefreshToken ?? throw new InvalidOperationException("Sign in again through Settings.");
        try
        {
            var answer = await Call("POST", "/api/tokens", new { refreshToken = token });
            // For example, an expiresIn of 900 caches the token for 870 seconds.
            accessExpires = DateTime.UtcNow.AddSeconds(answer.GetProperty("expiresIn").GetDouble() - 30);
            return access = answer.GetProperty("accessToken").GetString()!;
        }
        catch (RelayFailure error) when (error.Status == HttpStatusCode.Unauthorized)
        {
            // Clears the refresh token only if it is still the one that was used, so a newer token
            // saved in the meantime is kept.
            if (State.RefreshToken == token) { State.RefreshToken = null; Save(); }
            throw;
        }
    }

    /// <summary>
    /// Lets the Files window fetch tokens only for the account it opened with.
    /// </summary>
    public Task<string> FileTransferAccess(string owner, bool refresh) =>
        owner == State.UserId ? Access(refresh) : throw new InvalidOperationException("The account changed. Reopen Files.");

    /// <summary>An access token, signing in again with the password where no session can be refreshed.</summary>
    async Task<string> Verified(string verification)
    {
        // Without a refresh token, the password is used to open a new session first.
        if (!CanReadPlanSilently)
        {
            if (State.Email is null || verification.Length == 0) throw new InvalidOperationException("Enter your Vault password to verify it's you.");
            var (verifier, _) = await Task.Run(() => Derive(State.Email, verification));
            State.RefreshToken = (await Call("POST", "/api/sessions", new { email = State.Email, verifier })).GetProperty("refreshToken").GetString();
            Save();
        }
        return await Access(false);
    }

    public async Task<JsonElement> ReadPlan(string verification)
    {
        var plan = await Call("GET", "/api/plan", token: await Verified(verification));
        long quota = plan.GetProperty("quotaBytes").GetInt64();
        // Set when the quota falls, and kept while the quota stays the same. A drop from 5 GiB to
        // 200 MiB sets it, a repeat of 200 MiB keeps it, and any other answer clears it.
        State.QuotaReduced = State.PlanQuotaBytes > quota || State.QuotaReduced && State.PlanQuotaBytes == quota;
        State.PlanQuotaBytes = quota; State.PlanUsedBytes = plan.GetProperty("usedBytes").GetInt64();
        Commit(State.QuotaReduced ? "Your plan's storage was reduced. Nothing was removed; remove large items to keep syncing." : Idle);
        return plan;
    }

    public async Task<string> StartCheckout(string verification, string term) =>
        (await Call("POST", "/api/checkout", new { term }, await Verified(verification))).GetProperty("url").GetString()!;

    public async Task<string> DeleteAccount(string password)
    {
        if (State.Email is null) throw new InvalidOperationException("This PC is not signed in.");
        var (verifier, _) = await Task.Run(() => Derive(State.Email, password));
        // The password is verified before anything is removed; file transfers are revoked before
        // the account is deleted.
        var token = await Access(true);
        await Call("POST", "/api/account/verify", new { verifier }, token);
        await FileTransferClient.RevokeAll(token);
        await Call("DELETE", "/api/account", new { verifier }, token);
        const string deleted = "Your account and encrypted library were deleted from the server. iClippy on this PC is signed out.";
        SignOut(deleted);
        return deleted;
    }

    /// <summary>Opens this account's library with the key of a recovery code, read again from the start. A key that does not open its records is refused, and this PC's library is kept.</summary>
    public async Task Connect(Pairing pairing)
    {
        if (State.UserId is null) throw new InvalidOperationException("Sign in to your account before connecting its library.");
        var token = await Access(false);
        var records = new List<(string Id, long Seq, Clip Clip)>();
        long cursor = 0;
        try
        {
            // Reads every page from sequence 0, opening each one with the candidate key; a key
            // that fails throws before State is touched.
            for (var page = await Page(token, pairing.Key, cursor); page.Length > 0; page = await Page(token, pairing.Key, cursor))
            { records.AddRange(page); cursor = page.Max(e => e.Seq); }
        }
        catch (CryptographicException) { throw new CryptographicException("This recovery code does not open your account's library. Your library is preserved."); }
        // Reached only after all pages opened: pending edits and conflicts on this PC are
        // discarded, and the library is replaced by the account's.
        State.Pairing = pairing; State.Pending.Clear(); State.PreservedConflicts.Clear(); State.Revisions.Clear();
        State.Clips = records.Select(r => r.Clip).ToList();
        foreach (var record in records) State.Revisions[record.Id] = record.Seq;
        State.Cursor = cursor;
        Commit("Connected. This PC now shows your account's library.");
    }

    /// <summary>The account's sealed records after a cursor, opened with a library key.</summary>
    static async Task<(string Id, long Seq, Clip Clip)[]> Page(string token, string key, long after) =>
        SyncPage.Decode(await Call("GET", "/api/library?after=" + after, token: token), key);

    /// <summary>Pushes the pending changes, keeps the refused ones as preserved conflicts, then pulls and merges what other devices sent.</summary>
    public Task Sync()
    {
        if (State.Preferences.Paused) { Status = "Capture & sync paused"; SyncProgressChanged?.Invoke(); return Task.CompletedTask; }
        if (State.Pairing is null || State.UserId is null) { Status = Idle; SyncProgressChanged?.Invoke(); return Task.CompletedTask; }
        // Returns the running Exchange if it has not completed, so callers await the same task.
        return syncing is { IsCompleted: false } ? syncing : syncing = Exchange(State.Pairing);
    }

    async Task Exchange(Pairing pairing)
    {
        // The reference is captured so that a sign-out during the awaits is detected and its new
        // state is left alone.
        var state = State; int conflicts = 0, received = 0;
        void Progress(string text) { Status = text; SyncProgressChanged?.Invoke(); }
        try
        {
            Progress("Syncing…");
            var token = await Access(false);
            // A snapshot, because the loop removes entries from Pending.
            var pending = state.Pending.ToArray();
            for (int sent = 0; sent < pending.Length; sent++)
            {
                var change = pending[sent];
                try
                {
                    // Each clip is sealed with the library key and bound to its id.
                    var blob = Wire.Seal(Encoding.UTF8.GetBytes(Wire.Encode(change.Clip)), pairing.Key, change.Id);
                    state.Revisions[change.Id] = (await Call("POST", "/api/library", new { id = change.Id, blob, @base = change.Base }, token)).GetProperty("seq").GetInt64();
                }
                catch (RelayFailure error) when (error.Status == HttpStatusCode.Conflict) { state.PreservedConflicts.Add(change); conflicts++; }
                // Removed whether accepted or refused; any other error leaves this change and the
                // later ones pending.
                state.Pending.Remove(change);
                Progress($"Syncing · sent {sent + 1} of {pending.Length}");
            }
            while (State == state)
            {
                var page = await Page(token, pairing.Key, state.Cursor);
                if (page.Length == 0 || State != state) break;
                foreach (var (id, seq, clip) in page)
                {
                    // Only records newer than the known revision replace local clips; this PC's
                    // own pushes are already recorded and are skipped.
                    if (seq > state.Revisions.GetValueOrDefault(id))
                    {
                        Replace(clip); state.Revisions[id] = seq; received++;
                        // A pending local edit to a clip just overwritten is moved to the
                        // preserved conflicts.
                        foreach (var local in state.Pending.Where(m => m.Id == id).ToArray()) { state.Pending.Remove(local); state.PreservedConflicts.Add(local); conflicts++; }
                    }
                    // The cursor advances even past skipped records.
                    state.Cursor = Math.Max(state.Cursor, seq);
                }
                Progress($"Syncing · received {received} item(s)");
            }
            if (State == state) Commit(conflicts > 0 ? $"Synced · {conflicts} conflicting edit(s) kept on this PC" : Idle);
        }
        catch (Exception error) when (error is RelayFailure or HttpRequestException or CryptographicException or InvalidOperationException)
        {
            // After a 401 the cached token is dropped, so the next sync asks for a new one.
            if (error is RelayFailure { Status: HttpStatusCode.Unauthorized }) access = null;
            // Network failures get the offline message and the other listed errors show their own;
            // other exception types reach whoever awaits the task.
            if (State == state) Commit(error is HttpRequestException ? "Offline · changes are kept on this PC and sync when you're back online." : error.Message);
        }
    }
}
