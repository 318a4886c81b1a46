namespace IClippy;

/// <summary>
/// One record of the synced library: a history item, or a category or
/// device record (RecordType). Times are Unix seconds. A Vault item keeps
/// only its id and times in the clear; the rest is sealed in Text.
/// </summary>
internal record Clip
{
    /// <summary>
    /// A fresh id for each new Clip. Copies made with `with` keep it.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Text { get; init; } = "";
    public string? Title { get; init; }
    public string? Image { get; init; }
    public string Kind { get; init; } = "Text";
    /// <summary>
    /// Both times default to the moment the Clip is constructed.
    /// </summary>
    public double Created { get; init; } = Wire.Now;
    public double Modified { get; init; } = Wire.Now;
    public bool Deleted { get; init; }
    public bool IsVault { get; init; }
    public string? RecordType { get; init; }
    public bool Pinned { get; init; }
    public string? CategoryID { get; init; }
    /// <summary>
    /// Null for records other than categories. Trim treats a category whose value is null as kept.
    /// </summary>
    public bool? KeepForever { get; init; }
    public string Source { get; init; } = "";
    public string? DeviceName { get; init; }
    public string? IndexedText { get; init; }
}

/// <summary>A local change waiting for sync, against the revision it was based on.</summary>
internal record Mutation(string Id, Clip Clip, long Base);

/// <summary>The library's key; its recovery code is base64 of the encoded pairing.</summary>
internal record Pairing(string Key);

/// <summary>A credential routed to the Vault on capture, offered back for a short while.</summary>
internal record CredentialNotice(string Id, string Reason, bool Protected, double Expires);
