/*
 * Search over a snapshot of documents, each stored with one lower-effort string joining its text
 * fields. Replace builds that snapshot, and Search filters it by the query's fields, matches every
 * space-separated term, then returns keys ordered by creation time.
 */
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

/// <summary>
/// The tray's search over history and file documents: the filters of the
/// query, then every word of its text — `type:kind`, `to:me` (incoming
/// files) or a plain term found in the document's text — newest first.
/// </summary>
internal sealed class PreparedSearchIndex
{
    List<(SearchDocument Document, string Text)> documents = [];

    /// <summary>
    /// The new list is assigned only after every document is prepared, so a cancelled call leaves
    /// the previous snapshot in place.
    /// </summary>
    public void Replace(List<SearchDocument> next, CancellationToken token)
    {
        var prepared = new List<(SearchDocument, string)>(next.Count);
        foreach (var document in next)
        {
            token.ThrowIfCancellationRequested();
            prepared.Add((document, string.Join("\n", document.Text, document.Title, document.Source, document.Category, document.Device, document.Ocr)));
        }
        documents = prepared;
    }

    public List<string> Search(SearchQuery query, CancellationToken token)
    {
        string[] terms = query.Text.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        // Days 0 means no age limit; Days 7 gives since = Wire.Now − 604800, counting 86400 per
        // day.
        double since = query.Days == 0 ? 0 : Wire.Now - query.Days * 86400d;
        var found = new List<SearchDocument>();
        foreach (var (document, text) in documents)
        {
            token.ThrowIfCancellationRequested();
            // Kind "All" and a null CategoryId each pass every document; this Kind check is
            // case-sensitive, unlike the `type:` term.
            if (query.Kind != "All" && document.Kind != query.Kind || document.Created < since || query.PinnedOnly && !document.Pinned
                || query.CategoryId is not null && document.CategoryId != query.CategoryId) continue;
            // All is true for no terms, so empty text keeps every filtered document.
            if (terms.All(term => term.StartsWith("type:", StringComparison.OrdinalIgnoreCase) ? document.Kind.Equals(term[5..], StringComparison.OrdinalIgnoreCase)
                : term.Equals("to:me", StringComparison.OrdinalIgnoreCase) ? document.Incoming
                : text.Contains(term, StringComparison.OrdinalIgnoreCase))) found.Add(document);
        }
        // OrderByDescending is stable, so documents with equal Created keep their snapshot order.
        return found.OrderByDescending(d => d.Created).Select(d => d.Key).ToList();
    }
}
