/*
 * Installs and uninstalls iClippy for the current user from a single executable. Main first
 * requires Windows 11 (build 22000), then branches on its arguments. With --uninstall it asks for
 * confirmation and relaunches a temp copy of itself with --remove, so the running process is not
 * the Uninstall.exe being deleted. With --remove it runs EnsureClosed then Remove. With no
 * argument it shows an install dialog whose button runs EnsureClosed then Install, which extracts
 * an embedded zip, copies itself in as the uninstaller, adds a Start menu shortcut and registers
 * an HKCU uninstall entry.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Versioning;

internal static class Setup
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER; Install writes this key and Remove deletes it, so both must
    /// use the same path.
    /// </summary>
    const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\iClippy";
    /// <summary>
    /// A per-user folder under local app data, so no administrator rights are needed; it is also
    /// the prefix that EnsureClosed and Install check paths against.
    /// </summary>
    static readonly string target =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "iClippy");
    static readonly string shortcut =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "iClippy.lnk");

    /// <summary>
    /// WinForms and the late-bound WScript.Shell COM object in Install both need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            MessageBox.Show("iClippy requires Windows 11 or later.", "iClippy setup");
            return;
        }
        if (args.Contains("--uninstall"))
        {
            if (MessageBox.Show("Uninstall iClippy? Your encrypted library and preferences will be kept.",
                "Uninstall iClippy", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // The GUID in the name keeps each run's temp copy distinct.
            var copy = Path.Combine(Path.GetTempPath(), $"iClippy-Uninstall-{Guid.NewGuid()}.exe");
            File.Copy(Environment.ProcessPath!, copy);
            Process.Start(new ProcessStartInfo(copy, "--remove") { UseShellExecute = true });
            return;
        }
        if (args.Contains("--remove"))
        {
            // Any exception from EnsureClosed or Remove ends up in a message box, and the process
            // exits either way.
            try { EnsureClosed(); Remove(); MessageBox.Show("iClippy was uninstalled. Your encrypted library has been kept in your local app data.", "iClippy"); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "iClippy"); }
            return;
        }

        using var form = new Form
        {
            Text = "Install iClippy", Width = 540, Height = 330,
            StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10),
            BackColor = Color.FromArgb(30, 31, 39), ForeColor = Color.White
        };
        var title = new Label { Text = "iClippy for Windows", Font = new Font("Segoe UI", 23, FontStyle.Bold), Left = 28, Top = 25, Width = 470, Height = 45 };
        form.Controls.Add(title);
        var body = new Label { Text = "Your clipboard, close at hand.\n\nInstalls for your Windows account, adds a Start menu shortcut, and appears in Installed apps. No administrator permission needed.", Left = 30, Top = 85, Width = 465, Height = 115 };
        form.Controls.Add(body);
        var progress = new Label { Left = 30, Top = 205, Width = 460, Height = 28 };
        form.Controls.Add(progress);
        var install = new Button { Text = "Install iClippy", Left = 330, Top = 242, Width = 165, Height = 36, BackColor = Color.FromArgb(104, 88, 221), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        form.Controls.Add(install);
        var cancel = new Button { Text = "Cancel", Left = 220, Top = 242, Width = 95, Height = 36 };
        form.Controls.Add(cancel);
        cancel.Click += (_, _) => form.Close();
        // After a successful install this flag turns the Install button into a launcher for the
        // installed app.
        bool installed = false;
        install.Click += (_, _) =>
        {
            try
            {
                if (installed)
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(target, "iClippy.exe")) { UseShellExecute = true });
                    form.Close();
                    return;
                }
                EnsureClosed();
                install.Enabled = false;
                progress.Text = "Installing…";
                Install();
                installed = true;
                progress.Text = "Installed. Ctrl+Shift+V opens your clipboard.";
                install.Text = "Open iClippy";
                install.Enabled = true;
                cancel.Text = "Close";
            }
            catch (Exception ex)
            {
                // installed stays false here, so pressing the re-enabled button retries the whole
                // install.
                progress.Text = "Installation could not finish.";
                install.Enabled = true;
                MessageBox.Show(ex.Message, "iClippy setup");
            }
        };
        Application.Run(form);
    }

    /// <summary>
    /// Throws if any process named iClippy was started from inside target. If its path cannot be
    /// read (Win32Exception), it is treated as possibly installed and the operation is also
    /// stopped.
    /// </summary>
    static void EnsureClosed()
    {
        foreach (var process in Process.GetProcessesByName("iClippy"))
        {
            using (process)
            {
                try
                {
                    // The appended separator keeps a sibling folder such as ...\iClippy2 from
                    // matching. A null path makes the comparison null, and "== true" treats that
                    // as not installed.
                    if (process.MainModule?.FileName?.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == true)
                        throw new InvalidOperationException("Quit iClippy using its system tray menu, then run setup again.");
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    throw new InvalidOperationException("Close any running iClippy app, then try again.");
                }
            }
        }
    }

    static void Install()
    {
        Directory.CreateDirectory(target);
        // A missing embedded resource becomes an IOException, which the caller shows to the user.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("iClippy.Payload.zip") ?? throw new IOException("Installer payload missing");
        using var archive = new ZipArchive(stream);
        foreach (var entry in archive.Entries)
        {
            // An empty Name marks a directory entry; folders are created per file below instead.
            if (entry.Name.Length == 0) continue;
            // Guards against entries that escape the folder: an entry like "..\evil.exe" resolves
            // outside target and fails the prefix check.
            var path = Path.GetFullPath(Path.Combine(target, entry.FullName));
            if (!path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid installer path");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Overwriting lets a reinstall replace files from an earlier install.
            entry.ExtractToFile(path, true);
        }
        var uninstaller = Path.Combine(target, "Uninstall.exe");
        File.Copy(Environment.ProcessPath!, uninstaller, true);
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcut service unavailable");
        // The COM shell object is late-bound through dynamic, so member names are resolved only at
        // run time.
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic link = shell.CreateShortcut(shortcut);
        link.TargetPath = Path.Combine(target, "iClippy.exe");
        link.WorkingDirectory = target;
        link.Description = "iClippy encrypted clipboard";
        link.Save();
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(uninstallKey);
        key.SetValue("DisplayName", "iClippy");
        key.SetValue("DisplayVersion", "0.6.8");
        key.SetValue("Publisher", "iClippy");
        key.SetValue("InstallLocation", target);
        key.SetValue("DisplayIcon", Path.Combine(target, "iClippy.exe"));
        // Quoting keeps a path with spaces intact. Windows runs this with --uninstall, which
        // reaches the confirmation branch in Main.
        key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall");
        // These two flags hide the Modify and Repair options for this entry in Installed apps.
        key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
    }

    static void Remove()
    {
        // Only these named files are deleted. Anything else left in target keeps the folder in
        // place, because it is removed only when empty.
        foreach (var file in new[] { "iClippy.exe", "Uninstall.exe", "iClippy.pdb", "iClippy.dll", "iClippy.deps.json", "iClippy.runtimeconfig.json" })
        {
            var path = Path.Combine(target, file);
            if (File.Exists(path)) File.Delete(path);
        }
        if (Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target);
        if (File.Exists(shortcut)) File.Delete(shortcut);
        // With false, a missing key is not an error, so a second uninstall still succeeds.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, false);
        // Removes a per-user startup entry named iClippy if one exists. run is null when the Run
        // key itself is absent.
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        run?.DeleteValue("iClippy", false);
    }
}
