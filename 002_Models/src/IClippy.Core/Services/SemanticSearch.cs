namespace IClippy;

internal record SearchDocument(
    string Key,
    string Text,
    string Title = "",
    string Source = "",
    string Category = "",
    string Device = "",
    string Ocr = "",
    string Kind = "Text",
    double Created = 0,
    bool Pinned = false,
    string? CategoryId = null,
    bool Incoming = false);

internal record SearchQuery(string Text = "", string Kind = "All", int Days = 0, bool PinnedOnly = false, string? CategoryId = null);
