namespace IClippy;

/// <summary>
/// What the device-side download is doing right now, to mirror in the
/// popup: a determinate download bar or a settled status line.
/// </summary>
internal record TransferState(string Name, string State, int Progress)
{
    /// <summary>
    /// Progress is clamped so out-of-range reports show 0–100%; any unlisted state, null included,
    /// reads as waiting.
    /// </summary>
    public string Label => State switch
    {
        "downloading" => $"Downloading · {Math.Clamp(Progress, 0, 100)}%",
        "downloaded" => "Downloaded · ready to save or open",
        "saved" => "Saved",
        "failed" => "Download failed · retry available",
        _ => "Waiting for device confirmation",
    };
}
