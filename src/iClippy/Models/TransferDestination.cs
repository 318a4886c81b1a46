namespace IClippy;

/// <summary>
/// Identifies a device that has historically sent something to us.
/// Surfaced in the tray's "Send clipboard to" submenu so the user can
/// target a specific device deliberately, even while we remain in
/// open discovery mode and accept senders we haven't paired with yet.
/// </summary>
internal record TransferDestination(string Name, string Sender);
