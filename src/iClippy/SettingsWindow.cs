/*
 * Builds a tabbed settings dialog whose controls read from and write to a shared LibraryStore. It
 * calls the changed callback after operations that alter state, and again when the form closes.
 * The constructor lays out every page at once: an Account page that shows sign-in or sign-out
 * depending on whether an email is stored, a Plan page only when signed in, a Recovery page that
 * imports or exports a base64-encoded pairing, and Preferences. Asynchronous handlers disable
 * their own buttons while awaiting store calls and show results or exception messages in labels.
 * Static helpers build pages, titles, notes and labelled text boxes in one style, and Toggle and
 * Run route preference edits through save, notify and error reporting.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IClippy;

sealed class SettingsWindow : Form
{
    /// <summary>
    /// Every page reads this store only while the constructor runs, so the displayed values reflect
    /// its state when the window was built.
    /// </summary>
    readonly LibraryStore store;
    /// <summary>
    /// Owner callback, invoked after successful sign-in, connecting a library, Run actions, hotkey
    /// edits and whenever the form closes.
    /// </summary>
    readonly Action changed;
    /// <summary>
    /// Shared status label on the Account page; Run and the recovery handler also write here. With
    /// a height limit of zero it wraps at 520 pixels and grows downward.
    /// </summary>
    readonly Label message = new()
    {
        AutoSize = true,
        MaximumSize = new System.Drawing.Size(520, 0),
        ForeColor = System.Drawing.Color.Silver,
        Margin = new Padding(0, 15, 0, 10),
    };

    /// <summary>
    /// Tabs appear in the order Page is called: Account, Plan (only when an email is stored),
    /// Recovery, Preferences.
    /// </summary>
    public SettingsWindow(LibraryStore store, Action changed)
    {
        this.store = store;
        this.changed = changed;
        Text = "iClippy Settings";
        Width = 610;
        Height = 650;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(32, 33, 39);
        ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 10);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new System.Drawing.Point(16, 8) };
        Controls.Add(tabs);

        var account = Page(tabs, "Account");
        account.Controls.Add(Title("Your iClippy account"));
        if (store.State.Email is null)
        {
            var email = Input(account, "Email address", "you@example.com");
            var password = Input(account, "Vault password", "Your iClippy password", secure: true);
            var actions = new FlowLayoutPanel { Width = 520, Height = 45 };
            // Both buttons are created with no-op actions and get their real handlers through
            // Click below, after Authenticate exists, because Authenticate refers to both buttons.
            var signin = TrayWindow.Button("Sign in", () => { }, 125);
            signin.BackColor = System.Drawing.Color.FromArgb(100, 89, 219);
            var signup = TrayWindow.Button("Create account", () => { }, 155);
            // Shared handler for both buttons; create is false for Sign in and true for Create
            // account. The progress callback skips updates once the form is disposed, so progress
            // reported after Settings closes does not touch a disposed label.
            async void Authenticate(object? _, EventArgs __, bool create)
            {
                // Disabling both buttons prevents a second attempt from starting while one is
                // still awaiting.
                signin.Enabled = signup.Enabled = false;
                message.Text = "Connecting securely…";
                try
                {
                    await store.Authenticate(email.Text, password.Text, create, text =>
                    {
                        if (!IsDisposed)
                            message.Text = text;
                    });
                    // The password is cleared only after success, so a failed attempt can be
                    // retried without retyping.
                    password.Clear();
                    this.changed();
                    message.Text = "Signed in. Your history is downloading in the background. You can close Settings.";
                    signin.Text = "Connected";
                }
                catch (Exception error)
                {
                    message.Text = error.Message;
                }
                finally
                {
                    // The buttons come back only while the store still has no email, so once an
                    // email is recorded they stay disabled in this window.
                    signin.Enabled = signup.Enabled = store.State.Email is null;
                }
            }
            signin.Click += (sender, e) => Authenticate(sender, e, false);
            signup.Click += (sender, e) => Authenticate(sender, e, true);
            actions.Controls.Add(signin);
            actions.Controls.Add(signup);
            account.Controls.Add(actions);
            account.Controls.Add(Note("Create account is for a new library. Sign in is for your existing account. A new password must be at least 10 characters. Confirmation may arrive by email."));
        }
        else
        {
            account.Controls.Add(Note(store.State.Email));
            account.Controls.Add(Note("Use this same account on your Mac and phones."));
            // Sign-out goes through Run, so a thrown error lands in the message label instead of
            // closing the window.
            account.Controls.Add(TrayWindow.Button("Sign out", () => Run(() => { store.SignOut(); Close(); }), 130));
            account.Controls.Add(Note("Deleting your account removes it and your encrypted library from the server permanently. It does not cancel a subscription bought through a store."));
            account.Controls.Add(TrayWindow.Button("Delete account…", ConfirmDeleteAccount, 150));
        }
        // Added after the branch so the status label sits below whichever controls were shown;
        // store.Status is read once here and not refreshed.
        account.Controls.Add(message);
        account.Controls.Add(Note(store.Status));

        if (store.State.Email is not null)
        {
            var plan = Page(tabs, "Plan");
            plan.Controls.Add(Title("Plan & synced storage"));
            plan.Controls.Add(Note("Free includes 200 MB of synced storage. Pro raises that to 5 GB for the same iClippy account on your devices."));
            var summary = Note("Refresh to see your current plan and storage usage.");
            plan.Controls.Add(summary);
            var meter = new ProgressBar { Width = 510, Height = 10, Style = ProgressBarStyle.Continuous };
            plan.Controls.Add(meter);
            var verification = Input(plan, "Vault password if verification is needed", "Your iClippy password", secure: true);
            // The password box is needed only when the plan cannot be read without it; refreshPlan
            // re-evaluates this after every refresh.
            verification.Visible = !store.CanReadPlanSilently;
            plan.Controls.Add(new Label { Text = "Billing", AutoSize = true, Margin = new Padding(0, 12, 0, 5) });
            var term = new ComboBox { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = System.Drawing.Color.FromArgb(22, 23, 29), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 0, 12) };
            // Index 0 maps to "month" and index 1 to "year" when checkout starts.
            term.Items.AddRange(new object[] { "$0.99 / month", "$9.99 / year (two months free)" });
            term.SelectedIndex = 0;
            plan.Controls.Add(term);
            var refresh = TrayWindow.Button("Refresh plan", () => { }, 135);
            var upgrade = TrayWindow.Button("Upgrade to Pro", () => { }, 145);
            // Gets a checkout URL from the store, opens it in the default browser, then either
            // polls for the new plan or tells the user to refresh manually.
            async void upgradePlan(object? _, EventArgs __)
            {
                upgrade.Enabled = false;
                summary.Text = "Opening checkout…";
                try
                {
                    var url = await store.StartCheckout(verification.Text, term.SelectedIndex == 1 ? "year" : "month");
                    verification.Clear();
                    // UseShellExecute makes the OS open the URL with the default browser rather
                    // than treat it as an executable.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    if (store.CanReadPlanSilently)
                    {
                        summary.Text = "Waiting for your payment to clear. This usually takes a few seconds.";
                        bool granted = false;
                        // Polls at most 36 times at 5000 ms, about three minutes, stopping early
                        // once pro or an active trial is reported.
                        for (int attempt = 0; attempt < 36 && !granted; attempt++)
                        {
                            await Task.Delay(5000);
                            try
                            {
                                var latest = await store.ReadPlan("");
                                granted = latest.GetProperty("pro").GetBoolean()
                                          || (latest.TryGetProperty("trialActive", out var t) && t.GetBoolean());
                            }
                            catch { /* keep waiting quietly */ }
                        }
                        if (granted)
                        {
                            // Replaces the store's delegate with one that returns true, so other
                            // code asking IsPro sees Pro immediately.
                            store.IsPro = () => true;
                            upgrade.Text = "Pro active";
                            summary.Text = "Pro is active on this account.";
                        }
                        else
                        {
                            summary.Text = "Still waiting on Stripe. Click Refresh plan once the payment goes through.";
                            upgrade.Enabled = true;
                        }
                        // Returning here skips the manual-refresh message meant for accounts that
                        // need a password to read the plan.
                        return;
                    }
                    summary.Text = "Checkout opened in your browser. After paying, return here and click Refresh plan.";
                }
                catch (Exception error)
                {
                    summary.Text = error.Message;
                    upgrade.Enabled = true;
                }
            }
            async void refreshPlan(object? _, EventArgs __)
            {
                // The password is copied and cleared before the await, so it does not stay in the
                // box while the request runs.
                var verificationText = verification.Text;
                verification.Clear();
                refresh.Enabled = false;
                summary.Text = "Checking your plan…";
                try
                {
                    var latest = await store.ReadPlan(verificationText);
                    // Byte counts are converted to MB by dividing by 1048576; for example 52428800
                    // used of 209715200 gives 50 of 200 MB and a meter of 25.
                    var used = latest.GetProperty("usedBytes").GetInt64() / 1048576.0;
                    var quota = latest.GetProperty("quotaBytes").GetInt64() / 1048576.0;
                    var pro = latest.GetProperty("pro").GetBoolean()
                              || (latest.TryGetProperty("trialActive", out var trialNode) && trialNode.GetBoolean());
                    // The delegate captures this refresh's result, so IsPro keeps answering it
                    // until the next refresh or upgrade.
                    store.IsPro = () => pro;
                    summary.Text = $"{(pro ? "Pro active" : "Free plan")} · {used:0.#} of {quota:0.#} MB used";
                    // The clamp keeps the bar within its 0–100 range; usage above quota, such as
                    // 250 of 200 MB, shows as 100.
                    meter.Value = (int)Math.Clamp(used / quota * 100, 0, 100);
                    // The at-limit warning takes precedence; the near-limit one appears only when
                    // storage is not already full.
                    if (latest.GetProperty("storageAtLimit").GetBoolean())
                        summary.Text += "\nSync storage is full. Remove large clips or upgrade for more space.";
                    else if (latest.GetProperty("storageNearLimit").GetBoolean())
                        summary.Text += "\nYou’ve used at least 80% of your sync storage. Pro gives you 5 GB.";
                    upgrade.Text = pro ? "Pro active" : "Upgrade to Pro";
                    upgrade.Enabled = !pro;
                }
                catch (Exception error)
                {
                    summary.Text = error.Message;
                    meter.Value = 0;
                    upgrade.Enabled = true;
                }
                finally
                {
                    refresh.Enabled = true;
                    verification.Visible = !store.CanReadPlanSilently;
                }
            }
            upgrade.Click += upgradePlan;
            refresh.Click += refreshPlan;
            var openBilling = TrayWindow.Button("Open pricing page", () => { Process.Start(new ProcessStartInfo("https://clipboard-app.example/#pricing") { UseShellExecute = true }); }, 155);
            plan.Controls.Add(refresh);
            plan.Controls.Add(upgrade);
            // When no password is needed, the plan is fetched as soon as the page is built by
            // raising the refresh button's click.
            if (store.CanReadPlanSilently)
                refresh.PerformClick();
            plan.Controls.Add(openBilling);
            plan.Controls.Add(Note($"Signed in as {store.State.Email}. Upgrade opens a secure checkout and matches Pro to this account automatically. Cancel anytime."));
        }

        var recovery = Page(tabs, "Recovery");
        recovery.Controls.Add(Title("Connect another device"));
        recovery.Controls.Add(Note("Your recovery code grants access to your encrypted library. Keep it private."));
        var code = Input(recovery, "Recovery code", "Paste a code from your Mac or phone", true);
        var join = TrayWindow.Button("Connect library", () => { }, 165);
        // Reverses the export below: trims, base64-decodes, reads UTF-8, then Wire.Decode builds
        // the Pairing. Bad base64 or decoding errors are caught and shown in a message box.
        join.Click += async (_, _) =>
        {
            join.Enabled = false;
            try
            {
                await store.Connect(Wire.Decode<Pairing>(Encoding.UTF8.GetString(Convert.FromBase64String(code.Text.Trim()))));
                code.Clear();
                this.changed();
                message.Text = "Connected";
                // On success Settings closes, which also fires FormClosed and notifies the owner
                // again.
                Close();
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "iClippy");
            }
            finally
            {
                join.Enabled = true;
            }
        };
        recovery.Controls.Add(join);
        // The copy button exists only when a pairing is stored, and copying needs an explicit OK.
        // Encoding is Wire.Encode, then UTF-8 bytes, then base64, matching what the Connect
        // handler decodes.
        if (store.State.Pairing is not null)
            recovery.Controls.Add(TrayWindow.Button("Copy recovery code", () =>
            {
                if (MessageBox.Show("This code can open your library. Copy it only to a device you own.", "iClippy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    Clipboard.SetText(Convert.ToBase64String(Encoding.UTF8.GetBytes(Wire.Encode(store.State.Pairing))));
            }, 190));

        var preferences = Page(tabs, "Preferences");
        preferences.Controls.Add(Title("Capture & workflow"));
        // Each toggle writes its preference and saves through Run, so a failure shows in the
        // Account message label.
        Toggle(preferences, "Pause capture and sync", store.State.Preferences.Paused, v => store.State.Preferences.Paused = v);
        Toggle(preferences, "Capture text and links", store.State.Preferences.CaptureText, v => store.State.Preferences.CaptureText = v);
        Toggle(preferences, "Capture images", store.State.Preferences.CaptureImages, v => store.State.Preferences.CaptureImages = v);
        Toggle(preferences, "Save likely credentials to Vault", store.State.Preferences.CredentialDetection, v => store.State.Preferences.CredentialDetection = v);
        Toggle(preferences, "Enable direct paste on Enter / double-click", store.State.Preferences.DirectPaste, v => store.State.Preferences.DirectPaste = v);
        preferences.Controls.Add(Note("Direct paste is off by default. Click a card to select it and press Ctrl+C to copy. Use Left/Right to navigate, Ctrl+F to search, and Escape to hide."));
        Toggle(preferences, "Launch iClippy when I sign in to Windows", store.State.Preferences.LaunchAtLogin, v =>
        {
            // Writes or removes a value under the per-user Run key. The path is quoted so a
            // process path containing spaces is read as one command.
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (v)
                run.SetValue("iClippy", '"' + Environment.ProcessPath + '"');
            else
                run.DeleteValue("iClippy", throwOnMissingValue: false);
            // The preference is set only after the registry call succeeds; if it throws, Run
            // reports it and the stored preference stays as it was.
            store.State.Preferences.LaunchAtLogin = v;
        });
        var hotkey = Input(preferences, "Show clipboard shortcut", "Click here and press your shortcut");
        // Read-only stops typed text but still raises KeyDown; SuppressKeyPress below also
        // discards the character.
        hotkey.ReadOnly = true;
        hotkey.Text = ShortcutText();
        hotkey.KeyDown += (_, e) =>
        {
            e.SuppressKeyPress = true;
            // A bare Ctrl, Shift or Alt (Menu) press is ignored while the user is still holding
            // modifiers before the main key.
            if (e.KeyCode is Keys.ControlKey or Keys.ShiftKey or Keys.Menu)
                return;
            var modifier = (e.Control ? ClipboardManager.MOD_CONTROL : 0) | (e.Shift ? ClipboardManager.MOD_SHIFT : 0) | (e.Alt ? ClipboardManager.MOD_ALT : 0);
            // At least one modifier is required: plain F9 is rejected, while Ctrl+Shift+V stores
            // the Ctrl and Shift bits with Keys.V.
            if (modifier == 0)
            {
                hotkey.Text = "Include Ctrl, Shift or Alt";
                return;
            }
            store.State.Preferences.Modifiers = modifier;
            store.State.Preferences.Hotkey = (uint)e.KeyCode;
            hotkey.Text = ShortcutText();
            // Saved and reported straight away rather than through Run, so the new shortcut is
            // passed to the owner immediately.
            store.Save();
            changed();
        };
        preferences.Controls.Add(Note("Vault uses Windows Hello biometrics or PIN. It locks on window deactivation and after five minutes. Copied Vault items are cleared after one minute if the clipboard has not changed."));

        var done = TrayWindow.Button("Done", Close, 110);
        done.Dock = DockStyle.Bottom;
        Controls.Add(done);
        // Every way of closing the form, including the Done button and the title bar, notifies the
        // owner.
        FormClosed += (_, _) => changed();
    }

    /// <summary>
    /// Builds the label from stored preferences in the fixed order Ctrl, Shift, Alt, then the key's
    /// enum name; Ctrl and Alt with V gives "Ctrl + Alt + V".
    /// </summary>
    string ShortcutText()
    {
        var p = store.State.Preferences;
        return $"{((p.Modifiers & ClipboardManager.MOD_CONTROL) > 0 ? "Ctrl + " : "")}{((p.Modifiers & ClipboardManager.MOD_SHIFT) > 0 ? "Shift + " : "")}{((p.Modifiers & ClipboardManager.MOD_ALT) > 0 ? "Alt + " : "")}{(Keys)p.Hotkey}";
    }

    /// <summary>
    /// Shows a modal confirmation owned by Settings. Deletion proceeds only when the trimmed text
    /// is exactly DELETE, case-sensitive. On success it closes the dialog, shows the store's reply
    /// and closes Settings. On failure it shows the error and re-enables the button.
    /// </summary>
    void ConfirmDeleteAccount()
    {
        // The using disposes the dialog once ShowDialog returns, whichever button ended it.
        using var dialog = new Form
        {
            Text = "Delete your iClippy account",
            Width = 540,
            Height = 360,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = System.Drawing.Color.FromArgb(32, 33, 39),
            ForeColor = System.Drawing.Color.White,
        };
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20), WrapContents = false };
        dialog.Controls.Add(stack);
        stack.Controls.Add(new Label
        {
            Text = "This permanently removes your account and your encrypted clipboard library from the server, including pinned items and Vault contents. It cannot be undone and iClippy cannot recover it for you.\r\n\r\nExport a backup first if you want to keep anything. A subscription bought through a store is not cancelled by this.",
            Width = 470,
            Height = 110,
            AutoSize = false,
            ForeColor = System.Drawing.Color.Silver,
        });
        var typed = new TextBox { Width = 470, PlaceholderText = "Type DELETE to confirm", BackColor = System.Drawing.Color.FromArgb(22, 23, 29), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 10) };
        stack.Controls.Add(typed);
        var secret = new TextBox { Width = 470, UseSystemPasswordChar = true, PlaceholderText = "Your iClippy account password", BackColor = System.Drawing.Color.FromArgb(22, 23, 29), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 10) };
        stack.Controls.Add(secret);
        var status = new Label { Width = 470, Height = 42, AutoSize = false, ForeColor = System.Drawing.Color.Silver };
        stack.Controls.Add(status);
        var row = new FlowLayoutPanel { Width = 470, Height = 44 };
        stack.Controls.Add(row);
        row.Controls.Add(TrayWindow.Button("Keep my account", () => dialog.Close(), 150));
        // Declared first so the click lambda can refer to the button it belongs to.
        Button? remove = null;
        remove = TrayWindow.Button("Delete permanently", async () =>
        {
            // The confirmation is checked before any call, so a mistyped word never reaches the
            // store.
            if (typed.Text.Trim() != "DELETE")
            {
                status.ForeColor = System.Drawing.Color.Firebrick;
                status.Text = "Type DELETE to confirm. Nothing was deleted.";
                return;
            }
            remove!.Enabled = false;
            status.ForeColor = System.Drawing.Color.Silver;
            status.Text = "Deleting your account and library. This can take up to a minute…";
            try
            {
                var message = await store.DeleteAccount(secret.Text);
                dialog.Close();
                MessageBox.Show(message, "iClippy");
                Close();
            }
            catch (Exception error)
            {
                status.ForeColor = System.Drawing.Color.Firebrick;
                status.Text = error.Message;
                remove!.Enabled = true;
            }
        }, 170);
        row.Controls.Add(remove);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// changed runs only when the action completes without throwing; any exception's message goes
    /// to the shared Account label instead.
    /// </summary>
    void Run(Action action)
    {
        try
        {
            action();
            changed();
        }
        catch (Exception error)
        {
            message.Text = error.Message;
        }
    }

    /// <summary>
    /// Checked is set in the initializer before the handler is attached, so building the page does
    /// not trigger a save.
    /// </summary>
    void Toggle(FlowLayoutPanel parent, string text, bool value, Action<bool> change)
    {
        var toggle = new CheckBox { Text = text, Checked = value, AutoSize = true, Margin = new Padding(0, 10, 0, 10) };
        toggle.CheckedChanged += (_, _) => Run(() => { change(toggle.Checked); store.Save(); });
        parent.Controls.Add(toggle);
    }

    /// <summary>
    /// Adds a tab and returns a scrolling top-down panel; controls appear in the order callers add
    /// them.
    /// </summary>
    static FlowLayoutPanel Page(TabControl tabs, string name)
    {
        var page = new TabPage(name) { BackColor = System.Drawing.Color.FromArgb(32, 33, 39), ForeColor = System.Drawing.Color.White };
        tabs.TabPages.Add(page);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };
        page.Controls.Add(panel);
        return panel;
    }

    static Label Title(string text) => new()
    {
        Text = text,
        Font = new System.Drawing.Font("Segoe UI", 17, System.Drawing.FontStyle.Bold),
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 20),
    };

    /// <summary>
    /// Notes wrap at 510 pixels and grow in height to fit their text.
    /// </summary>
    static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new System.Drawing.Size(510, 0),
        ForeColor = System.Drawing.Color.Silver,
        Margin = new Padding(0, 10, 0, 16),
    };

    /// <summary>
    /// Adds a caption label and then the text box to the parent, returning the box so callers can
    /// read or wire it; secure masks typed characters.
    /// </summary>
    static TextBox Input(FlowLayoutPanel parent, string label, string hint, bool secure = false)
    {
        parent.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 12, 0, 5) });
        var box = new TextBox { Width = 510, PlaceholderText = hint, UseSystemPasswordChar = secure, BackColor = System.Drawing.Color.FromArgb(22, 23, 29), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 12) };
        parent.Controls.Add(box);
        return box;
    }
}
