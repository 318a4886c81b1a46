/*
 * Draws one history clip as a fixed 210 by 235 owner-painted card. It shows a kind line with
 * pinned and vault markers, a bold title, either an image thumbnail or up to 400 characters of
 * text, and a footer with the local copy time plus either a waiting-to-sync note or the source.
 * The thumbnail is decoded once in the constructor and released when the card is disposed.
 * Selected has a setter, while Pending is fixed at construction. BufferedCardPanel is the
 * double-buffered flow panel that holds the cards.
 */
namespace IClippy;

/// <summary>One history card in the tray: kind, title, a text or image preview, and when and where it was copied.</summary>
internal sealed class ClipCard : Control
{
    public Clip Clip { get; }
    public bool Selected { get; set; }
    public bool Pending { get; }
    readonly Image? thumbnail;

    public ClipCard(Clip clip, bool selected, bool pending)
    {
        Clip = clip; Selected = selected; Pending = pending;
        Width = 210; Height = 235; Margin = new Padding(5); Cursor = Cursors.Hand;
        // With UserPaint and AllPaintingInWmPaint, all drawing goes through OnPaint into an
        // off-screen buffer, and ResizeRedraw repaints the whole card when its size changes.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // Screen readers get the kind plus the title or, when there is no title, the first 80
        // characters of Text, for example "Text: hello".
        AccessibleName = clip.Kind + ": " + (clip.Title ?? clip.Text[..Math.Min(80, clip.Text.Length)]);
        if (clip.Image is { } encoded)
            try
            {
                // A bad base64 string or an image that will not decode lands in the catch below
                // and leaves thumbnail null, so the card falls back to the text preview. The
                // stream and the decoded image are disposed at the end of the block, and only the
                // resized copy is kept.
                using var input = new MemoryStream(Convert.FromBase64String(encoded)); using var raw = Image.FromStream(input);
                // Fits the image inside 190 by 130 while keeping its aspect ratio, and small
                // images are scaled up too: a 380 by 100 image gives min(0.5, 1.3) = 0.5, which
                // makes a 190 by 50 thumbnail.
                double scale = Math.Min(190d / raw.Width, 130d / raw.Height);
                // Each side is kept at least one pixel, so a very thin image cannot truncate to
                // zero, which Bitmap would refuse.
                thumbnail = new Bitmap(raw, new Size(Math.Max(1, (int)(raw.Width * scale)), Math.Max(1, (int)(raw.Height * scale))));
            }
            catch { thumbnail = null; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(Selected ? Color.FromArgb(72, 68, 130) : Color.FromArgb(54, 55, 64))) g.FillRectangle(back, ClientRectangle);
        if (Selected) using (var border = new Pen(Color.FromArgb(140, 128, 255), 2)) g.DrawRectangle(border, 1, 1, Width - 2, Height - 2);
        using var small = new Font(Font.FontFamily, 8.5f); using var bold = new Font(Font.FontFamily, 10, FontStyle.Bold);
        string kind = Clip.Kind + (Clip.Pinned ? " · ⚑ Useful" : "") + (Clip.IsVault ? " · ▣ Vault" : "");
        TextRenderer.DrawText(g, kind, small, new Rectangle(10, 8, Width - 20, 18), Color.Silver, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, Clip.Title ?? Clip.Kind, bold, new Rectangle(10, 28, Width - 20, 22), Color.White, TextFormatFlags.EndEllipsis);
        var body = new Rectangle(10, 54, Width - 20, 140);
        // The thumbnail is centred across the body and is at most 130 pixels tall, so it fits
        // within the 140-pixel body area.
        if (thumbnail is not null) g.DrawImage(thumbnail, body.X + (body.Width - thumbnail.Width) / 2, body.Y, thumbnail.Width, thumbnail.Height);
        else TextRenderer.DrawText(g, Clip.Text[..Math.Min(400, Clip.Text.Length)], Font, body, Color.Gainsboro, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        // Created is Unix seconds with a fraction, and the cast drops the fraction. The "g" format
        // gives the short date and time of the current culture.
        string when = DateTimeOffset.FromUnixTimeSeconds((long)Clip.Created).LocalDateTime.ToString("g");
        // A pending card shows the sync note in place of the source, and the source part is left
        // out when it is empty.
        TextRenderer.DrawText(g, Pending ? "Waiting to sync · " + when : when + (Clip.Source.Length > 0 ? " · " + Clip.Source : ""), small,
            new Rectangle(10, Height - 30, Width - 20, 20), Color.Silver, TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) thumbnail?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>The tray's card strip, double-buffered so cards repaint without flicker.</summary>
internal sealed class BufferedCardPanel : FlowLayoutPanel
{
    public BufferedCardPanel() => DoubleBuffered = true;
}
