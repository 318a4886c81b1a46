/*
 * Builds searchable text for a transferred file. PDFs are read page by page, files with the listed
 * text extensions are read as UTF-8 bytes, and any other format gets empty text with a status
 * message. Control and format characters become spaces, and the text is then cut to 32768 UTF-8
 * bytes. The status reports whether anything was cut.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace IClippy;

internal record TransferSearch(string Text, string Status)
{
    public const int Limit = 32768;
    public static string Bounded(string value)
    {
        var sb = new System.Text.StringBuilder();
        int bytes = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            // Stops at a whole rune so no UTF-8 sequence is split: with 32767 bytes already used,
            // a 3-byte character is dropped.
            if (bytes + rune.Utf8SequenceLength > Limit) break;
            bytes += rune.Utf8SequenceLength; sb.Append(rune);
        }
        return sb.ToString();
    }
    public static TransferSearch Extract(string path, string name, CancellationToken cancel)
    {
        long size = new FileInfo(path).Length; string extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        var sb = new System.Text.StringBuilder(); bool truncated = false;
        if (extension == "pdf")
        {
            if (size > 20L * 1024 * 1024) return new("", "PDF too large to index (20 MB limit)");
            using var document = PdfDocument.Open(path);
            // Pages after the hundredth are never read, so such a file is marked truncated.
            truncated = document.NumberOfPages > 100;
            for (int p = 1; p <= Math.Min(document.NumberOfPages, 100); p++)
            { cancel.ThrowIfCancellationRequested(); sb.AppendLine(ContentOrderTextExtractor.GetText(document.GetPage(p))); if (System.Text.Encoding.UTF8.GetByteCount(sb.ToString()) > Limit) { truncated = true; break; } }
        }
        else if (new[] { "txt", "md", "csv", "tsv", "json", "xml", "html", "htm", "log", "yaml", "yml", "rtf", "swift", "kt", "java", "cs", "js", "ts", "py", "sql" }.Contains(extension))
        {
            using var stream = File.OpenRead(path); var bytes = new byte[Math.Min(262144, size)]; stream.ReadExactly(bytes);
            // Any zero byte in the first 256 KB rejects the file with an encoding status.
            if (bytes.Contains((byte)0)) return new("", "Text encoding is not supported");
            sb.Append(System.Text.Encoding.UTF8.GetString(bytes)); truncated = size > bytes.Length;
        }
        else return new("", "Filename search only for this format");
        string raw = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"[\p{Cc}\p{Cf}]", " ");
        string text = Bounded(raw);
        if (string.IsNullOrWhiteSpace(text)) return new("", "No selectable text found; scanned PDFs need OCR");
        // The text != raw check catches cuts made by Bounded even when reading itself was not
        // truncated.
        return new(text, truncated || text != raw ? "Contents indexed · first 32 KB / 100 PDF pages" : "Contents indexed");
    }
}
