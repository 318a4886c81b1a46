/*
 * Shows one file transfer as a fixed-size card and lets the user act on it, plus a modal dialog
 * for picking a target device. The card keeps only the card id and the FileCards model. Each Apply
 * call rebuilds the text, progress bar and buttons from a FileCard snapshot, and every button or
 * menu item passes that card to a model method. DevicePicker returns the chosen TransferDevice, or
 * null when the dialog closes without a send.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IClippy;

internal sealed class FileCardControl : Panel
{
    private readonly FileCards model;
    public string Id { get; }
    private readonly Label description = new()
    {
        Dock = DockStyle.Fill,
        Padding = new(10),
        ForeColor = Color.Gainsboro
    };
    /// <summary>
    /// Apply multiplies card.Progress by 1000 and clamps it, so a fraction of 0.42 shows as 420.
    /// </summary>
    private readonly ProgressBar progress = new()
    {
        Dock = DockStyle.Bottom,
        Height = 8,
        Maximum = 1000
    };
    private readonly FlowLayoutPanel actions = new()
    {
        Dock = DockStyle.Bottom,
        Height = 38,
        WrapContents = false
    };

    public FileCardControl(FileCard card, FileCards model)
    {
        this.model = model;
        Id = card.Id;
        Width = 210;
        Height = 235;
        Margin = new(5);
        BackColor = Color.FromArgb(54, 55, 64);
        AccessibleName = "File: " + card.Name;
        // The fill label is added first so it is docked last and takes only the space left above
        // the two bottom-docked controls.
        Controls.Add(description);
        Controls.Add(progress);
        Controls.Add(actions);
        Apply(card);
    }

    /// <summary>
    /// Apply can run again with newer snapshots of the same card. It rebuilds the whole action row,
    /// so the button handlers capture the latest card.
    /// </summary>
    public void Apply(FileCard card)
    {
        // Size is shown in mebibytes: 3,145,728 bytes gives 3.0 MB. A null Transfer makes its
        // summary lines empty.
        description.Text =
            $"File · {Path.GetExtension(card.Name).TrimStart('.').ToUpperInvariant()}\n\n" +
            $"{card.Name}\n\n" +
            $"{card.Size / 1048576D:F1} MB\n" +
            $"{(card.Transfer is null ? "Temporary transfer" : card.Transfer.RetentionSummary)}\n" +
            $"{card.Transfer?.LinkSummary}\n" +
            $"{card.Status}\n" +
            $"{card.Transfer?.SearchSummary}";
        progress.Visible = card.Busy;
        progress.Value = Math.Clamp((int)(card.Progress * 1000), 0, 1000);
        // This takes a snapshot with ToArray because disposing a child removes it from the
        // collection being looped over. Clear alone would not dispose the old buttons.
        foreach (Control child in actions.Controls.Cast<Control>().ToArray()) child.Dispose();
        actions.Controls.Clear();
        // While busy, the only action is Pause, which cancels through the model.
        if (card.Busy)
        {
            actions.Controls.Add(TrayWindow.Button("Pause", () => model.Cancel(card.Id), 75));
            return;
        }
        // The primary button previews an incoming file that is already saved or downloaded, and
        // receives one that is not yet saved. Any other card, including one without a Transfer,
        // gets Copy.
        var open = card.Transfer?.IncomingFrom is not null && card.Transfer.IncomingState is
            "saved" or "downloaded";
        actions.Controls.Add(TrayWindow.Button(
            open ? "Open preview" : card.Transfer?.IncomingFrom is null ? "Copy file" : "Receive file",
            () => { if (open) model.Preview(card);
                else if (card.Transfer?.IncomingFrom is not null) model.Receive(card); else model.Copy(card); },
            110));
        // The overflow menu is built fresh on each click, so its items match the card passed to
        // the latest Apply.
        var more = TrayWindow.Button("•••", () =>
        {
            var menu = new ContextMenuStrip();
            if (card.Transfer is not null)
            {
                menu.Items.Add(card.Transfer.RetentionAction, null, (_, _) =>
                {
                    // The confirmation text depends on the current state: a kept file is warned
                    // that it returns to seven-day expiry.
                    if (MessageBox.Show(card.Transfer.IsKept
                        ? "This file will expire in seven days. Link expiry stays unchanged."
                        : $"Kept until you delete it. Uses {card.Transfer.StorageLabel} of account storage. Sharing links still expire within seven days.",
                        "iClippy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        model.SetKept(card);
                });
                menu.Items.Add("Preview", null, (_, _) => model.Preview(card));
                menu.Items.Add("Send to device…", null, (_, _) => model.Send(card));
                menu.Items.Add("Index contents for search", null, (_, _) => model.Index(card));
                menu.Items.Add("Receive file", null, (_, _) => model.Receive(card));
                menu.Items.Add("Copy sharing link", null, (_, _) => model.Share(card));
                menu.Items.Add("Revoke link", null, (_, _) => model.Revoke(card));
            }
            else if (card.Source is not null) menu.Items.Add("Retry upload", null, (_, _) => model.Upload(card.Id));
            menu.Items.Add("Delete", null, (_, _) => { if (MessageBox.Show(
                "Delete this transfer and revoke its link? Your original file is kept.", "iClippy",
                MessageBoxButtons.YesNo) == DialogResult.Yes) model.Delete(card); });
            // Disposal is posted with BeginInvoke so the menu is not disposed inside its own
            // Closed handler.
            menu.Closed += (_, _) => menu.BeginInvoke(menu.Dispose);
            menu.Show(Cursor.Position);
        }, 40);
        actions.Controls.Add(more);
    }
}

internal static class DevicePicker
{
    public static TransferDevice? Pick(List<TransferDevice> devices)
    {
        using var form = new Form { Text = "Send to device", Width = 430, Height = 330, StartPosition = FormStartPosition.CenterParent };
        var message = new Label { Dock = DockStyle.Top, Height = 65, Text =
            "Open iClippy on the receiving device first. Files appear when it next checks in; choose Receive to save a copy.", Padding = new(10) };
        var list = new ListBox { Dock = DockStyle.Fill };
        foreach (var d in devices) list.Items.Add(
            $"{d.Name} · {d.Platform} · Last checked in {DateTimeOffset.FromUnixTimeMilliseconds((long)d.Seen).LocalDateTime:g}");
        if (devices.Count == 0) message.Text = "No other devices yet. Open Files in iClippy on another signed-in device, then try again.";
        var ok = new Button { Text = "Send", Dock = DockStyle.Bottom, Enabled = devices.Count > 0 };
        // Send closes the dialog only when a row is selected. Any other close returns null.
        ok.Click += (_, _) => { if (list.SelectedIndex >= 0) form.DialogResult = DialogResult.OK; };
        form.Controls.Add(list);
        form.Controls.Add(message);
        form.Controls.Add(ok);
        if (devices.Count > 0) list.SelectedIndex = 0;
        // The list index is used directly on devices, so the list rows must stay in the same order
        // as the devices.
        return form.ShowDialog() == DialogResult.OK ? devices[list.SelectedIndex] : null;
    }
}
