/*
 * Tests the clip tray's keyboard selection after it loses focus, its close handling, and whether
 * the file transfers window disposes rows that a reload replaces. The form code runs inside Ui.On,
 * and Ui.Pump waits for asynchronous UI updates before each assert.
 */
namespace IClippy.Tests;

public class WindowTests
{
    [Fact]
    public void KeyboardSelectionStillWorksAfterTheTrayLosesFocus() => Ui.On(() =>
    {
        using var tray = Ui.Tray("older", "newer");
        // Queries the one card panel afresh on each call and skips disposed cards, so it sees only
        // the cards that are live now.
        ClipCard[] Cards() => tray.Controls.OfType<BufferedCardPanel>().Single().Controls.OfType<ClipCard>().Where(c => !c.IsDisposed).ToArray();
        tray.Show();
        Ui.Pump(() => Cards().Length == 2);
        // Calls the protected handler by name to stand in for the tray losing focus.
        Ui.Raise(tray, "OnDeactivate", EventArgs.Empty);
        Ui.Pump(() => Cards().Length == 2);
        // With cards for "older" and "newer", one Right press should select "older".
        Ui.Raise(tray, "OnKeyDown", new KeyEventArgs(Keys.Right));
        Assert.Equal("older", Cards().Single(c => c.Selected).Clip.Text);
    });

    [Fact]
    public void ClosingHidesTheTrayButWindowsCanShutItDown() => Ui.On(() =>
    {
        using var tray = Ui.Tray();
        FormClosingEventArgs user = new(CloseReason.UserClosing, false), shutdown = new(CloseReason.WindowsShutDown, false);
        Ui.Raise(tray, "OnFormClosing", user);
        Ui.Raise(tray, "OnFormClosing", shutdown);
        // A user close is cancelled so the tray only hides, but a Windows shutdown close goes
        // through.
        Assert.Equal((true, false), (user.Cancel, shutdown.Cancel));
    });

    [Fact]
    public async Task FilesWindowDisposesTheRowsAReloadReplaces()
    {
        var (first, _, _) = await Relay.Devices();
        string path = Path.Combine(Library.Folder(), "notes.txt"); File.WriteAllText(path, "notes");
        // Uploads one file so that the window has exactly one row to list.
        await new FileTransferClient(first, journalDirectory: Library.Folder()).Upload(path, new Progress<double>(), CancellationToken.None);
        Ui.On(() =>
        {
            using var window = new FileTransfersWindow(first);
            var list = window.Controls.OfType<FlowLayoutPanel>().Single(p => p.Dock == DockStyle.Fill);
            var refresh = window.Controls.OfType<FlowLayoutPanel>().Single(p => p.Dock == DockStyle.Top).Controls.OfType<Button>().Single(b => b.Text == "Refresh");
            window.Show();
            Ui.Pump(() => list.Controls.Count == 1);
            var row = list.Controls[0];
            // Clicks Refresh on each pump until the one row is a new control, so the old row is
            // the one the reload replaced.
            Ui.Pump(() => { refresh.PerformClick(); return list.Controls.Count == 1 && list.Controls[0] != row; });
            Assert.True(row.IsDisposed);
        });
    }
}
