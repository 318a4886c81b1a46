/*
 * Wraps an end-to-end encrypted file-transfer web API for the currently paired account. Files are
 * read in 4 MiB chunks, hashed with SHA-256 and encrypted with AES-GCM under a random per-file
 * key, and that key is sealed with the account's pairing key. Every server call goes through
 * Request, which adds a bearer token, retries once after a 401, caps the response at 32 MiB and
 * checks that the account is unchanged before and after the call. Upload keeps a sealed journal so
 * an interrupted upload resumes with the same transfer id, then indexes the file's text. List
 * later reverses every seal, using the same context strings that Send, Report, Index and Upload
 * wrote.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace IClippy;


internal sealed class FileTransferClient
{
    /// <summary>
    /// 4 MiB per chunk. A 10,485,760-byte file becomes 3 chunks of 4,194,304, 4,194,304 and
    /// 2,097,152 bytes. The same value is also the size limit for collections.
    /// </summary>
    internal const int ChunkSize = 4194304;
    /// <summary>
    /// 104,857,600 bytes, so a file has at most 25 chunks.
    /// </summary>
    internal const long MaxSize = 100 * 1024 * 1024;
    readonly LibraryStore store;
    /// <summary>
    /// Captured once at construction. Validate compares them with the store's current values to
    /// detect an account switch.
    /// </summary>
    readonly string owner, key;
    readonly HttpClient http;
    /// <summary>
    /// Left null when an HttpClient is injected and no directory is given. Journals are then kept
    /// only in memory.
    /// </summary>
    readonly string journalDirectory;
    /// <summary>
    /// In-memory journal cache, keyed by the hex upload identity that Upload computes.
    /// </summary>
    readonly Dictionary<string, UploadJournal> journals = [];
    /// <summary>
    /// MinValue makes the first Register call always contact the server.
    /// </summary>
    DateTime registeredAt = DateTime.MinValue;
    /// <summary>
    /// The environment variable overrides the server base, with trailing slashes removed. Without
    /// it, a built-in host is used.
    /// </summary>
    static string Api => (Environment.GetEnvironmentVariable("ICLIPPY_SERVER")?.TrimEnd('/') ?? "https://transfers.example") + "/api/transfers";

    /// <summary>Create a transfer client for the account that is currently paired.</summary>
    /// <param name="store">Local account, pairing and device identity.</param>
    /// <param name="http">Optional HTTP client, primarily for tests.</param>
    /// <param name="journalDirectory">Optional resumable-upload journal directory, mainly for tests.</param>
    public FileTransferClient(LibraryStore store, HttpClient? http = null, string? journalDirectory = null)
    {
        // Null here means LoadJournal and SaveJournal skip the disk.
        this.journalDirectory = journalDirectory ?? (http == null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iClippy", "upload-journals")
            : null!);
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        this.store = store;
        // Construction fails unless the store has both a user id and a pairing key.
        owner = store.State.UserId ?? throw new InvalidOperationException("Sign in through Settings to transfer files.");
        key = store.State.Pairing?.Key ?? throw new InvalidOperationException("Sign in through Settings to transfer files.");
    }

    /// <summary>Ensure async authentication or network work cannot finish under a different account.</summary>
    void Validate()
    {
        // A sign-out or re-pairing between awaits changes either value, and then any in-flight
        // operation is aborted.
        if (store.State.UserId != owner || store.State.Pairing?.Key != key)
            throw new InvalidOperationException("The account changed. Reopen Files.");
    }

    /// <summary>Send an authenticated request and retry once after access-token refresh.</summary>
    /// <param name="path">Path relative to the file-transfer API root.</param>
    /// <param name="method">HTTP method.</param>
    /// <param name="body">Optional request body.</param>
    /// <param name="cancel">Cooperative cancellation token.</param>
    async Task<byte[]> Request(string path = "", string method = "GET", byte[]? body = null, CancellationToken cancel = default)
    {
        // At most two passes. The first 401 triggers the second pass, and on that pass
        // FileTransferAccess receives true as its flag.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            // Checked before every send so a retry cannot run under a different account.
            Validate();
            using var request = new HttpRequestMessage(new HttpMethod(method), Api + path);
            request.Headers.Add("X-iClippy-Features", "files-v2");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                await store.FileTransferAccess(owner, attempt == 1));
            if (body != null) request.Content = new ByteArrayContent(body);
            // Reading headers only lets the body be streamed, so the size cap below applies before
            // the whole body is buffered.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            // Only the first 401 is retried. A 401 on the second pass falls through and throws
            // TransferFailure like any other error status.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) continue;
            using var stream = await response.Content.ReadAsStreamAsync(cancel);
            using var data = new MemoryStream();
            var buffer = new byte[65536];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancel)) > 0)
            {
                // The cap is 33,554,432 bytes. It is checked before each write, so the read that
                // would cross it throws and nothing more is stored.
                if (data.Length + read > 32 * 1024 * 1024)
                    throw new InvalidDataException("Transfer response is too large.");
                await data.WriteAsync(buffer.AsMemory(0, read), cancel);
            }
            // Checked again after the awaits so a response fetched for the previous account is
            // never returned.
            Validate();
            var result = data.ToArray();
            if (!response.IsSuccessStatusCode)
            {
                var message = "Transfer failed. Try again.";
                // Uses the JSON "error" string when the body has one. Any parse or shape failure
                // keeps the generic message.
                try { message = JsonDocument.Parse(result).RootElement.GetProperty("error").GetString() ?? message; } catch { }
                throw new TransferFailure(response.StatusCode, message);
            }
            return result;
        }
        throw new InvalidOperationException("Sign in again to use file transfers.");
    }

    /// <summary>
    /// Uses only the access token passed in. It has no store, no Validate and no retry, and it
    /// sends one DELETE to the API root.
    /// </summary>
    public static async Task RevokeAll(string access)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(HttpMethod.Delete, Api);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Could not revoke file transfers. Try deleting your account again.");
    }

    /// <summary>
    /// Throttled: registration is skipped if the last success was under 15 minutes ago.
    /// registeredAt is set only after the POST succeeds, so a failure retries on the next call.
    /// </summary>
    async Task Register(CancellationToken cancel)
    {
        if ((DateTime.UtcNow - registeredAt).TotalMinutes < 15) return;
        var deviceID = store.State.DeviceID;
        // The device's name and platform are sealed with the pairing key, under a context bound to
        // this device id. Devices opens them with the same context.
        var metadata = Wire.Seal(Encoding.UTF8.GetBytes(Wire.Encode(new { name = DeviceName, platform = "Windows" })), key, "transfer-device:" + deviceID);
        await Request("/devices", "POST", Encoding.UTF8.GetBytes(Wire.Encode(new { id = deviceID, metadata })), cancel);
        registeredAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns the other registered devices. This device is skipped, and any entry whose metadata
    /// fails to open or lacks a field is silently dropped.
    /// </summary>
    public async Task<List<TransferDevice>> Devices(CancellationToken cancel)
    {
        await Register(cancel);
        using var document = JsonDocument.Parse(await Request("/devices", cancel: cancel));
        var list = new List<TransferDevice>();
        foreach (var item in document.RootElement.GetProperty("devices").EnumerateArray())
        {
            try
            {
                var id = item.GetProperty("id").GetString()!;
                if (id == store.State.DeviceID) continue;
                using var metadata = JsonDocument.Parse(Wire.Open(item.GetProperty("metadata").GetString()!, key, "transfer-device:" + id));
                list.Add(new TransferDevice(id, metadata.RootElement.GetProperty("name").GetString()!,
                    metadata.RootElement.GetProperty("platform").GetString()!, item.GetProperty("seen").GetDouble()));
            }
            catch { }
        }
        return list;
    }

    public async Task Send(TransferItem item, TransferDevice device, CancellationToken cancel)
    {
        // The destination record is sealed with the file key, not the pairing key, under a context
        // tied to both the file id and the device id. List opens it per delivery with that
        // context.
        var metadata = Wire.Seal(Encoding.UTF8.GetBytes(Wire.Encode(new TransferDestination(device.Name, DeviceName))), item.Key, "file-send:" + item.Record.Id + ":" + device.Id);
        await Request("/" + item.Record.Id + "/send", "POST", Encoding.UTF8.GetBytes(Wire.Encode(new { deviceId = device.Id, metadata })), cancel);
    }

    public Task Index(TransferItem item, CancellationToken ct) => Index(item, null, ct);
    /// <summary>
    /// When source is null, the file is first downloaded to a unique temp path. Only that temp file
    /// is deleted in finally; a caller-supplied source is never removed.
    /// </summary>
    public async Task Index(TransferItem item, string? source, CancellationToken cancel)
    {
        var path = source ?? Path.Combine(Path.GetTempPath(), "iclippy-index-" + Guid.NewGuid());
        try
        {
            if (source == null) await Download(item, path, new Progress<double>(), cancel, false);
            TransferSearch? search;
            // Any extraction error except cancellation becomes an empty index with a retry hint,
            // so indexing itself still posts.
            try { search = await Task.Run(() => TransferSearch.Extract(path, item.Name, cancel), cancel); }
            catch (OperationCanceledException) { throw; }
            catch { search = new TransferSearch("", "Contents could not be indexed; retry from the file menu"); }
            // Relaxed escaping writes non-ASCII text as raw UTF-8 instead of escape sequences, so
            // the byte count below reflects the real size.
            var options = new JsonSerializerOptions(Wire.Json) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(search, options);
            // Halves the text by Unicode runes until the JSON is at most 35,000 bytes. Rune
            // counting avoids cutting a surrogate pair; for example, 10,000 runes become 5,000,
            // then 2,500.
            while (bytes.Length > 35000)
            {
                search = search with { Text = string.Concat(search.Text.EnumerateRunes().Take(search.Text.EnumerateRunes().Count() / 2).Select(r => r.ToString())), Status = "Contents indexed · first 32 KB / 100 PDF pages" };
                bytes = JsonSerializer.SerializeToUtf8Bytes(search, options);
            }
            // Sealed with the file key under "file-search:" plus the id, which is the context List
            // uses to open it.
            var metadata = Wire.Seal(bytes, item.Key, "file-search:" + item.Record.Id);
            await Request("/" + item.Record.Id + "/search", "POST", Encoding.UTF8.GetBytes(Wire.Encode(new { metadata })), cancel);
        }
        finally { if (source == null && File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// Registration failures are ignored here, except cancellation, so listing still works when the
    /// device POST fails.
    /// </summary>
    public async Task<List<TransferItem>> List(CancellationToken cancel)
    {
        try { await Register(cancel); } catch (OperationCanceledException) { throw; } catch { }
        using var document = JsonDocument.Parse(await Request(cancel: cancel));
        var files = document.RootElement.GetProperty("files");
        var list = new List<TransferItem>();
        foreach (var element in files.EnumerateArray())
        {
            var record = Wire.Decode<FileTransfer>(element.GetRawText());
            // Each record's file key is unwrapped with the pairing key, then used to open that
            // record's metadata. A failure in either step throws for the whole list.
            var fileKey = Wire.Decode<string>(Encoding.UTF8.GetString(Wire.Open(record.WrappedKey, key, "file-key:" + record.Id)));
            var meta = Wire.Decode<TransferMetadata>(Encoding.UTF8.GetString(Wire.Open(record.Metadata, fileKey, "file-meta:" + record.Id)));
            // The chunk count must equal the size rounded up to whole chunks. For example, a
            // 4,194,305-byte file must report 2 chunks. The sealed size must also match the plain
            // size.
            if (record.Size < 1 || record.Size > MaxSize || record.Chunks != (record.Size + ChunkSize - 1) / ChunkSize || meta.Size != record.Size)
                throw new InvalidDataException("Invalid file metadata.");
            // Chunk hashes are optional. When present, there must be one per chunk and each must
            // decode to 32 bytes, a SHA-256 digest.
            if (meta.ChunkHashes != null && (meta.ChunkHashes.Length != record.Chunks ||
                    meta.ChunkHashes.Any(h => Convert.FromBase64String(h).Length != 32)))
                throw new InvalidDataException("Invalid integrity metadata");
            var receivers = new List<ReceivedDevice>();
            // Receipts that fail to open are skipped individually rather than failing the file.
            foreach (var receipt in record.Receipts ?? [])
            {
                try
                {
                    var name = Wire.Decode<string>(Encoding.UTF8.GetString(Wire.Open(receipt.Metadata, fileKey, "file-receipt:" + record.Id + ":" + receipt.DeviceId)));
                    receivers.Add(new ReceivedDevice(name, receipt.ReceivedAt, receipt.DeviceId));
                }
                catch { }
            }
            TransferSearch? searchMeta = null;
            try { if (record.SearchMetadata != null) searchMeta = Wire.Decode<TransferSearch>(Encoding.UTF8.GetString(Wire.Open(record.SearchMetadata, fileKey, "file-search:" + record.Id))); } catch { }
            var lines = new List<string>();
            string? from = null, state = null, detail = null;
            foreach (var delivery in record.Deliveries ?? [])
            {
                try
                {
                    var destination = Wire.Decode<TransferDestination>(Encoding.UTF8.GetString(Wire.Open(delivery.Metadata, fileKey, "file-send:" + record.Id + ":" + delivery.DeviceId)));
                    var downloaded = receivers.Any(r => r.DeviceId == delivery.DeviceId);
                    // A delivery state counts only if it was updated at or after this send. A
                    // state left over from an earlier send to the same device is therefore
                    // ignored.
                    var status = record.DeliveryStates?.FirstOrDefault(x => x.DeviceId == delivery.DeviceId && x.Updated >= delivery.SentAt);
                    TransferState? live = null;
                    if (status != null) try { live = Wire.Decode<TransferState>(Encoding.UTF8.GetString(Wire.Open(status.Metadata, fileKey, "file-state:" + record.Id + ":" + delivery.DeviceId))); }
                    catch { }
                    // The label prefers the live state the device reported, then a receipt from
                    // that device, and otherwise a waiting message.
                    var label = live?.Label ?? (downloaded ? "Downloaded" : "Waiting for device confirmation");
                    lines.Add(destination.Name + ": " + label);
                    // When the delivery targets this device, it fills the sender, state and detail
                    // fields. If there are several such deliveries, the last one processed wins.
                    if (delivery.DeviceId == store.State.DeviceID) { from = destination.Sender; state = live?.State; detail = "From " + destination.Sender + " · " + label; }
                }
                catch { }
            }
            // Without a delivery to this device, detail lists every destination line, or is null
            // when there are none.
            list.Add(new TransferItem(record, meta.Name, fileKey, meta.ChunkHashes, receivers.ToArray(), searchMeta, lines.ToArray(), from, detail ?? (lines.Count > 0 ? "Sent to " + string.Join("\n", lines) : null), state));
        }
        return list;
    }

    /// <summary>
    /// The output layout is a 12-byte random nonce, then the ciphertext, then a 16-byte tag, which
    /// is 28 bytes of overhead. A 4,194,304-byte chunk becomes 4,194,332 bytes. The id is the
    /// associated data, so a chunk only decrypts under its own file id and index.
    /// </summary>
    internal static byte[] Encrypt(byte[] plain, string key, string id)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var bundle = new byte[plain.Length + 28];
        nonce.CopyTo(bundle, 0);
        using var aes = new AesGcm(Convert.FromBase64String(key), 16);
        aes.Encrypt(nonce, plain, bundle.AsSpan(12, plain.Length), bundle.AsSpan(^16), Encoding.UTF8.GetBytes(id));
        return bundle;
    }

    internal static byte[] Decrypt(byte[] bytes, string key, string id)
    {
        // Anything shorter than nonce plus tag cannot be a chunk. AesGcm itself throws if the tag
        // fails to verify.
        if (bytes.Length < 28) throw new InvalidDataException("Incomplete encrypted chunk.");
        var plain = new byte[bytes.Length - 28];
        using var aes = new AesGcm(Convert.FromBase64String(key), 16);
        aes.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(12, plain.Length), bytes.AsSpan(^16), plain, Encoding.UTF8.GetBytes(id));
        return plain;
    }

    /// <summary>
    /// Checks the memory cache first, then a file named after the identity, opened with the pairing
    /// key. A file found on disk is cached for later calls.
    /// </summary>
    UploadJournal? LoadJournal(string identity)
    {
        if (journals.TryGetValue(identity, out var stored)) return stored;
        if (journalDirectory == null) return null;
        var path = Path.Combine(journalDirectory, identity + ".enc");
        if (!File.Exists(path)) return null;
        return journals[identity] = Wire.Decode<UploadJournal>(
            Encoding.UTF8.GetString(Wire.Open(File.ReadAllText(path), key, "upload:" + identity)));
    }

    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the journal. An interrupted
    /// write leaves the previous journal intact.
    /// </summary>
    void SaveJournal(string identity, UploadJournal journal)
    {
        journals[identity] = journal;
        if (journalDirectory == null) return;
        Directory.CreateDirectory(journalDirectory);
        var file = Path.Combine(journalDirectory, identity + ".enc");
        var temp = file + "." + Guid.NewGuid() + ".tmp";
        File.WriteAllText(temp, Wire.Seal(Encoding.UTF8.GetBytes(Wire.Encode(journal)), key, "upload:" + identity));
        File.Move(temp, file, true);
    }

    /// <summary>
    /// Reads the file twice. The first pass hashes every chunk to derive the resume identity. The
    /// second pass re-hashes each chunk, then encrypts and uploads the chunks the server lacks. The
    /// prepared callback receives the transfer id before the create request.
    /// </summary>
    public async Task<string> Upload(string path, IProgress<double> progress, CancellationToken cancel, Action<string>? prepared = null)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        var size = input.Length;
        if (size < 1 || size > MaxSize) throw new InvalidOperationException("Choose a file between 1 byte and 100 MB.");
        var chunks = (int)((size + ChunkSize - 1) / ChunkSize);
        var hashes = new List<string>();
        for (var index = 0; index < chunks; index++)
        {
            // The last chunk holds the remainder. With a 9,000,000-byte file, chunk 2 is 9,000,000
            // − 8,388,608 = 611,392 bytes.
            var plain = new byte[(int)Math.Min(ChunkSize, size - index * (long)ChunkSize)];
            await input.ReadExactlyAsync(plain, cancel);
            hashes.Add(Convert.ToBase64String(await Task.Run(() => SHA256.HashData(plain), cancel)));
        }
        // The same account key, file name, size and chunk hashes always give the same lowercase
        // hex identity, which is how a restarted upload finds its journal.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{key}|{Path.GetFileName(path)}|{size}|{string.Join(",", hashes)}"))).ToLowerInvariant();
        var journal = await Task.Run(() => LoadJournal(identity), cancel) ?? NewJournal();
        // A loaded journal must describe exactly this size and these chunk hashes; otherwise the
        // upload stops.
        if (journal.Size != size || !journal.ChunkHashes.SequenceEqual(hashes))
            throw new IOException("The resume journal does not match this file");

        // A fresh journal has a new transfer id and a random file key. The metadata is sealed with
        // the file key, and the file key is wrapped with the pairing key.
        UploadJournal NewJournal()
        {
            var id = Guid.NewGuid().ToString();
            var fileKey = Wire.RandomKey();
            return new UploadJournal(id, fileKey, size, chunks,
                Wire.Seal(Encoding.UTF8.GetBytes(Wire.Encode(new TransferMetadata(Path.GetFileName(path), size, [.. hashes]))), fileKey, "file-meta:" + id),
                Wire.Seal(Encoding.UTF8.GetBytes(Wire.Encode(fileKey)), key, "file-key:" + id), [.. hashes]);
        }
        // Save reads the captured journal variable, so after a replacement it persists the new
        // journal.
        void Save() => SaveJournal(identity, journal);

        // At most two create attempts. The journal is saved before each POST so the id survives a
        // crash mid-request.
        for (var create = 0; create < 2; create++)
        {
            await Task.Run(Save, cancel);
            prepared?.Invoke(journal.Id);
            try
            {
                await Request(method: "POST", body: Encoding.UTF8.GetBytes(Wire.Encode(new
                {
                    id = journal.Id,
                    size,
                    chunks,
                    metadata = journal.Metadata,
                    wrappedKey = journal.WrappedKey
                })), cancel: cancel);
                break;
            }
            catch (TransferFailure error) when (error.Status == HttpStatusCode.Gone && create == 0)
            {
                // 410 Gone on the first try means the server no longer has this id. A fresh
                // journal and id are used once.
                journal = NewJournal();
            }
        }

        // The create POST for an existing id is followed by a status query. The server reports
        // whether the transfer is already complete and which chunk indices it holds.
        using var status = JsonDocument.Parse(await Request("/" + journal.Id + "/upload-status", cancel: cancel));
        if (status.RootElement.GetProperty("ready").GetBoolean())
        {
            progress.Report(1);
            return journal.Id;
        }
        // Indices outside 0..chunks−1 are discarded, and duplicates collapse in the set, so the
        // progress count stays in range.
        var received = status.RootElement.GetProperty("received").EnumerateArray()
            .Select(x => x.GetInt32()).Where(x => x >= 0 && x < chunks).ToHashSet();
        var done = received.Count;
        progress.Report(done / (double)chunks);

        // Rewinds for the second pass after the first pass read to the end.
        input.Position = 0;
        for (var index = 0; index < chunks; index++)
        {
            var plain = new byte[(int)Math.Min(ChunkSize, size - index * (long)ChunkSize)];
            await input.ReadExactlyAsync(plain, cancel);
            // A chunk whose hash differs from the first pass means the file was modified in
            // between, and the upload stops.
            if (Convert.ToBase64String(await Task.Run(() => SHA256.HashData(plain), cancel)) != hashes[index])
                throw new IOException("File changed during upload. Retry with the original file.");
            if (!received.Contains(index))
            {
                // The chunk's associated data is "id:index", matching what Download passes to
                // Decrypt.
                var encrypted = await Task.Run(() => Encrypt(plain, journal.Key, journal.Id + ":" + index), cancel);
                // Up to three attempts per chunk. 5xx responses and HttpRequestException are
                // swallowed on retries 0 and 1 and propagate on the third. Any other error
                // propagates immediately.
                for (var retry = 0; ; retry++)
                {
                    try { await Request($"/{journal.Id}/chunks/{index}", "PUT", encrypted, cancel); break; }
                    catch (TransferFailure error) when ((int)error.Status >= 500 && retry < 2) { }
                    catch (HttpRequestException) when (retry < 2) { }
                }
                // Progress counts chunks already held by the server plus chunks sent in this run.
                progress.Report(++done / (double)chunks);
            }
        }
        // A file that grew after its length was read leaves the position short of the new length.
        if (input.Position != input.Length) throw new IOException("File changed during upload");
        await Request("/" + journal.Id + "/complete", "POST", cancel: cancel);
        try
        {
            // Indexes straight from the local file, so Index skips the download. The last three
            // numeric record fields are zero, and indexing errors other than cancellation do not
            // fail the upload.
            await Index(new TransferItem(new FileTransfer(journal.Id, size, chunks, journal.Metadata, journal.WrappedKey, 0, 0, 0), Path.GetFileName(path), journal.Key, hashes.ToArray()), path, cancel);
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        return journal.Id;
    }

    /// <summary>
    /// Decrypts chunks in order into a unique temp file beside the destination. The temp file
    /// replaces the destination only after every chunk is verified and the account is unchanged.
    /// Tracking, which is forced on when the app is in the foreground, posts delivery states
    /// throughout.
    /// </summary>
    public async Task Download(TransferItem item, string destination, IProgress<double> progress, CancellationToken cancel, bool tracking = false, bool keepPartial = false, bool appIsForeground = false)
    {
        tracking |= appIsForeground;
        if (tracking) await Report(item, "downloading");
        var temp = destination + ".iclippy-" + Guid.NewGuid() + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                for (var index = 0; index < item.Record.Chunks; index++)
                {
                    var bytes = await Request($"/{item.Record.Id}/chunks/{index}", cancel: cancel);
                    // The expected length is the plain chunk size plus 28. For a 611,392-byte last
                    // chunk, the server must return exactly 611,420 bytes.
                    if (bytes.Length != Math.Min(ChunkSize, item.Record.Size - index * (long)ChunkSize) + 28) throw new InvalidDataException("Incomplete download.");
                    var plain = await Task.Run(() => Decrypt(bytes, item.Key, item.Record.Id + ":" + index), cancel);
                    // A hash list whose length disagrees with the chunk count also fails
                    // verification.
                    if (item.ChunkHashes != null && (item.ChunkHashes.Length != item.Record.Chunks ||
                            Convert.ToBase64String(SHA256.HashData(plain)) != item.ChunkHashes[index]))
                        throw new InvalidDataException("File integrity verification failed. Nothing was saved.");
                    await output.WriteAsync(plain, cancel);
                    progress.Report((index + 1) / (double)item.Record.Chunks);
                    // Integer percent: with 3 chunks the reports are 33, 66 and 100.
                    if (tracking) await Report(item, "downloading", (index + 1) * 100 / item.Record.Chunks);
                }
                await output.FlushAsync(cancel);
            }
            // Checked after the stream is closed, so a cancellation cannot overwrite the
            // destination.
            cancel.ThrowIfCancellationRequested();
            Validate();
            File.Move(temp, destination, true);
            if (tracking) await Report(item, "downloaded", 100);
        }
        catch { if (tracking) await Report(item, "failed"); throw; }
        finally { if (!keepPartial && File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Reads the label file on every access, trimmed. If the file is absent, the machine name is
    /// used.
    /// </summary>
    string DeviceName
    {
        get => File.Exists(LabelPath) ? File.ReadAllText(LabelPath).Trim() : Environment.MachineName;
    }

    static string LabelPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iClippy", "device-name.txt");

    /// <summary>
    /// Accepts 1 to 64 characters after trimming. Clearing registeredAt makes Register re-send the
    /// new name immediately.
    /// </summary>
    public async Task RenameDevice(string name, CancellationToken cancel)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 64) throw new ArgumentException("Use a device name of 1–64 characters");
        Directory.CreateDirectory(Path.GetDirectoryName(LabelPath)!);
        await File.WriteAllTextAsync(LabelPath, name, cancel);
        registeredAt = DateTime.MinValue;
        await Register(cancel);
    }

    public async Task Report(TransferItem item, string state, int progress = 0)
    {
        // Once the incoming state is "saved", only further "saved" reports are posted.
        if (item.IncomingState == "saved" && state != "saved") return;
        try
        {
            // Runs without cancellation, and every failure is swallowed, so a status report never
            // breaks the caller's transfer.
            await Register(CancellationToken.None);
            var deviceID = store.State.DeviceID;
            // The context ends with this device's id, matching the "file-state:" context List uses
            // for deliveries to this device.
            var status = Wire.Seal(JsonSerializer.SerializeToUtf8Bytes(new TransferState(DeviceName, state, progress), Wire.Json), item.Key, "file-state:" + item.Record.Id + ":" + deviceID);
            await Request("/" + item.Record.Id + "/delivery-state", "POST", JsonSerializer.SerializeToUtf8Bytes(new { deviceId = deviceID, metadata = status }));
        }
        catch { }
    }


    /// <summary>Create an encrypted shared link.</summary>
    public async Task<CollectionResult> CreateCollection(string title, CollectionEntry[] items, CancellationToken cancel, Func<bool>? validate = null)
    {
        if (items.Length is < 1 or > 50) throw new ArgumentException("Choose 1–50 items");
        title = title[..Math.Min(120, title.Length)];
        var id = Guid.NewGuid().ToString();
        var collectionKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var body = await Task.Run(() =>
        {
            // A running UTF-8 byte total over all item fields throws as soon as it passes 4 MiB,
            // before the envelope is serialized.
            long byteTotal = 0;
            foreach (var item in items)
                foreach (var value in new[] { item.Text, item.Image, item.Title, item.Name, item.Key })
                {
                    byteTotal += value == null ? 0 : Encoding.UTF8.GetByteCount(value);
                    if (byteTotal > ChunkSize)
                        throw new InvalidOperationException("Collection exceeds 4 MB. Remove images or share them as files.");
                }
            var envelope = JsonSerializer.SerializeToUtf8Bytes(new { version = 1, title, items }, Wire.Json);
            // The serialized envelope is checked again because JSON adds property names and
            // escaping.
            if (envelope.Length > ChunkSize) throw new InvalidOperationException("Collection exceeds 4 MB. Remove images or share them as files.");
            var metadata = Wire.Seal(envelope, collectionKey, "collection-meta:" + id);
            var wrappedKey = Wire.Seal(JsonSerializer.SerializeToUtf8Bytes(collectionKey), key, "collection-key:" + id);
            var summary = Wire.Seal(JsonSerializer.SerializeToUtf8Bytes(new { title, count = items.Length }), key, "collection-summary:" + id);
            return JsonSerializer.SerializeToUtf8Bytes(new
            {
                id,
                metadata,
                wrappedKey,
                summary,
                fileIds = items.Where(item => item.Kind == "file").Select(item => item.FileId!).ToArray()
            }, Wire.Json);
        }, cancel);
        // The caller's check runs after the work in the background task and before anything is
        // sent. A false result aborts without creating the collection.
        if (validate?.Invoke() == false) throw new InvalidOperationException("A selected item became protected or unavailable. Review the collection again.");
        using var document = JsonDocument.Parse(await Request("/collections", "POST", body, cancel));
        var token = document.RootElement.GetProperty("token").GetString()!;
        // The collection key goes in the URL fragment as base64url without padding. Browsers do
        // not send fragments in requests, so the key stays out of the server request.
        var link = "https://transfers.example/collection/#" + token + "." +
            collectionKey.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return new CollectionResult(id, link, document.RootElement.GetProperty("expires").GetDouble());
    }

    /// <summary>
    /// Sends a DELETE for the collection's share, by id.
    /// </summary>
    public Task RevokeCollection(string id, CancellationToken cancel) => Request("/collections/" + id + "/share", "DELETE", cancel: cancel);

    /// <summary>
    /// The link carries the server token plus the file key in base64url. For example, "ab+/c="
    /// becomes "ab-_c".
    /// </summary>
    public async Task<string> Share(TransferItem item, CancellationToken cancel)
    {
        using var document = JsonDocument.Parse(await Request("/" + item.Record.Id + "/share", "POST", cancel: cancel));
        var token = document.RootElement.GetProperty("token").GetString()!;
        var secret = item.Key.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return "https://transfers.example/share/#" + token + "." + secret;
    }

    /// <summary>
    /// Sends the kept flag for the file to the server.
    /// </summary>
    public Task SetKept(TransferItem item, bool kept, CancellationToken cancel) =>
        Request("/" + item.Record.Id + "/retention", "POST", JsonSerializer.SerializeToUtf8Bytes(new { kept }), cancel);
    public Task Revoke(TransferItem item, CancellationToken cancel) => Request("/" + item.Record.Id + "/share", "DELETE", cancel: cancel);
    /// <summary>
    /// A 404 is treated as already deleted, so repeated deletes succeed.
    /// </summary>
    public async Task Delete(TransferItem item, CancellationToken cancel) { try { await Request("/" + item.Record.Id, "DELETE", cancel: cancel); } catch (TransferFailure error) when (error.Status == HttpStatusCode.NotFound) { } }

    /// <summary>
    /// Replaces each character that is invalid in file names with '_' and keeps the first 200
    /// characters. An empty or whitespace result becomes "download".
    /// </summary>
    public static string SafeName(string name)
    {
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).Take(200).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "download" : safe;
    }
}
