/*
 * Starts the tray window, or, when another instance holds the mutex, asks it to show its tray.
 */
namespace IClippy;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        using var instance = new Mutex(true, "iClippy.SingleInstance", out bool first);
        if (!first) { Native.Show(); return; }
        Application.Run(new TrayWindow());
    }
}
