/*
 * Holds the modifier bit flags for RegisterHotKey, combined with bitwise OR.
 */
namespace IClippy;

internal static class ClipboardManager
{
    // RegisterHotKey modifier flags.
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4;
}
