/*
 * Runs a borderless, always-on-top tray window that records clipboard changes into a LibraryStore
 * and shows them as one scrolling row of cards, narrowed by bucket, category, type, age and search
 * text. Hotkey and clipboard-update messages arrive through WndProc. Captured items go to the
 * store, or to FileCards for copied files, and ScheduleSync then pushes them out. Store and
 * file-card events call RenderCards, which snapshots state and queries a search index on a worker
 * thread behind a one-slot gate. It hands the page to DrawMatches only if no newer render, account
 * change or bucket switch happened in the meantime. Vault items are decrypted and shown only after
 * Windows Hello sets unlocked, and LockVault clears that flag and all cached search data.
 */
using System.Runtime.InteropServices;

namespace IClippy;

/// <summary>
/// A user close hides the window instead of closing it, and the instance lives until Quit. All
/// fields below are touched only on the UI thread, except the SearchState snapshot that a render
/// hands to its worker.
/// </summary>
sealed class TrayWindow : Form
{
    readonly LibraryStore store = new();
    readonly FileCards fileCards;
    /// <summary>
    /// The constructor adds four fixed controls here: the title label, the search toggle, the
    /// search box and the Filters button. BuildHeader keeps exactly those four and rebuilds
    /// everything after them.
    /// </summary>
    readonly FlowLayoutPanel header = new() { Dock = DockStyle.Top, Height = 52, Padding = new Padding(12, 8, 12, 4), WrapContents = false };
    /// <summary>
    /// Because WrapContents is false, the cards form a single horizontal row, and AutoScroll gives
    /// that row a horizontal scrollbar.
    /// </summary>
    readonly FlowLayoutPanel cards = new BufferedCardPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, Padding = new Padding(10, 5, 10, 12) };
    /// <summary>
    /// This label is re-added on every BuildHeader pass and is the one rebuilt header control that
    /// is never disposed.
    /// </summary>
    readonly Label status = new() { AutoSize = false, Width = 225, Height = 34, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.Silver };
    readonly TextBox search = new() { Width = 190, PlaceholderText = "Search clipboard", Visible = false };
    readonly Button filters;
    /// <summary>
    /// The values "All" and 0 days mean no filter, and HasFilters checks against exactly these two
    /// defaults.
    /// </summary>
    string filterKind = "All";
    int filterDays = 0;
    readonly NotifyIcon icon = new() { Text = "iClippy", Visible = true };
    /// <summary>
    /// syncTimer syncs the store and refreshes files every 15 seconds. lockTimer is started only on
    /// a successful Vault unlock and relocks the Vault five minutes later.
    /// </summary>
    readonly System.Windows.Forms.Timer syncTimer = new() { Interval = 15_000 }, lockTimer = new() { Interval = 5 * 60_000 };
    /// <summary>
    /// Index is reused across renders for the same owner and bucket. Vault maps a clip id to the
    /// encrypted record it was decrypted from and the decrypted copy, so a clip is decrypted again
    /// only when its stored record no longer equals Locked.
    /// </summary>
    sealed class SearchState { public PreparedSearchIndex Index = new(); public Dictionary<string, (Clip Locked, Clip Unlocked)> Vault = new(); }
    SearchState searchState = new();
    /// <summary>
    /// Only one index build and query may run at a time, because the worker mutates the shared
    /// SearchState.
    /// </summary>
    readonly SemaphoreSlim searchGate = new(1, 1);
    CancellationTokenSource? searchCancel;
    /// <summary>
    /// Every CancelSearch call increments this. A render captures the value at its start and drops
    /// its results if the value has moved on by the time the worker finishes.
    /// </summary>
    long searchGeneration;
    /// <summary>
    /// searchOwner and searchBucket record the account and bucket that searchState was built for. A
    /// mismatch makes RenderCards throw everything away and start fresh.
    /// </summary>
    string? searchOwner;
    string searchBucket = "", bucket = "clipboard";
    /// <summary>
    /// This is true from the start of a render until its results are drawn. OnKey ignores
    /// navigation and copy keys in that window, because visible may still hold the previous page.
    /// </summary>
    bool searchPending;
    /// <summary>
    /// This is the page size. It starts at 120, grows by 120 for each "Show more" click, and resets
    /// to 120 when the search text, filters, bucket or account change.
    /// </summary>
    int renderLimit = 120;
    /// <summary>
    /// This maps each file id to the FileCard instance drawn last time. DrawMatches keeps a file
    /// control only while the incoming FileCard still equals this one.
    /// </summary>
    readonly Dictionary<string, FileCard> renderedFiles = new();
    /// <summary>
    /// Joining the user id with the pairing key means that signing in as someone else or re-pairing
    /// invalidates the cached decrypted data. For example, user "u1" with no pairing gives "u1:",
    /// because concatenating a null adds nothing.
    /// </summary>
    string SearchOwner() => store.State.UserId + ":" + store.State.Pairing?.Key;
    /// <summary>
    /// Moving the generation forward makes any in-flight render discard its results. With clear
    /// set, the index, decrypted Vault copies, visible list and file map are also dropped, and the
    /// null owner forces the next RenderCards to rebuild from scratch.
    /// </summary>
    void CancelSearch(bool clear = false)
    {
        searchGeneration++;
        searchCancel?.Cancel();
        if (clear) { searchState = new(); searchOwner = null; searchBucket = ""; visible = new(); renderedFiles.Clear(); }
    }
    /// <summary>
    /// This holds the clips of the current page in display order. Keyboard selection and copy read
    /// from it.
    /// </summary>
    List<Clip> visible = [];
    string? selected;
    bool unlocked, quitting, authenticating;
    /// <summary>
    /// This is the clipboard sequence number right after the tray's own writes. CaptureClipboard
    /// skips a change whose number still equals it, so copying from a card is not captured again.
    /// </summary>
    uint ownClipboard;
    /// <summary>
    /// This is the window that was in front when the tray opened from hidden. It is the target for
    /// "paste into previous app".
    /// </summary>
    IntPtr previousApp;
    SettingsWindow? settings;
    FileTransfersWindow? fileTransfers;
    /// <summary>
    /// Together with ScheduleSync, this limits capture-triggered syncs to one every five seconds.
    /// </summary>
    DateTime lastAutoSync = DateTime.MinValue;

    const int WM_HOTKEY = 0x0312, WM_CLIPBOARDUPDATE = 0x031D;

    public TrayWindow()
    {
        Text = "iClippy";
        Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(32, 33, 39);
        ForeColor = Color.White;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        MinimumSize = new Size(720, 310);
        // ExtractAssociatedIcon can throw, for example when the executable path cannot be read. In
        // that case the tray icon falls back to the generic application icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); icon.Icon = Icon; }
        catch { icon.Icon = SystemIcons.Application; }
        // The Fill panel is added before the Top-docked header. WinForms docks later-added
        // controls first, so the header claims its strip and the cards take the rest.
        Controls.Add(cards); Controls.Add(header);
        // Each keystroke resets paging and asks for a debounced render, so fast typing cancels
        // earlier searches before they reach the index.
        search.TextChanged += (_, _) => { renderLimit = 120; RenderCards(true); };
        header.Controls.Add(new Label { Text = "♧  iClippy", Width = 95, Height = 32, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 11, FontStyle.Bold) });
        header.Controls.Add(Button("⌕", () =>
        {
            // Hiding the box clears its text, and that change fires TextChanged, which re-renders
            // without the search.
            search.Visible = !search.Visible;
            if (search.Visible) { search.Focus(); }
            else { search.Clear(); cards.Focus(); }
        }, 36));
        header.Controls.Add(search);
        filters = Button("Filters ▾", ShowFilters, 78);
        header.Controls.Add(filters);
        fileCards = new(store);
        fileCards.Incoming += count =>
        {
            icon.BalloonTipTitle = "iClippy Inbox"; icon.BalloonTipText = $"{count} incoming file(s). Open Inbox to receive."; icon.ShowBalloonTip(5000);
        };
        // A file copied from a card changes the clipboard too. Recording the new sequence number
        // keeps CaptureClipboard from turning it into a new item.
        fileCards.Copied += () => ownClipboard = Native.GetClipboardSequenceNumber();
        fileCards.Changed += () => { if (!IsDisposed) RenderCards(); };
        // Progress updates only the matching file control in place, without a full render. Nothing
        // happens if the item or its control is no longer present.
        fileCards.ProgressChanged += id => { if (!IsDisposed) { var c = fileCards.Items.Find(i => i.Id == id); if (c is not null) cards.Controls.OfType<FileCardControl>().FirstOrDefault(v => v.Id == id)?.Apply(c); } };
        BuildHeader();
        // The account may have changed, so file cards are told first. Rendering is skipped while a
        // Windows Hello prompt is open.
        store.Changed += () =>
        {
            if (IsDisposed) return;
            fileCards.AccountChanged();
            status.Text = store.Status;
            if (!authenticating) RenderCards();
        };
        store.SyncProgressChanged += () => { if (!IsDisposed) status.Text = store.Status; };
        syncTimer.Tick += async (_, _) => { await store.Sync(); await fileCards.Refresh(); };
        lockTimer.Tick += (_, _) => LockVault();
        // Registering the hotkey and clipboard listener and setting window attributes all need a
        // real window handle, which exists by Load. The first sync runs after the timer starts.
        Load += async (_, _) =>
        {
            PositionTray(); RegisterShortcut(); Native.AddClipboardFormatListener(Handle);
            ApplyGlass(); syncTimer.Start(); await store.Sync(); await fileCards.Refresh();
        };
        // Only Quit sets quitting. Any other user close just hides the tray, while closes for
        // other reasons, such as shutdown, proceed.
        FormClosing += (_, e) => { if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideTray(); } };
        // Losing focus locks the Vault, except during verification, because the Windows Hello
        // prompt itself takes focus.
        Deactivate += (_, _) => { if (!authenticating) LockVault(); };
        KeyDown += OnKey;
        ContextMenuStrip menu = new();
        menu.Items.Add("Show clipboard", null, (_, _) => ShowTray());
        menu.Items.Add("Files", null, (_, _) => ShowFiles());
        menu.Items.Add("Settings & account", null, (_, _) => ShowSettings());
        menu.Items.Add("Sync now", null, async (_, _) => await store.Sync());
        menu.Items.Add("Scan history for credentials…", null, (_, _) => ScanHistoryForCredentials());
        menu.Items.Add("Quit", null, (_, _) => { quitting = true; Close(); });
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += (_, _) => ShowTray();
    }

    /// <summary>
    /// Builds a flat dark button that calls action on click. Both the header and the "Show more"
    /// and "Unlock Vault" buttons use it.
    /// </summary>
    internal static Button Button(string title, Action action, int width = 100)
    {
        Button button = new()
        {
            Text = title,
            Width = width,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(53, 54, 63),
            ForeColor = Color.White,
            Margin = new Padding(3, 0, 3, 0),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Removes every control after the first four fixed ones and disposes all of them except
    /// status. It then re-adds the bucket buttons, the first four categories, and the trailing
    /// controls. Any change to categories or their flags calls it again so the buttons match the
    /// store.
    /// </summary>
    void BuildHeader()
    {
        while (header.Controls.Count > 4)
        {
            Control c = header.Controls[4]; header.Controls.Remove(c);
            if (c != status) c.Dispose();
        }
        header.Controls.Add(Button("Collection", ShowCollection, 95));
        header.Controls.Add(Button("Inbox", ShowInbox, 65));
        header.Controls.Add(Button("Files", ShowFiles, 65));
        header.Controls.Add(Button("◴ Clipboard", () => SelectBucket("clipboard"), 112));
        header.Controls.Add(Button("⚑ Useful", () => SelectBucket("useful"), 90));
        header.Controls.Add(Button("▣ Vault", () => SelectBucket("vault"), 78));
        foreach (Clip category in store.Categories.Take(4))
        {
            // The width is 8 pixels per character plus 20, clamped between 70 and 120. For
            // example, "Work" gives 52 and becomes 70, and a 15-character name gives 140 and
            // becomes 120.
            Button button = Button(category.Text, () => SelectBucket(category.Id), Math.Min(120, Math.Max(70, category.Text.Length * 8 + 20)));
            ContextMenuStrip menu = new();
            // The menu label names the action a click will take. The click flips KeepForever,
            // stamps Modified, and rebuilds the header so the label matches the new value.
            menu.Items.Add(category.KeepForever == false ? "Keep indefinitely" : "Remove oldest when full", null,
                (_, _) => { store.Update(category with { KeepForever = category.KeepForever == false, Modified = Wire.Now }, false); BuildHeader(); });
            button.ContextMenuStrip = menu;
            header.Controls.Add(button);
        }
        header.Controls.Add(Button("+", Add, 32));
        header.Controls.Add(status);
        header.Controls.Add(Button("•••", ShowMenu, 40));
        header.Controls.Add(Button("×", HideTray, 32));
        // Screen readers get each button's visible text, including symbol-only ones such as "+"
        // and "×".
        foreach (Button b in header.Controls.OfType<Button>()) b.AccessibleName = b.Text;
    }

    /// <summary>
    /// The Vault is locked before another window opens. The callback records the clipboard sequence
    /// so whatever the composer copies is not captured back into history.
    /// </summary>
    void ShowCollection()
    {
        LockVault();
        new CollectionComposer(store, () => ownClipboard = Native.GetClipboardSequenceNumber()).Show();
    }

    /// <summary>
    /// A null answer means the dialog was cancelled. On success the new category becomes the
    /// current bucket, and Try re-renders and syncs once more afterwards.
    /// </summary>
    void Add()
    {
        string? name = Ask("New category", "Category name", "");
        if (name != null)
            Try(() =>
            {
                Clip category = store.AddCategory(name, true);
                bucket = category.Id;
                BuildHeader(); RenderCards();
            });
    }

    /// <summary>
    /// The menu is rebuilt on each open so its check marks reflect the current filter.
    /// </summary>
    void ShowFilters()
    {
        ContextMenuStrip menu = new();
        ToolStripMenuItem type = new("Type");
        foreach (string kind in new[] { "All", "Text", "Link", "Image", "File" })
        {
            ToolStripMenuItem item = new(kind) { Checked = filterKind == kind };
            item.Click += (_, _) => ApplyFilters(kind, filterDays);
            type.DropDownItems.Add(item);
        }
        ToolStripMenuItem when = new("Copied");
        // A value of 0 days means no age limit. The other values are passed to SearchQuery as the
        // number of days back to include.
        foreach ((string title, int days) in new[] { ("Any time", 0), ("Last 24 hours", 1), ("Last 7 days", 7), ("Last 30 days", 30) })
        {
            ToolStripMenuItem item = new(title) { Checked = filterDays == days };
            item.Click += (_, _) => ApplyFilters(filterKind, days);
            when.DropDownItems.Add(item);
        }
        menu.Items.AddRange([type, when, new ToolStripSeparator()]);
        menu.Items.Add("Clear filters", null, (_, _) => ApplyFilters("All", 0));
        // Disposal is deferred with BeginInvoke so the menu is not disposed while its own Closed
        // event is still running.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(filters, new Point(0, filters.Height));
    }
    bool HasFilters => filterKind != "All" || filterDays != 0;
    /// <summary>
    /// Any filter change starts again from the first page, and the button text and accessible name
    /// mark when a filter is active.
    /// </summary>
    void ApplyFilters(string kind, int days)
    {
        renderLimit = 120;
        filterKind = kind; filterDays = days;
        filters.Text = HasFilters ? "Filters •" : "Filters ▾";
        filters.AccessibleName = HasFilters ? "Filters active" : "Filters";
        RenderCards();
    }

    void ShowMenu()
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("Files", null, (_, _) => ShowFiles());
        menu.Items.Add("Settings & account", null, (_, _) => ShowSettings());
        menu.Items.Add("Sync now", null, async (_, _) => await store.Sync());
        // The pause toggle is saved right away. CaptureClipboard and ScheduleSync check the same
        // flag on their next call.
        menu.Items.Add(store.State.Preferences.Paused ? "Resume capture & sync" : "Pause capture & sync", null,
            (_, _) => { store.State.Preferences.Paused = !store.State.Preferences.Paused; store.Save(); status.Text = store.State.Preferences.Paused ? "Capture & sync paused" : store.Status; });
        menu.Items.Add("Quit iClippy", null, (_, _) => { quitting = true; Close(); });
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Sends two DWM window attributes using the values held in dark and roundCorners. Any failure
    /// is swallowed, so the window keeps its solid dark background.
    /// </summary>
    void ApplyGlass()
    {
        try
        {
            int dark = 1, roundCorners = 2;
            _ = Native.DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
            _ = Native.DwmSetWindowAttribute(Handle, 33, ref roundCorners, sizeof(int));
        }
        catch { /* Themed solid surface on Windows builds without DWM glass. */ }
    }

    void PositionTray()
    {
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // This places a 314-pixel-tall strip 12 pixels in from the left and bottom of the work
        // area on the monitor under the cursor. For a 1920×1040 work area at the origin, the
        // result is x 12, y 714 and width 1896, and the width is never below 720.
        Bounds = new Rectangle(work.Left + 12, work.Bottom - 326, Math.Max(720, work.Width - 24), 314);
    }
    void ShowTray()
    {
        // previousApp is captured only when the tray was hidden, so re-showing an already-visible
        // tray does not record the tray itself.
        if (!Visible) previousApp = Native.GetForegroundWindow();
        // Show must come before RenderCards, because RenderCards returns at once while the window
        // is invisible.
        PositionTray(); Show(); RenderCards(); fileCards.Refresh(); Activate(); cards.Focus();
    }
    /// <summary>
    /// Search state is dropped before hiding, so no decrypted copies or results stay in memory
    /// while the tray is closed.
    /// </summary>
    void HideTray() { CancelSearch(true); Hide(); LockVault(); }
    void RegisterShortcut()
    {
        // Unregistering id 1 first lets a changed shortcut from Settings replace the old one
        // instead of failing as a duplicate.
        Native.UnregisterHotKey(Handle, 1);
        if (!Native.RegisterHotKey(Handle, 1, store.State.Preferences.Modifiers | 0x4000u, store.State.Preferences.Hotkey))
            status.Text = "Shortcut is in use; change it in Settings.";
    }
    void ShowInbox()
    {
        LockVault();
        // Open the clipboard lens directly on the to:me reserved filter.
        bucket = "clipboard"; search.Visible = true;
        // Setting the text already triggers a render through TextChanged. ApplyFilters then
        // switches to the File type and renders once more.
        search.Text = "to:me"; ApplyFilters("File", 0);
    }
    void ShowFiles()
    {
        LockVault();
        // Only one Files window exists at a time. If it is still open, it is brought forward
        // instead of opening another.
        if (fileTransfers is { IsDisposed: false }) { fileTransfers.Activate(); return; }
        fileTransfers = new FileTransfersWindow(store); fileTransfers.Show();
    }
    void ShowSettings()
    {
        LockVault();
        if (settings is { IsDisposed: false }) { settings.Activate(); return; }
        // After settings change, the callback re-registers the hotkey and rebuilds the header and
        // cards to pick up the new preferences.
        settings = new SettingsWindow(store, () => { RegisterShortcut(); BuildHeader(); RenderCards(); }); settings.Show();
    }

    async void SelectBucket(string value)
    {
        if (value == "vault")
        {
            // The bucket switches before verification, so the locked placeholder shows at once and
            // stays up if verification fails.
            bucket = "vault"; search.Clear(); RenderCards();
            if (store.State.Pairing is null)
            {
                status.Text = "Sign in before opening Vault"; ShowSettings(); return;
            }
            // While this flag is set, Deactivate does not lock the Vault and store changes do not
            // re-render, so the prompt stealing focus cannot undo the unlock in progress.
            authenticating = true;
            try
            {
                var result = await Windows.Security.Credentials.UI.UserConsentVerifierInterop.RequestVerificationForWindowAsync(
                    Handle, "Unlock your iClippy Vault");
                if (result != Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified)
                {
                    status.Text = "Vault stayed locked. Set up Windows Hello PIN or biometrics in Windows Settings.";
                    return;
                }
                // If the tray was hidden during the prompt, HideTray has already locked the Vault,
                // so the Vault stays locked.
                if (!Visible) return;
                Activate(); // Windows Security may otherwise leave focus with the permission prompt.
                unlocked = true;
                // The window is kept out of screen captures while decrypted items are on screen.
                // LockVault resets this to 0.
                Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE);
                lockTimer.Start();
                RenderCards();
            }
            catch { status.Text = "Windows Hello is unavailable. Configure a Windows Hello PIN to unlock Vault."; }
            finally { authenticating = false; }
            return;
        }
        // Choosing any other bucket relocks the Vault before switching and clears the search.
        LockVault();
        bucket = value; search.Clear(); RenderCards();
    }
    /// <summary>
    /// Clearing the search state throws away every decrypted Vault copy along with the flag. The
    /// render is skipped during verification, and SelectBucket renders once verification finishes.
    /// </summary>
    void LockVault()
    {
        CancelSearch(true);
        unlocked = false;
        lockTimer.Stop();
        // Reading Handle before the window exists would create it, so the affinity reset runs only
        // once a handle is present.
        if (IsHandleCreated) Native.SetWindowDisplayAffinity(Handle, 0);
        if (!authenticating) RenderCards();
    }
    /// <summary>
    /// Snapshots the clips, files and query on the UI thread, then builds and searches the index on
    /// a worker behind searchGate. The result is drawn only if this call is still the latest
    /// render.
    /// </summary>
    async void RenderCards(bool debounce = false)
    {
        if (!IsHandleCreated || !Visible) return;
        CancelSearch();
        long request = searchGeneration;
        string owner = SearchOwner();
        // A new account or bucket discards the whole cache and disposes every card control. An
        // account change while a previous owner was set also drops the Vault unlock.
        if (searchOwner != owner || searchBucket != bucket)
        {
            if (searchOwner is not null && searchOwner != owner) unlocked = false;
            searchState = new(); searchOwner = owner; searchBucket = bucket; visible = []; renderedFiles.Clear();
            foreach (var c in cards.Controls.Cast<Control>().ToArray()) c.Dispose();
            cards.Controls.Clear(); renderLimit = 120;
        }
        // A locked Vault shows only the placeholder. Nothing is decrypted or searched.
        if (bucket == "vault" && !unlocked)
        {
            visible = [];
            cards.SuspendLayout();
            foreach (Control old in cards.Controls.Cast<Control>().ToArray()) { cards.Controls.Remove(old); old.Dispose(); }
            Panel locked = new() { Width = Math.Max(500, ClientSize.Width - 50), Height = 210 };
            locked.Controls.Add(new Label
            {
                Text = "▣\nVault is locked\n\nUnlock with Windows Hello. Vault locks when closed or after five minutes.",
                Dock = DockStyle.Top,
                Height = 130,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Silver
            });
            Button unlock = Button("Unlock Vault", () => SelectBucket("vault"), 140);
            // Centers the Unlock button across the placeholder panel.
            unlock.Location = new Point((locked.Width - unlock.Width) / 2, 135);
            locked.Controls.Add(unlock);
            cards.Controls.Add(locked); cards.ResumeLayout();
            return;
        }

        // Each render gets its own token source. The finally block clears searchCancel only if no
        // newer render has replaced it, then disposes this one.
        var cancel = new CancellationTokenSource(); searchCancel = cancel; CancellationToken token = cancel.Token;
        // These copies let the worker read stable data without touching controls or the store's
        // live lists.
        SearchState state = searchState; Clip[] source = store.State.Clips.ToArray();
        FileCard[] sourceFiles = fileCards.Items.ToArray();
        var categoryNames = store.Categories.ToDictionary(c => c.Id, c => c.Text);
        string? key = store.State.Pairing?.Key;
        bool inVault = bucket == "vault";
        string currentBucket = bucket;
        // The Useful bucket sets the third argument. A custom category bucket passes its id as the
        // category, and the built-in buckets pass null.
        SearchQuery query = new(search.Text, filterKind, filterDays, bucket == "useful",
            bucket is "clipboard" or "useful" or "vault" ? null : bucket);
        searchPending = true;
        if (search.Text.Length > 0) status.Text = "Searching…";
        try
        {
            // Only non-empty typed searches wait 120 ms. The next keystroke cancels the wait, and
            // the resulting OperationCanceledException is ignored below.
            if (debounce && query.Text.Length > 0) await Task.Delay(120, token);
            await searchGate.WaitAsync(token);
            (List<Clip> clips, FileCard[] files, int total) prepared;
            try
            {
                prepared = await Task.Run(() =>
            {
                Dictionary<string, Clip> clips = new();
                Dictionary<string, FileCard> files = new();
                var documents = new List<SearchDocument>();
                var vaultIds = new HashSet<string>();
                foreach (Clip item in source)
                {
                    token.ThrowIfCancellationRequested();
                    // Deleted items and category or device records are skipped, along with any
                    // clip on the wrong side of the Vault for the current bucket.
                    if (item.Deleted || item.RecordType is "category" or "device" || item.IsVault != inVault) continue;
                    Clip displayed = item;
                    if (inVault)
                    {
                        vaultIds.Add(item.Id);
                        // A cache hit requires the stored encrypted record to equal the current
                        // one. Otherwise the clip is decrypted with the pairing key and cached. A
                        // decryption failure surfaces in the general catch below.
                        if (state.Vault.TryGetValue(item.Id, out var cached) && cached.Locked == item) displayed = cached.Unlocked;
                        else { displayed = Wire.Unlock(item, key); state.Vault[item.Id] = (item, displayed); }
                    }
                    // The "clip:" and "file:" prefixes keep clip ids and file ids from colliding
                    // in the same index.
                    string document = "clip:" + displayed.Id; clips[document] = displayed;
                    documents.Add(new(document, displayed.Text, displayed.Title ?? "", displayed.Source,
                        displayed.CategoryID is { } category ? categoryNames.GetValueOrDefault(category) ?? "" : "",
                        displayed.DeviceName ?? "", displayed.IndexedText ?? "", displayed.Kind, displayed.Created, displayed.Pinned, displayed.CategoryID, false));
                }
                // Decrypted copies are removed for ids that are no longer Vault items.
                foreach (string id in state.Vault.Keys.Where(id => !vaultIds.Contains(id)).ToArray()) state.Vault.Remove(id);
                if (currentBucket == "clipboard") foreach (FileCard file in sourceFiles)
                {
                    string document = "file:" + file.Id; files[document] = file;
                    // File cards take part only in the Clipboard bucket. The last argument is true
                    // when the transfer records a sender.
                    documents.Add(new(document, file.Name + "\n" + file.Transfer?.Search?.Text, "", "", "", "", "", "File", file.Created, false, null, file.Transfer?.IncomingFrom is not null));
                }
                // The index is replaced with the full document list on every render, then queried.
                // Only the first renderLimit ids are materialised, but the total hit count is
                // returned so "Show more" can display it.
                state.Index.Replace(documents, token);
                List<string> ids = state.Index.Search(query, token);
                string[] page = ids.Take(renderLimit).ToArray();
                return (page.Where(clips.ContainsKey).Select(id => clips[id]).ToList(),
                    page.Where(files.ContainsKey).Select(id => files[id]).ToArray(), ids.Count);
            }, token);
            }
            finally { searchGate.Release(); }
            token.ThrowIfCancellationRequested();
            // Results are discarded if a newer render started, the account changed, the bucket
            // switched, or the Vault relocked while the worker ran.
            if (IsDisposed || request != searchGeneration || owner != SearchOwner() || bucket != currentBucket || (inVault && !unlocked)) return;
            visible = prepared.clips;
            searchPending = false;
            DrawMatches(prepared.files, prepared.total);
            status.Text = store.Status;
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!IsDisposed && request == searchGeneration)
            {
                searchPending = false; CancelSearch(true);
                if (inVault) { unlocked = false; RenderCards(); }
                status.Text = inVault ? "A Vault item could not be decrypted. Encrypted data is preserved." : "Search could not complete. Try again.";
            }
        }
        finally { if (ReferenceEquals(searchCancel, cancel)) searchCancel = null; cancel.Dispose(); }
    }
    /// <summary>
    /// Reconciles the panel with the new page. Card controls whose data is unchanged are kept, the
    /// rest are replaced, and everything is ordered newest first. The horizontal scroll position is
    /// restored afterwards.
    /// </summary>
    void DrawMatches(FileCard[] files, int total)
    {
        int retainedX = cards.HorizontalScroll.Value;
        // If the selection is missing or no longer on the page, it moves to the first visible
        // clip, or to null when the page is empty.
        if (selected is null || visible.All(c => c.Id != selected)) selected = visible.FirstOrDefault()?.Id;
        Clip[] desired = visible.ToArray();
        var desiredFiles = files.ToDictionary(f => f.Id);
        var existingFiles = cards.Controls.OfType<FileCardControl>().ToDictionary(f => f.Id);
        var existingCards = cards.Controls.OfType<ClipCard>().ToDictionary(c => c.Clip.Id);
        cards.SuspendLayout();
        // Reuse stable ClipCards; replacing every card made Windows release and
        // repaint the acrylic surface as one semi-transparent blur ghost frame.
        foreach (Control obsolete in cards.Controls.Cast<Control>().ToArray())
        {
            // A file control survives only if its file is still wanted and its FileCard equals the
            // one drawn last time.
            if (obsolete is FileCardControl file && desiredFiles.TryGetValue(file.Id, out FileCard? changedFile) && renderedFiles.GetValueOrDefault(file.Id) == changedFile) continue;
            // A clip card survives only when a wanted clip equals its Clip by record value and its
            // pending badge still matches the store. Any edit therefore yields a fresh card, with
            // a fresh context menu built from the new values.
            if (obsolete is ClipCard oldClipCard && desired.Any(c => c == oldClipCard.Clip) && oldClipCard.Pending == store.State.Pending.Any(m => m.Id == oldClipCard.Clip.Id)) continue;
            cards.Controls.Remove(obsolete); obsolete.Dispose();
        }
        for (int clipIndex = 0; clipIndex < desired.Length; clipIndex++)
        {
            Clip clip = desired[clipIndex];
            // New cards capture this clip for their click, double-click and menu handlers. A
            // double-click copies the clip and dismisses the tray, pasting if direct paste is on.
            if (!existingCards.TryGetValue(clip.Id, out ClipCard? card) || card.IsDisposed)
            {
                card = new ClipCard(clip, clip.Id == selected, store.State.Pending.Any(m => m.Id == clip.Id));
                card.Click += (_, _) => SelectCard(clip.Id);
                card.DoubleClick += (_, _) => Copy(clip, store.State.Preferences.DirectPaste, true);
                card.ContextMenuStrip = CardMenu(clip);
                cards.Controls.Add(card);
            }
            // Only cards whose selection state flips are repainted.
            if (card.Selected != (clip.Id == selected)) { card.Selected = clip.Id == selected; card.Invalidate(); }
            if (cards.Controls.GetChildIndex(card) != clipIndex) cards.Controls.SetChildIndex(card, clipIndex);
        }
        foreach (FileCard file in files)
        {
            if (!existingFiles.TryGetValue(file.Id, out FileCardControl? card) || card.IsDisposed)
                cards.Controls.Add(new FileCardControl(file, fileCards));
        }
        renderedFiles.Clear(); foreach (FileCard file in files) renderedFiles[file.Id] = file;
        // Clip and file controls are merged and sorted by Created, newest first, so file cards
        // interleave with clips by time. Only card controls remain at this point, because the
        // removal loop cleared the rest.
        var existing = cards.Controls.Cast<Control>()
            .Select(c => (Control: c, Created: c is ClipCard card ? card.Clip.Created
                : c is FileCardControl file ? files.First(x => x.Id == file.Id).Created : 0))
            .OrderByDescending(x => x.Created).ToArray();
        for (int index = 0; index < existing.Length; index++) cards.Controls.SetChildIndex(existing[index].Control, index);
        // The empty-state text distinguishes a locked Vault, a search or filter with no matches,
        // and an empty history.
        if (visible.Count == 0 && files.Length == 0)
            cards.Controls.Add(new Label
            {
                Text = bucket == "vault" && !unlocked ? "Vault stayed locked. Your encrypted data is preserved."
                    : HasFilters || search.Text.Length > 0 ? "No matching items"
                    : "Copy something to start your history. Sign in through Settings to sync your devices.",
                Width = 700,
                Height = 180,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Silver
            });
        // For example, with 300 hits and the limit at 120, this shows "Show more (300)". Clicking
        // it raises the limit to 240 and renders again.
        if (total > renderLimit)
            cards.Controls.Add(Button($"Show more ({total})", () => { renderLimit += 120; RenderCards(); }, 160));
        cards.ResumeLayout();
        // Restores the earlier scroll offset only if the new content is still wide enough to reach
        // it.
        if (retainedX <= cards.HorizontalScroll.Maximum) cards.AutoScrollPosition = new Point(retainedX, 0);
    }
    /// <summary>
    /// Sets the selection and repaints every clip card so exactly one is highlighted, then gives
    /// the panel focus for arrow keys.
    /// </summary>
    void SelectCard(string id)
    {
        selected = id;
        foreach (ClipCard card in cards.Controls.OfType<ClipCard>()) { card.Selected = card.Clip.Id == id; card.Invalidate(); }
        cards.Focus();
    }
    /// <summary>
    /// Builds the menu once per card. Because DrawMatches replaces a card whenever its Clip
    /// changes, the labels and the captured clip stay in step with what the card shows.
    /// </summary>
    ContextMenuStrip CardMenu(Clip clip)
    {
        ContextMenuStrip menu = new();
        // Vault items are not previewed and must be copied to be seen.
        menu.Items.Add("Preview", null, (_, _) => { if (!clip.IsVault) ExpandedPreview.Clip(clip, store); else MessageBox.Show("Copy this Vault item explicitly to inspect it. Vault previews are restricted.", "iClippy"); });
        menu.Items.Add("Copy  Ctrl+C", null, (_, _) => Copy(clip));
        if (store.State.Preferences.DirectPaste) menu.Items.Add("Paste into previous app", null, (_, _) => Copy(clip, true));
        menu.Items.Add("Rename…", null, (_, _) =>
        {
            string? title = Ask("Rename clipboard item", "Card title", clip.Title ?? "");
            if (title != null) Edit(clip, c => c with { Title = title.Trim(), Modified = Wire.Now });
        });
        if (!clip.IsVault)
        {
            menu.Items.Add(clip.Pinned ? "Unpin" : "Pin to Useful", null, (_, _) => Edit(clip, c => c with { Pinned = !c.Pinned, Modified = Wire.Now }));
            ToolStripMenuItem move = new("Move to category");
            // A null CategoryID returns the clip to the plain Clipboard bucket.
            move.DropDownItems.Add("Clipboard", null, (_, _) => Edit(clip, c => c with { CategoryID = null }));
            foreach (Clip category in store.Categories) move.DropDownItems.Add(category.Text, null, (_, _) => Edit(clip, c => c with { CategoryID = category.Id }));
            menu.Items.Add(move);
            menu.Items.Add("Move to Vault", null, (_, _) => Try(() =>
            {
                if (store.State.Pairing is null) throw new InvalidOperationException("Sign in before using Vault");
                // The displayed clip is re-encrypted with the pairing key before being written
                // back as a Vault record.
                store.Update(Wire.Lock(clip, store.State.Pairing!.Key), false);
            }));
        }
        else
        {
            menu.Items.Add("Move out of Vault", null, (_, _) => Try(() =>
            {
                // The check uses the current unlocked flag, so a menu opened before the Vault
                // relocked cannot move the item out.
                if (!unlocked) throw new InvalidOperationException("Unlock Vault again before moving this item.");
                store.MoveOut(clip);
            }));
        }
        // Quick actions are offered only for clips without an image. Each one copies a modified
        // copy of the clip without changing the stored item.
        if (clip.Image is null)
        {
            ToolStripMenuItem transform = new("Quick actions");
            transform.DropDownItems.Add("Copy plain text", null, (_, _) => Copy(clip));
            transform.DropDownItems.Add("Copy trimmed text", null, (_, _) => Copy(clip with { Text = clip.Text.Trim() }));
            transform.DropDownItems.Add("Copy UPPERCASE", null, (_, _) => Copy(clip with { Text = clip.Text.ToUpperInvariant() }));
            menu.Items.Add(transform);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Delete", null, (_, _) =>
        {
            if (MessageBox.Show("Delete this item from your synced library?", "iClippy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                Try(() => store.Remove(store.State.Clips.First(c => c.Id == clip.Id), false));
        });
        return menu;
    }
    /// <summary>
    /// Applies change, stamps Modified after it, and re-encrypts Vault items before storing them.
    /// Failures are shown by Try, and on success Try re-renders.
    /// </summary>
    void Edit(Clip clip, Func<Clip, Clip> change)
    {
        Try(() =>
        {
            if (clip.IsVault && !unlocked) throw new InvalidOperationException("Unlock Vault again before editing.");
            Clip updated = change(clip) with { Modified = Wire.Now };
            store.Update(clip.IsVault ? Wire.Lock(updated, store.State.Pairing!.Key) : updated, false);
        });
    }
    /// <summary>
    /// Writes the clip to the clipboard, either as an image decoded from base64 PNG data or as
    /// text. It then optionally hides the tray and pastes into the previously active window. Any
    /// failure is shown in a message box.
    /// </summary>
    void Copy(Clip clip, bool paste = false, bool dismiss = false)
    {
        try
        {
            if (clip.IsVault && !unlocked) throw new InvalidOperationException("Unlock Vault again before copying.");
            // BlockCopy can veto the copy, in which case nothing reaches the clipboard.
            if (store.BlockCopy(clip)) return;
            if (clip.Image is { } encoded)
            {
                using MemoryStream input = new(Convert.FromBase64String(encoded));
                using Image image = Image.FromStream(input);
                Clipboard.SetImage(image);
            }
            else Clipboard.SetText(string.IsNullOrEmpty(clip.Text) ? " " : clip.Text);
            // Recording the sequence number right after the write lets CaptureClipboard recognise
            // and skip this change.
            ownClipboard = Native.GetClipboardSequenceNumber();
            if (clip.IsVault)
            {
                // Vault secrets should not remain on the clipboard indefinitely,
                // but anything copied since must not be cleared.
                uint sequence = ownClipboard;
                System.Windows.Forms.Timer expiry = new() { Interval = 60_000 };
                // After 60 seconds the clipboard is cleared, but only if its sequence number is
                // unchanged, meaning nothing else was copied since.
                expiry.Tick += (_, _) => { expiry.Stop(); expiry.Dispose(); if (Native.GetClipboardSequenceNumber() == sequence) Clipboard.Clear(); };
                expiry.Start();
            }
            status.Text = "Copied";
            if (paste || dismiss)
            {
                // Hiding is deferred until the current event handler returns. The 150 ms delay
                // before sending Ctrl+V gives the previous app time to take focus.
                BeginInvoke(() =>
                {
                    HideTray();
                    if (paste && previousApp != IntPtr.Zero && Native.SetForegroundWindow(previousApp))
                    {
                        System.Windows.Forms.Timer delay = new() { Interval = 150 };
                        delay.Tick += (_, _) => { delay.Stop(); delay.Dispose(); SendKeys.SendWait("^v"); };
                        delay.Start();
                    }
                });
            }
        }
        catch (Exception error) { MessageBox.Show(error.Message, "iClippy", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    void OnKey(object? sender, KeyEventArgs e)
    {
        // While the search box has focus it keeps every key, including Escape and the arrow keys.
        if (search.Focused) return;
        if (e.Control && e.KeyCode == Keys.F) { search.Visible = true; search.Focus(); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Escape) { HideTray(); e.SuppressKeyPress = true; return; }
        if (searchPending) return;
        int index = visible.FindIndex(c => c.Id == selected);
        if (e.KeyCode is Keys.Left or Keys.Right)
        {
            // With no selection the index is -1, so Right selects the first card. Left from the
            // first card stays at 0, because the value is clamped to the page.
            index = Math.Clamp(index + (e.KeyCode == Keys.Right ? 1 : -1), 0, Math.Max(0, visible.Count - 1));
            if (visible.Count > 0)
            {
                SelectCard(visible[index].Id);
                if (cards.Controls.OfType<ClipCard>().FirstOrDefault(c => c.Clip.Id == selected) is { } card) cards.ScrollControlIntoView(card);
            }
            e.SuppressKeyPress = true;
        }
        // Since && binds tighter than ||, this handles either Ctrl+C or a plain Enter. Enter also
        // pastes when direct paste is enabled.
        if (e.Control && e.KeyCode == Keys.C || e.KeyCode == Keys.Enter)
        {
            if (visible.FirstOrDefault(c => c.Id == selected) is { } clip)
                Copy(clip, e.KeyCode == Keys.Enter && store.State.Preferences.DirectPaste);
            e.SuppressKeyPress = true;
        }
    }
    /// <summary>
    /// The global hotkey and Native.ShowMessage both toggle the tray. Every message still reaches
    /// the base handler.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY || m.Msg == Native.ShowMessage)
        {
            if (Visible) HideTray(); else ShowTray();
        }
        if (m.Msg == WM_CLIPBOARDUPDATE) CaptureClipboard();
        base.WndProc(ref m);
    }
    void CaptureClipboard()
    {
        // Skips the change when capture is paused or the tray itself made it. It also skips
        // changes made while the tray is in front or Settings has focus.
        if (store.State.Preferences.Paused || Native.GetClipboardSequenceNumber() == ownClipboard
            || Native.GetForegroundWindow() == Handle || settings?.ContainsFocus == true) return;
        try
        {
            IDataObject? data = Clipboard.GetDataObject();
            if (data is null) return;
            // Content carrying any of these marker formats is left out of history.
            if (new[] { "ExcludeClipboardContentFromMonitorProcessing", "org.nspasteboard.ConcealedType", "org.nspasteboard.TransientType" }.Any(data.GetDataPresent))
                return;
            // Copied files go to FileCards instead of the clip history, and nothing else in the
            // data object is captured.
            if (data.GetDataPresent(DataFormats.FileDrop, false))
            {
                if (data.GetData(DataFormats.FileDrop, false) is string[] files && files.Length > 0)
                    fileCards.Capture(files);
                else status.Text = "Copied files could not be read. Use Files to choose them.";
                return;
            }
            if (store.State.Preferences.CaptureImages && Clipboard.ContainsImage())
            {
                Image? source = Clipboard.GetImage();
                // Images above 20 million pixels are skipped. For example, 5000×4000 passes, while
                // 5001×4000 is skipped. Casting to long keeps the multiplication from overflowing.
                if (source is null || (long)source.Width * source.Height > 20_000_000) { source?.Dispose(); return; }
                using Image image = source;
                // The Bitmap copy belongs to the worker and is disposed in its finally block,
                // independent of the disposed clipboard image.
                Bitmap snapshot = new(image);
                var capturedLibrary = store.State; var capturedPairing = capturedLibrary.Pairing;
                _ = Task.Run(() =>
                {
                    try
                    {
                        using MemoryStream png = new(); snapshot.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        string encoded = Convert.ToBase64String(png.ToArray());
                        if (IsDisposed) return;
                        BeginInvoke(() =>
                        {
                            // The encoded image is dropped if the library or pairing was replaced,
                            // or image capture was turned off, while it was being encoded.
                            if (store.State != capturedLibrary || store.State.Pairing != capturedPairing
                                || !store.State.Preferences.CaptureImages) return;
                            try { store.CaptureEncoded("Copied image", encoded); ScheduleSync(); } catch (Exception e) { status.Text = e.Message; }
                        });
                    }
                    // Clipboard images can finish encoding after the user has
                    // closed the tray and disposed the window/message loop.
                    catch (InvalidOperationException) when (IsDisposed || Disposing || !IsHandleCreated) { }
                    finally { snapshot.Dispose(); }
                });
            }
            else if (store.State.Preferences.CaptureText && Clipboard.ContainsText()) store.Capture(Clipboard.GetText(), null);
            // This runs after the synchronous text or image path, before any image still being
            // encoded off-thread has been stored.
            ShowCredentialNotice();
            ScheduleSync();
        }
        catch (Exception error) { status.Text = error.Message; }
    }

    void ScheduleSync()
    {
        // No sync runs without a pairing or while paused. Five seconds must pass between
        // capture-triggered syncs, and the sync is started without being awaited.
        if (store.State.Pairing is null || store.State.Preferences.Paused) return;
        DateTime now = DateTime.UtcNow;
        if ((now - lastAutoSync).TotalSeconds < 5) return;
        lastAutoSync = now; _ = store.Sync();
    }

    void ShowCredentialNotice()
    {
        // An expired notice is cleared first. A notice without protection only raises a balloon
        // and is dismissed. A protected one asks with No as the default, and answering Yes undoes
        // the routing into the Vault.
        store.ExpireNotice();
        if (store.Notice is not { } notice) return;
        if (!notice.Protected)
        {
            store.DismissNotice();
            icon.ShowBalloonTip(8000, "iClippy", "Looks like a credential, but this device has no Vault yet. Sign in to keep items like this encrypted.", ToolTipIcon.Info);
            return;
        }
        if (MessageBox.Show($"Matched a {notice.Reason}. It was kept out of ordinary clipboard history.\n\nMove it out?",
                "Looks like a credential — saved to your Vault", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            Try(store.UndoCredentialRouting);
        else store.DismissNotice();
        BuildHeader(); RenderCards();
    }

    async void ScanHistoryForCredentials()
    {
        // The checks run in order: no findings, no pairing, verification when locked, and then one
        // confirmation before anything moves.
        var findings = store.ScanHistoryForCredentials();
        if (findings.Count == 0)
        {
            MessageBox.Show("No items in your clipboard history look like credentials.", "iClippy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (store.State.Pairing is null)
        {
            MessageBox.Show($"{findings.Count} item(s) look like credentials, but this device has no Vault yet. Sign in through Settings to protect them.", "iClippy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!unlocked)
        {
            // The Vault locks when the tray loses focus, as it does when this is picked from the icon's menu: verify here.
            bool verified;
            try { verified = await Windows.Security.Credentials.UI.UserConsentVerifierInterop.RequestVerificationForWindowAsync(Handle, "Move credentials to your iClippy Vault") == Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified; }
            catch { verified = false; }
            if (!verified)
            {
                MessageBox.Show("Vault stayed locked. Set up Windows Hello PIN or biometrics in Windows Settings.", "iClippy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }
        // At most 12 findings are listed, each with its creation time converted from Unix seconds.
        // For example, 15 findings give 12 lines plus "and 3 more".
        string preview = string.Join("\n", findings.Take(12).Select(f => $"· {f.Reason} — {f.Source}, {DateTimeOffset.FromUnixTimeSeconds((long)f.Created).LocalDateTime:d MMM yyyy}"));
        if (findings.Count > 12) preview += $"\n· and {findings.Count - 12} more";
        if (MessageBox.Show($"{findings.Count} item(s) in your history look like credentials:\n\n{preview}\n\nMove them all to your Vault?",
            "Scan history for credentials", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        Try(() =>
        {
            int moved = store.MoveFlaggedToVault(findings.Select(f => f.Id));
            status.Text = $"Moved {moved} item(s) to your Vault.";
        });
    }

    void Try(Action action)
    {
        // After the action succeeds, the header and cards are rebuilt and a sync is started
        // without awaiting it. An exception from the action is shown as a message box, and then
        // nothing is rebuilt.
        try { action(); BuildHeader(); RenderCards(); store.Sync(); }
        catch (Exception error) { MessageBox.Show(error.Message, "iClippy", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    /// <summary>
    /// Shows a modal text prompt. It returns the text when Save or Enter is used, and null for
    /// Cancel, Escape or closing the box. The form and its controls are disposed on return.
    /// </summary>
    internal static string? Ask(string title, string label, string value = "")
    {
        using Form form = new()
        {
            Text = title,
            Width = 420,
            Height = 175,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        TextBox input = new() { Text = value, Left = 20, Top = 45, Width = 360 };
        form.Controls.Add(new Label { Text = label, Left = 20, Top = 17, Width = 360 });
        form.Controls.Add(input);
        Button save = new() { Text = "Save", DialogResult = DialogResult.OK, Left = 280, Top = 85, Width = 100 };
        Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 170, Top = 85 };
        form.Controls.Add(save); form.Controls.Add(cancel);
        form.AcceptButton = save; form.CancelButton = cancel;
        return form.ShowDialog() == DialogResult.OK ? input.Text : null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cached search and decrypted data are dropped first. Then the clipboard listener and
            // hotkey registered in Load are released. Disposing the NotifyIcon removes it from the
            // notification area.
            CancelSearch(true);
            Native.RemoveClipboardFormatListener(Handle);
            Native.UnregisterHotKey(Handle, 1);
            icon.Dispose(); syncTimer.Dispose(); lockTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
