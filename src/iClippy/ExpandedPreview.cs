/*
 * Shows a clip or a file in its own window, choosing an image, text or audio view from the clip's
 * content or the file name's extension. The static Clip and File methods build a window bound to
 * the store, show it, then start an asynchronous load that adds one control to the content panel
 * and reports results or failure in the status label. Decoding and reading run on the thread pool
 * under a shared cancellation token, and results are added only if the window still exists.
 * Closing the window cancels pending work, closes the audio alias and frees the bitmap, and File
 * also deletes its temporary preview folder.
 */
using System.Runtime.InteropServices;
namespace IClippy;

internal sealed class ExpandedPreview : Form
{
    readonly CancellationTokenSource cancel = new();
    readonly Panel content = new() { Dock = DockStyle.Fill };
    readonly Label status = new() { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10) };
    /// <summary>
    /// Each window gets its own MCI alias, so several previews can hold separate audio devices. The
    /// close handler also uses it, and ignores the result when no device was ever opened.
    /// </summary>
    readonly string audio = "iclippy_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Holds the resized image so it can be disposed when the window closes.
    /// </summary>
    Bitmap? bitmap;
    private ExpandedPreview(string title, LibraryStore store)
    {
        // Captures the user and pairing key at open time. Any later Changed event where either one
        // differs closes the window. The handler is removed on close so the store stops calling
        // into a closed form.
        var owner = store.State.UserId;
        string? library = store.State.Pairing?.Key;
        Action closeOnChange = () => { if (!IsDisposed && (store.State.UserId != owner || store.State.Pairing?.Key != library)) Close(); };
        store.Changed += closeOnChange;
        FormClosed += (_, _) => store.Changed -= closeOnChange;
        Text = "iClippy Preview · " + title;
        Size = new Size(850, 700);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(content);
        Controls.Add(status);
        // The token is cancelled before the source is disposed, so running loads see a
        // cancellation rather than a disposed token.
        FormClosed += (_, _) =>
        {
            cancel.Cancel();
            mciSendString("close " + audio, null, 0, 0);
            bitmap?.Dispose();
            cancel.Dispose();
        };
    }
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    static extern int mciSendString(string command, System.Text.StringBuilder? result, int length, nint callback);
    public static void Clip(Clip clip, LibraryStore store)
    {
        // Falls back to Kind when the clip has no title. The image is shown when present and the
        // text otherwise. The image load is not awaited, and its errors are handled inside it.
        var window = new ExpandedPreview(clip.Title ?? clip.Kind, store);
        window.Show();
        if (clip.Image is not null) _ = window.ImageEncoded(clip.Image);
        else window.TextPreview(clip.Text, "Text preview · read only");
    }
    public static void File(string path, string name, string details, LibraryStore store)
    {
        var window = new ExpandedPreview(name, store);
        window.status.Text = details;
        window.FormClosed += (_, _) =>
        {
            // The trailing separator means the prefix matches only paths inside the preview
            // folder, not a sibling such as iClippy-preview2. The whole parent directory of the
            // file is deleted, and failures are ignored.
            var previews = Path.Combine(Path.GetTempPath(), "iClippy-preview") + Path.DirectorySeparatorChar;
            if (Path.GetFullPath(path).StartsWith(previews, StringComparison.OrdinalIgnoreCase)) try { Directory.Delete(Path.GetDirectoryName(path)!, true); } catch { }
        };
        window.Show();
        _ = window.LoadFile(path, name);
    }
    void TextPreview(string text, string note)
    {
        if (IsDisposed) return;
        // Text longer than 262,144 characters is cut to that length, and the note says so.
        status.Text = note + (text.Length > 262_144 ? " · first 262,144 characters" : "");
        // Each call creates its own font, which is disposed when the window closes.
        var font = new Font("Consolas", 11); FormClosed += (_, _) => font.Dispose();
        content.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = true, Text = text[..Math.Min(text.Length, 262_144)], Font = font });
    }
    async Task ImageEncoded(string encoded)
    {
        // Base64 decoding runs off the UI thread. A malformed string or an unreadable image ends
        // in the catch.
        try { var data = await Task.Run(() => Convert.FromBase64String(encoded), cancel.Token); await ImageBytes(data); }
        catch { if (!IsDisposed) status.Text = "Image preview unavailable"; }
    }
    async Task ImageBytes(byte[] data)
    {
        try
        {
            var decoded = await Task.Run(() =>
            {
                using var source = new MemoryStream(data); using var raw = Image.FromStream(source);
                // Caps the longest side at 2400 pixels and never enlarges. A 4800×1200 image gets
                // a scale of 0.5 and becomes 2400×600. Each side stays at least 1.
                double scale = Math.Min(1, 2400d / Math.Max(raw.Width, raw.Height));
                return new Bitmap(raw, new Size(Math.Max(1, (int)(raw.Width * scale)), Math.Max(1, (int)(raw.Height * scale))));
            }, cancel.Token);
            // The window may have closed during decoding. In that case nothing else owns the new
            // bitmap, so it is disposed here.
            if (IsDisposed) { decoded.Dispose(); return; }
            bitmap = decoded;
            content.Controls.Add(new PictureBox { Image = decoded, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom });
        }
        catch (Exception) { if (!IsDisposed) status.Text = "Image preview unavailable"; }
    }
    async Task LoadFile(string path, string name)
    {
        try
        {
            // The type comes from the display name's extension, not from the file path.
            string extension = Path.GetExtension(name).ToLowerInvariant();
            if (new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" }.Contains(extension)) await ImageBytes(await System.IO.File.ReadAllBytesAsync(path, cancel.Token));
            else if (extension == ".pdf")
            {
                string text = await Task.Run(() =>
                {
                    // Files over 20 MB get a message instead of being parsed. Only the text of
                    // page 1 is extracted.
                    if (new FileInfo(path).Length > 20 * 1024 * 1024) return "PDF is too large for a text preview (20 MB limit).";
                    using var document = UglyToad.PdfPig.PdfDocument.Open(path);
                    return document.NumberOfPages > 0 ? UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(document.GetPage(1)) : "No pages";
                }, cancel.Token);
                TextPreview(string.IsNullOrWhiteSpace(text) ? "No selectable text on page 1. Save the PDF to view its original formatting." : text, "PDF page 1 · text preview; original formatting is available after Save file");
            }
            else if (new[] { ".txt", ".md", ".csv", ".tsv", ".json", ".log", ".yaml", ".yml", ".xml", ".cs", ".kt", ".swift", ".py", ".js" }.Contains(extension))
                TextPreview(await Task.Run(() => { using var reader = System.IO.File.OpenRead(path); var bytes = new byte[(int)Math.Min(262_144, reader.Length)]; reader.ReadExactly(bytes); return System.Text.Encoding.UTF8.GetString(bytes); }, cancel.Token), "Text preview · up to 256 KB");
            else if (new[] { ".mp3", ".m4a", ".wav", ".aac", ".flac", ".ogg" }.Contains(extension))
            {
                var play = new Button { Text = "Play", Dock = DockStyle.Top, Height = 50 };
                // The device is opened on the first click only. After that, each click toggles
                // between play and pause.
                bool opened = false, playing = false;
                content.Controls.Add(play);
                play.Click += (_, _) =>
                {
                    if (!opened)
                    {
                        // The path is quoted so spaces survive the MCI command. A nonzero return
                        // means the open failed, and opened stays false so the next click tries
                        // again.
                        if (mciSendString("open \"" + path + "\" alias " + audio, null, 0, 0) != 0) { status.Text = "Audio format unsupported by this Windows installation"; return; }
                        opened = true;
                    }
                    var mode = new System.Text.StringBuilder(32);
                    mciSendString("status " + audio + " mode", mode, mode.Capacity, 0);
                    // After playback reaches the end, MCI reports the mode as "stopped" while
                    // playing is still true. Rewinding here makes the next click start from the
                    // beginning.
                    if (playing && mode.ToString() == "stopped") { playing = false; mciSendString("seek " + audio + " to start", null, 0, 0); }
                    mciSendString((playing ? "pause " : "play ") + audio, null, 0, 0); playing = !playing; play.Text = playing ? "Pause" : "Play";
                };
                status.Text = "Audio preview · tap Play";
            }
            else status.Text = "Preview unavailable for this format. Use Save file. Executables are never opened automatically.";
        }
        catch (OperationCanceledException) { }
        catch (Exception) { if (!IsDisposed) status.Text = "Preview unavailable. The file may be damaged, protected or unsupported."; }
    }
}
