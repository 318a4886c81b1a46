namespace IClippy;

/// <summary>JSON row shape the Android device PUTs to record a completed receive.</summary>
internal record TransferReceipt(string DeviceId, string Metadata, double ReceivedAt);
