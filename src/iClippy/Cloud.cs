/*
 * Plain data records for cloud collection entries and file transfers; only CollectionEntry adds
 * behavior, showing itself as kind and title.
 */
namespace IClippy;

internal record CollectionEntry(
    string Kind,
    string Title,
    string? Text = null,
    string? Image = null,
    string? FileId = null,
    string? Key = null,
    string? Name = null)
{
    public override string ToString() => Kind + " · " + Title;
}
internal record CollectionResult(string Id, string Url, double Expires);
internal record TransferMetadata(string Name, long Size, string[]? ChunkHashes = null);
/// <summary>
/// Seen is read as Unix milliseconds when the device picker shows it.
/// </summary>
internal record TransferDevice(string Id, string Name, string Platform, double Seen);
internal record TransferDelivery(string DeviceId, string Metadata, double SentAt);
