/*
 * Holds a stored file transfer and wraps it with client-side details such as name, key and
 * delivery state. The wrapper derives display text for delivery, size, retention, link and search
 * status from those fields. TransferFailure pairs an error message with an HTTP status.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace IClippy;

/// <summary>
/// Expires and ShareExpires are read below as Unix milliseconds; Kept and Shared count as set only
/// when equal to 1.
/// </summary>
internal record FileTransfer(
    string Id, long Size, int Chunks, string Metadata, string WrappedKey,
    double Created, double Expires, int Shared,
    TransferReceipt[]? Receipts = null, string? SearchMetadata = null,
    TransferDelivery[]? Deliveries = null, int Kept = 0, double? ShareExpires = null,
    TransferStateRecord[]? DeliveryStates = null);

internal record TransferItem(
    FileTransfer Record, string Name, string Key,
    string[]? ChunkHashes = null, ReceivedDevice[]? ReceivedOn = null,
    TransferSearch? Search = null, string[]? Destinations = null,
    string? IncomingFrom = null, string? DeliveryNote = null,
    string? IncomingState = null)
{
    /// <summary>
    /// Picks the first that applies: explicit note, newest receiving device, incoming sender,
    /// non-empty destinations, else plain upload.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DeliverySummary => DeliveryNote ?? (ReceivedOn?.OrderByDescending(r => r.ReceivedAt).FirstOrDefault() is { } latest ? $"Downloaded on {latest.Name}" : IncomingFrom is not null ? $"Incoming from {IncomingFrom} · Receive file" : Destinations is not null && Destinations.Length > 0 ? $"Sent to {string.Join(", ", Destinations)} · waiting for receipt" : "Uploaded · ready to download");
    public bool IsKept => Record.Kept == 1;
    /// <summary>
    /// Thresholds are 1024 and 1048576 bytes, so 1023 gives "1023 B" and 1536 gives "1.5 KB".
    /// </summary>
    public string StorageLabel => Record.Size >= 1024 ? Record.Size >= 1024 * 1024 ? $"{Record.Size / 1_048_576.0:F1} MB" : $"{Record.Size / 1024.0:F1} KB" : $"{Record.Size} B";
    public string RetentionAction => IsKept ? "Make temporary (7 days)" : $"Keep file · Uses {StorageLabel}";
    public string RetentionSummary
    {
        get
        {
            if (IsKept) return $"Kept until you delete it · Uses {StorageLabel} of storage";
            var expires = DateTimeOffset.FromUnixTimeMilliseconds((long)Record.Expires);
            // Rounds remaining days up and clamps at zero, so 1.2 days shows 2 and a past expiry
            // shows "Expires today".
            var days = Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.Now).TotalDays));
            return $"Temporary · {(days == 0 ? "Expires today" : $"Expires in {days} day{(days == 1 ? "" : "s")}")} ({expires.LocalDateTime.ToShortDateString()})";
        }
    }
    /// <summary>
    /// Empty unless the transfer is shared and has a link expiry.
    /// </summary>
    public string LinkSummary => Record.Shared == 1 && Record.ShareExpires is { } expires ? $"Link expires {DateTimeOffset.FromUnixTimeMilliseconds((long)expires).LocalDateTime.ToShortDateString()}" : "";
    public string SearchSummary => Search?.Status ?? "Contents not indexed";
}

internal sealed class TransferFailure(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}
