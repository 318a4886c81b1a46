/*
 * Holds user settings as a record of mutable flags, where text capture, image capture and
 * credential detection default on, and pausing, direct paste and launch-at-login default off.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace IClippy;

internal record Preferences
{
    public bool Paused { get; set; }
    public bool CaptureImages { get; set; } = true;
    public bool CaptureText { get; set; } = true;
    public bool CredentialDetection { get; set; } = true;
    public bool DirectPaste { get; set; }
    public bool LaunchAtLogin { get; set; }
    /// <summary>
    /// The char 'V' converts implicitly to its code 86, which is used as the default hotkey value.
    /// </summary>
    public uint Hotkey { get; set; } = 'V';
    /// <summary>
    /// The two modifier flags are combined by bitwise OR, so both must be held with the hotkey.
    /// </summary>
    public uint Modifiers { get; set; } = ClipboardManager.MOD_CONTROL | ClipboardManager.MOD_SHIFT;
}
