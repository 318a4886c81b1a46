/*
 * Shows the signed-in account's file transfers in a window. From it the user can upload, send,
 * preview, index, download, share, revoke, keep or delete each one. Every network action goes
 * through Run, which allows one operation at a time using the busy flag and a single
 * CancellationTokenSource; the Cancel button, closing the window and an account change all cancel
 * it. Most actions end by calling Reload, which fetches the list again and rebuilds each row with
 * buttons bound to that row's item. The client is only created when the window is shown, and a
 * 15-second timer reloads whenever no operation is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IClippy;

internal sealed class FileTransfersWindow : Form
{
    /// <summary>
    /// Created in the Shown handler; if that construction throws it stays null, and Run then does
    /// nothing.
    /// </summary>
    private FileTransferClient? client;
    /// <summary>
    /// Token source of the running operation; it is non-null only while Run is awaiting its work.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// True while Run's work is awaiting; entry points check it so that only one transfer or reload
    /// runs at a time.
    /// </summary>
    private bool busy;
    private readonly System.Windows.Forms.Timer inboxTimer = new() { Interval = 15_000 };
    /// <summary>
    /// When true, Reload keeps only items with IncomingFrom set; the Inbox button toggles it.
    /// </summary>
    private bool inboxOnly;
    private readonly FlowLayoutPanel list;
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly FlowLayoutPanel toolbar;
    private readonly TextBox link;
    private readonly LibraryStore store;
    /// <summary>
    /// Shared by every row's title label, so it is disposed when the form closes rather than with
    /// the rows.
    /// </summary>
    private readonly Font bold;
    public FileTransfersWindow(LibraryStore store)
    {
        Text = "iClippy Files";
        Size = new Size(760, 650);
        MinimumSize = new Size(650, 400);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Segoe UI", 10);
        bold = new Font(Font, FontStyle.Bold);
        BackColor = Color.FromArgb(32, 33, 39);
        ForeColor = Color.White;
        this.store = store;
        // The account when the window opened, kept so a sign-out or a different sign-in can be
        // detected later.
        string? owner = store.State.UserId;
        // When the store changes to another user, it cancels the running operation, hides the
        // share link, clears the rows and closes the window, so one account's files never remain
        // under another. The IsDisposed check skips this after the window has closed.
        void OnStoreChanged() { if (store.State.UserId != owner && !IsDisposed) { operation?.Cancel(); link.Clear(); ClearList(); Close(); } }
        store.Changed += OnStoreChanged;
        // Unsubscribes so the store no longer calls into a closed window.
        FormClosed += (_, _) => store.Changed -= OnStoreChanged;
        list = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        status = new() { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(12), Text = "Send files to your devices or share a download link. Up to 100 MB per file. Temporary files expire in seven days; kept files use storage until deleted." };
        progress = new() { Dock = DockStyle.Bottom, Height = 12, Maximum = 1000 };
        toolbar = new() { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8) };
        link = new TextBox { Dock = DockStyle.Bottom, ReadOnly = true, Visible = false, Height = 30 };
        // Docked controls lay out from the last added to the first: the toolbar takes the top,
        // status the bottom, then progress and link stack above it, and the list fills what is
        // left.
        Controls.Add(list); Controls.Add(link); Controls.Add(progress); Controls.Add(status); Controls.Add(toolbar);
        void InboxOnly()
        {
            // Ignored during an operation, so the filter cannot change under a running reload.
            if (busy) return;
            inboxOnly = !inboxOnly;
            Run(async ct => await Reload(ct));
        }
        void RenameDevice()
        {
            string? name = TrayWindow.Ask("Name this device", "Device name", "");
            // A null answer means the prompt was cancelled.
            if (name is null) return;
            Run(async ct => { await client!.RenameDevice(name, ct); status.Text = "Device name updated."; });
        }
        toolbar.Controls.Add(TrayWindow.Button("Inbox", InboxOnly, 75));
        toolbar.Controls.Add(TrayWindow.Button("Device name", RenameDevice, 110));
        toolbar.Controls.Add(TrayWindow.Button("Upload file", Pick, 100));
        toolbar.Controls.Add(TrayWindow.Button("Refresh", () => Run(async ct => await Reload(ct)), 100));
        // Only requests cancellation; Run shows "Transfer cancelled." once the work observes the
        // token.
        toolbar.Controls.Add(TrayWindow.Button("Cancel", () => { operation?.Cancel(); status.Text = "Cancelling transfer…"; }, 100));
        toolbar.Controls.Add(TrayWindow.Button("Copy link", () => { if (link.Text.Length > 0) Clipboard.SetText(link.Text); }, 110));
        AllowDrop = true;
        DragEnter += (_, e) => { if (!busy && (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)) e.Effect = DragDropEffects.Copy; };
        // Only the first dropped path is uploaded.
        DragDrop += (_, e) => { if (!busy && e.Data?.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0) Upload(paths[0]); };
        FormClosing += (_, _) => { operation?.Cancel(); link.Clear(); };
        // Ticks that arrive while busy are skipped, not queued.
        inboxTimer.Tick += (_, _) => { if (!busy) Run(async ct => await Reload(ct)); };
        inboxTimer.Start();
        FormClosed += (_, _) => { inboxTimer.Dispose(); bold.Dispose(); };
        // If building the client fails, the message is shown and client stays null, so every later
        // Run returns at once.
        Shown += (_, _) => { try { client = new(store); Run(async token => await Reload(token)); } catch (Exception error) { status.Text = error.Message; } };
    }

    /// <summary>
    /// async void, so callers fire and forget; every exception is turned into status text unless
    /// the form is gone. The finally block clears busy and nulls the token source, so a later
    /// Cancel press does nothing.
    /// </summary>
    private async void Run(Func<CancellationToken, Task> work)
    {
        if (busy || client is null) return;
        busy = true;
        operation = new CancellationTokenSource();
        progress.Value = 0;
        try { await work(operation.Token); }
        catch (OperationCanceledException) { if (!IsDisposed) status.Text = "Transfer cancelled."; }
        catch (Exception error) { if (!IsDisposed) status.Text = error.Message; }
        finally { busy = false; operation.Dispose(); operation = null; }
    }
    /// <summary>
    /// Copies the controls to an array first, because disposing a control removes it from the
    /// collection being enumerated.
    /// </summary>
    private void ClearList() { foreach (Control row in list.Controls.Cast<Control>().ToArray()) row.Dispose(); }
    /// <summary>
    /// Maps a fraction onto the bar's 0–1000 range, e.g. 0.4567 becomes 456; out-of-range values
    /// are clamped.
    /// </summary>
    private IProgress<double> Progress() => new Progress<double>(value => { if (!IsDisposed) progress.Value = Math.Clamp((int)(value * 1000), 0, 1000); });
    private void Pick()
    {
        if (busy) return;
        using var dialog = new OpenFileDialog { Title = "Upload a file", Multiselect = false };
        if (dialog.ShowDialog(this) == DialogResult.OK) Upload(dialog.FileName);
    }
    /// <summary>
    /// Reloads after uploading so the new item appears in the list.
    /// </summary>
    private void Upload(string path) => Run(async token =>
    {
        status.Text = $"Uploading {Path.GetFileName(path)}…";
        await client!.Upload(path, Progress(), token);
        await Reload(token);
        if (!IsDisposed) status.Text = "Uploaded. Download it from any signed-in device or create a sharing link.";
    });
    private async Task Reload(CancellationToken token)
    {
        var items = await client!.List(token);
        // The window may have closed while the list was loading; returning here avoids touching
        // disposed controls.
        if (IsDisposed) return;
        ClearList();
        // Each row's button handlers capture that row's item, so they act on the record as it was
        // listed.
        foreach (var item in items.Where(item => !inboxOnly || item.IncomingFrom is not null))
        {
            var row = new FlowLayoutPanel { Width = 690, Height = 235, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(10), BackColor = Color.FromArgb(46, 46, 55), Margin = new Padding(0, 0, 0, 12) };
            row.Controls.Add(new Label { Text = item.Name, Width = 655, Height = 28, AutoEllipsis = true, Font = bold });
            row.Controls.Add(new Label { Text = item.RetentionSummary + " · " + item.LinkSummary, Width = 655, Height = 24 });
            row.Controls.Add(new Label { Text = item.DeliverySummary + " · " + item.SearchSummary, Width = 655, Height = 30 });
            row.Controls.Add(TrayWindow.Button(item.RetentionAction, () =>
            {
                // The prompt describes the opposite of the current state, because confirming
                // toggles IsKept.
                if (busy || MessageBox.Show(this, item.IsKept ? "Expires in seven days. Link expiry is unchanged." : $"Kept until you delete it. Uses {item.StorageLabel} of account storage. Links still expire within seven days.", "iClippy", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                Run(async ct => { await client!.SetKept(item, !item.IsKept, ct); await Reload(ct); });
            }, 220));
            row.Controls.Add(TrayWindow.Button("Send to device", () => Run(async ct =>
            {
                var target = DevicePicker.Pick(await client!.Devices(ct));
                if (target is not null) { await client!.Send(item, target, ct); await Reload(ct); }
            }), 130));
            row.Controls.Add(TrayWindow.Button("Preview", () => Run(async ct =>
            {
                // A new GUID folder for each preview keeps previews of files with the same name
                // apart; SafeName supplies the file name inside it.
                string directory = Path.Combine(Path.GetTempPath(), "iClippy-preview", Guid.NewGuid().ToString());
                Directory.CreateDirectory(directory); string path = Path.Combine(directory, FileTransferClient.SafeName(item.Name));
                await client!.Download(item, path, Progress(), ct, appIsForeground: true);
                ExpandedPreview.File(path, item.Name, item.RetentionSummary, store);
            }), 85));
            row.Controls.Add(TrayWindow.Button("Index contents", () => Run(async ct =>
            {
                await client!.Index(item, null, ct);
                await Reload(ct);
            }), 130));
            row.Controls.Add(TrayWindow.Button(item.IncomingFrom is null ? "Download" : "Receive file", () =>
            {
                if (busy) return;
                // The dialog runs before Run, so busy is not yet set while the user chooses; the
                // check above covers that case.
                using var dialog = new SaveFileDialog { FileName = FileTransferClient.SafeName(item.Name), Title = "Save transferred file", OverwritePrompt = true };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Run(async ct => { status.Text = "Downloading…"; await client!.Download(item, dialog.FileName, Progress(), ct, appIsForeground: true); await client.Report(item, "saved"); status.Text = "File saved."; });
            }, 100));
            // A Shared value of 1 marks an active link; it decides this label and whether Revoke
            // link is added.
            row.Controls.Add(TrayWindow.Button(item.Record.Shared == 1 ? "Replace link" : "Share link", () => Run(async ct =>
            {
                // The returned link goes into the read-only box used by Copy link; Reload then
                // relabels the button to Replace link.
                link.Text = await client!.Share(item, ct); link.Visible = true; await Reload(ct);
                status.Text = "Anyone with this link can download. Copy it above. Replacing the link invalidates the old one.";
            }), 115));
            if (item.Record.Shared == 1)
                row.Controls.Add(TrayWindow.Button("Revoke link", () => Run(async ct => { await client!.Revoke(item, ct); link.Clear(); await Reload(ct); status.Text = "Link revoked. Downloaded copies cannot be recalled."; }), 110));
            row.Controls.Add(TrayWindow.Button("Delete", () =>
            {
                if (busy || MessageBox.Show(this, "Delete this transfer and revoke its link?", "iClippy", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                Run(async ct => { await client!.Delete(item, ct); link.Clear(); await Reload(ct); status.Text = "Transfer deleted."; });
            }, 75));
            list.Controls.Add(row);
        }
        // The empty message depends on the unfiltered count, but the number comes from the shown
        // rows. With Inbox on and no incoming items, it reads "0 files".
        status.Text = items.Count == 0 ? "No files yet. Upload one or drop a file here. Keep this window open while transferring." : $"{list.Controls.Count} files. Links expire after seven days. Delete transfers here before deleting your account.";
    }
}
