namespace IClippy;

/// <summary>JSON row shape the Android device PUTs to report its download state on an active transfer.</summary>
internal record TransferStateRecord(string DeviceId, string Metadata, double Updated);
