namespace IClippy;

/// <summary>
/// Everything needed to resume a send: the transfer id, the object key,
/// the size and chunk count, the metadata, the wrapped key and the hash
/// of every chunk.
/// </summary>
internal record UploadJournal(string Id, string Key, long Size, int Chunks,
    string Metadata, string WrappedKey, string[] ChunkHashes);
