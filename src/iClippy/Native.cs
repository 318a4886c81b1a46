/*
 * Declares the Win32 calls the tray window makes, covering clipboard change listening, global
 * hotkeys, foreground switching, display affinity and DWM window attributes. It also carries
 * single-instance activation. ShowMessage is registered by name, so every process registering the
 * same string gets the same message id. Show broadcasts that id to all top-level windows, and the
 * running instance reacts to it.
 */
using System.Runtime.InteropServices;

namespace IClippy;

// user32 and dwmapi entry points the tray window calls.
internal static class Native
{
    /// <summary>
    /// Passed to SetWindowDisplayAffinity to keep a window out of screen captures and recordings.
    /// </summary>
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;

    /// <summary>Posted to every top-level window by a second start: the running instance shows its tray.</summary>
    public static readonly int ShowMessage = RegisterWindowMessage("iClippy.ShowTray");
    /// <summary>
    /// PostMessage returns without waiting for any window to handle the message, so true only means
    /// the message was queued.
    /// </summary>
    public static bool Show() => PostMessage(HWND_BROADCAST, ShowMessage, IntPtr.Zero, IntPtr.Zero);

    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] public static extern bool AddClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
