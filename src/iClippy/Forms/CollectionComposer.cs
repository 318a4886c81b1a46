/*
 * Shows a checklist of shareable items and turns the checked ones into one encrypted collection
 * link through FileTransferClient. The list starts with the newest 200 clips from the store that
 * are not deleted, not vault and not category or device records. The files the client lists are
 * appended after them. The user id and pairing key are captured when the form opens, and Valid
 * compares them with the store's current state. Each await is followed by a Valid check before
 * controls are touched, and a store change to another user or pairing closes the form. After a
 * link is created, the picker is replaced by a panel with the link and copy and revoke buttons.
 */
using System.Runtime.CompilerServices;
using IClippy;

namespace IClippy;

// Lets the user choose exactly which items (up to 50, ≤4 MB plaintext) to place in
// one ephemeral, encrypted share. Candidates are the user's recent live history
// items plus active files — vault and meta/device records are never offered.
internal sealed class CollectionComposer : Form
{
    private readonly LibraryStore store;
    /// <summary>
    /// owner and library are the user id and pairing key as they were when the form opened. Valid
    /// and ClosePrivateContext compare the live store state against this snapshot.
    /// </summary>
    private readonly Action copied; private readonly string owner; private readonly string? library;
    private readonly CancellationTokenSource cancel = new();
    private FileTransferClient? client; private bool busy;
    /// <summary>
    /// Keyed by reference, so each entry object maps back to the clip it was built from even if two
    /// entries have equal contents. File entries are never added, so lookups for them fail and they
    /// skip the clip checks.
    /// </summary>
    private readonly Dictionary<CollectionEntry, string> sourceClips = new(ReferenceEqualityComparer.Instance);
    private readonly CheckedListBox choices = new() { Dock = DockStyle.Fill, CheckOnClick = true };
    private readonly TextBox title = new() { Dock = DockStyle.Top, Text = "Shared collection", MaxLength = 120 };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 85, Padding = new(10), Text = "Choose from 200 recent history items and active files. Vault is excluded; older items are available online. Up to 50 items / 4 MB. Files keep their own expiry; collection links expire within seven days." };
    private readonly Button create = new() { Dock = DockStyle.Bottom, Height = 40, Text = "Create encrypted link", Enabled = false };

    public CollectionComposer(LibraryStore store, Action copied)
    {
        this.store = store; this.copied = copied; owner = store.State.UserId; library = store.State.Pairing?.Key;
        // Checked on every store change; the form closes as soon as the user or pairing differs
        // from the snapshot.
        store.Changed += ClosePrivateContext;
        // Unsubscribes on close so the store stops calling into a closed form.
        FormClosed += (_, _) => store.Changed -= ClosePrivateContext;
        Text = "iClippy · Share collection"; Size = new(680, 650); StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(choices); Controls.Add(title); Controls.Add(create); Controls.Add(status);
        create.Click += async (_, _) => await Create();
        Shown += async (_, _) => await LoadItems();
        // Cancelling aborts any pending list, create or revoke call that received this token.
        FormClosed += (_, _) => { cancel.Cancel(); cancel.Dispose(); };
    }
    private bool Valid => !IsDisposed && owner != null && store.State.UserId == owner && store.State.Pairing?.Key == library;
    private void ClosePrivateContext() { if (!IsDisposed && (store.State.UserId != owner || store.State.Pairing?.Key != library)) Close(); }

    private async Task LoadItems()
    {
        try
        {
            client = new(store);
            // Newest first; only the first 200 matching clips are offered.
            foreach (var c in store.State.Clips.Where(c => !c.Deleted && !c.IsVault && c.RecordType is not ("category" or "device")).OrderByDescending(c => c.Created).Take(200))
            {
                // The display title falls back from Title, to "Image" for image clips, to the
                // first 120 characters of text. Only non-image clips carry their text as the
                // payload.
                var item = new CollectionEntry(c.Kind.ToLowerInvariant(), c.Title ?? (c.Image != null ? "Image" : c.Text[..Math.Min(120, c.Text.Length)]), c.Image == null ? c.Text : null, c.Image);
                sourceClips[item] = c.Id; choices.Items.Add(item);
            }
            // The form may have closed or changed context while the file list was loading, so
            // nothing is added unless Valid still holds.
            var files = await client.List(cancel.Token); if (!Valid) return;
            foreach (var f in files) choices.Items.Add(new CollectionEntry("file", f.Name, null, null, f.Record.Id, f.Key, f.Name));
            // Create stays disabled until loading finishes, which guarantees client is set when
            // Create runs.
            create.Enabled = true;
        }
        catch (Exception e) { if (Valid) status.Text = e.Message; }
    }

    private async Task Create()
    {
        if (busy || client == null || !Valid) return;
        var items = choices.CheckedItems.Cast<CollectionEntry>().ToArray();
        // Re-reads clip state at click time, because a selected clip may have been deleted or
        // moved into the vault since the list was built.
        var live = store.State.Clips.Where(c => !c.Deleted && !c.IsVault).Select(c => c.Id).ToHashSet();
        if (items.Any(item => sourceClips.TryGetValue(item, out var id) && !live.Contains(id))) { status.Text = "A selected item is now protected or unavailable. Reopen the collection review."; return; }
        if (items.Length is < 1 or > 50) { status.Text = "Select 1–50 items"; return; }
        // busy blocks a second click while the request is in flight.
        busy = true; create.Enabled = false;
        try
        {
            // The callback reports whether the form is still valid and every clip-sourced entry
            // still exists as a non-vault, non-deleted clip. File entries always pass this check.
            var result = await client.CreateCollection(title.Text, items, cancel.Token, () => Valid && items.All(item => !sourceClips.TryGetValue(item, out var id) || store.State.Clips.Any(clip => clip.Id == id && !clip.IsVault && !clip.Deleted)));
            if (!Valid) return;
            choices.Visible = false; create.Visible = false; title.ReadOnly = true;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new(15) };
            var link = new TextBox { Text = result.Url, ReadOnly = true, Width = 600, Multiline = true, Height = 100 };
            panel.Controls.Add(link);
            var copy = new Button { Text = "Copy link", Width = 160 }; copy.Click += (_, _) => { Clipboard.SetText(result.Url); copied(); }; panel.Controls.Add(copy);
            var revoke = new Button { Text = "Revoke link", Width = 160 };
            // After a successful revoke the link text is cleared and both buttons are disabled.
            // Errors are shown only if the form is still valid.
            revoke.Click += async (_, _) => { try { await client.RevokeCollection(result.Id, cancel.Token); if (Valid) { status.Text = "Link revoked. Original files/history remain; saved copies cannot be recalled."; revoke.Enabled = copy.Enabled = false; link.Clear(); } } catch (Exception e) { if (Valid) status.Text = e.Message; } };
            panel.Controls.Add(revoke); Controls.Add(panel); panel.BringToFront();
            // Expires is read as Unix milliseconds and shown in local time.
            status.Text = $"Anyone with this link can view the selected items until {DateTimeOffset.FromUnixTimeMilliseconds((long)result.Expires).LocalDateTime}. Keep it private.";
        }
        catch (Exception e) { if (Valid) status.Text = e.Message; }
        finally { busy = false; if (Valid) create.Enabled = true; }
    }
}
