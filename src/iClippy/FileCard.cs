/*
 * Immutable record describing one file entry with its transfer and upload state.
 */
namespace IClippy;

internal record FileCard(string Id, string Name, string Source, long Size, double Created, TransferItem? Transfer, string Status, double Progress = 0, bool Busy = false, string? UploadedId = null, string? PendingUploadId = null);
