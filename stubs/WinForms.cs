// Stand-ins for the WinForms members of .NET 8 that net48 lacks and the code calls (both programs compile this file).
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

internal static class WinFormsShims
{
    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

    extension(Application)
    {
        // DPI awareness is set by the Windows manifest; Mono scales by itself.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        // Kept as the box's accessible description: Mono's TextBox draws no cue banner.
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var text) ? text : "";
            set { placeholders.Remove(box); placeholders.Add(box, value); box.AccessibleDescription = value; }
        }
    }
}
