namespace IClippy;

/// <summary>
/// A device this desktop has received files from, persisted so we can
/// offer it back as a send target even though we never paired with it
/// up front. The id, once learned, is what lets future file offers
/// survive the device renaming itself.
/// </summary>
internal record ReceivedDevice(string Name, double ReceivedAt, string? DeviceId = null);
