using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace IClippy.Tests;

public class RuleTests
{
    static List<string> Search(SearchQuery query) => index.Search(query, CancellationToken.None).Select(k => k[5..]).ToList();
    static readonly PreparedSearchIndex index = new();
    static RuleTests()
    {
        double now = Wire.Now;
        index.Replace([
            new("clip:recipe", "tomato soup", Title: "Dinner", Kind: "Text", Created: now - 60, Pinned: true, CategoryId: "food", Category: "Food"),
            new("clip:link", "https://example.com", Kind: "Link", Created: now - 3 * 86400),
            new("clip:image", "", Title: "Copied image", Kind: "Image", Created: now - 40 * 86400, Ocr: "invoice total"),
            new("file:report", "report.pdf\nquarterly tomato prices", Kind: "File", Created: now - 120, Incoming: true),
            new("file:mine", "notes.txt", Kind: "File", Created: now - 30)], CancellationToken.None);
    }

    [Fact]
    public void SearchAppliesEachFilterAndQueryWordNewestFirst()
    {
        Assert.Equal(["mine", "recipe", "report", "link", "image"], Search(new()));
        Assert.Equal(["recipe", "report"], Search(new("TOMATO")));
        Assert.Equal(["report"], Search(new("tomato type:file")));
        Assert.Equal(["report"], Search(new("to:me")));
        Assert.Equal(["image"], Search(new("invoice")));
        Assert.Equal(["recipe"], Search(new("food")));
        Assert.Equal(["link"], Search(new("", "Link")));
        Assert.Equal(["mine", "recipe", "report"], Search(new("", Days: 1)));
        Assert.Equal(["recipe"], Search(new("", PinnedOnly: true)));
        Assert.Equal(["recipe"], Search(new("", CategoryId: "food")));
        Assert.Empty(Search(new("tomato", "Link")));
        Assert.Throws<OperationCanceledException>(() => index.Search(new(), new CancellationToken(true)));
    }

    [Theory]
    [InlineData("-----BEGIN RSA PRIVATE KEY-----\nMIIEow", "private key block")]
    [InlineData("key: sk_live_abcdefghijklmnopqrstuvwx", "provider key")]
    [InlineData("AKIAABCDEFGHIJKLMNOP", "provider key")]
    [InlineData("Bearer eyJhbGciOiJIUzI1.eyJzdWIiOiIxMjM0.SflKxwRJSMeKKF2QT4fw", "JWT")]
    [InlineData("# config\nexport DB_PASSWORD=\"hunter2hunter2\"", "credential assignment")]
    [InlineData("Zx8qT2vLm9Rk4Wp7Yc3Nb6Hd1Gf5Js0Ae", "high-entropy string")]
    [InlineData("API_KEY=your-key-here", null)]
    [InlineData("PASSWORD=${DB_PASSWORD}", null)]
    [InlineData("# TOKEN=abcdefgh12345", null)]
    [InlineData("SECRET=short", null)]
    [InlineData("d41d8cd98f00b204e9800998ecf8427ed41d8cd98f00b204", null)]
    [InlineData("123e4567-e89b-12d3-a456-426614174000", null)]
    [InlineData("https://example.com/path/Zx8qT2vLm9Rk4Wp7Yc3Nb6Hd1Gf5Js0Ae", null)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa1", null)]
    [InlineData("the quick brown fox jumps over the lazy dog", null)]
    [InlineData("", null)]
    public void CredentialDetectorNamesWhatItFinds(string text, string? expected) =>
        Assert.Equal(expected, CredentialDetector.Match(text) is { } reason ? CredentialDetector.Label(reason) : null);

    [Fact]
    public void CredentialDetectorSkipsTextPastItsScanLimit() =>
        Assert.Null(CredentialDetector.Match(new string('x', 70_000) + "\n-----BEGIN PRIVATE KEY-----"));

    [Fact]
    public void TransferSearchExtractsTextAndPdfAndRefusesOtherFormats()
    {
        string folder = Library.Folder();
        string text = Path.Combine(folder, "notes.md"); File.WriteAllText(text, "Quarterly\u0007plan 🚀");
        Assert.Equal(new TransferSearch("Quarterly plan 🚀", "Contents indexed"), TransferSearch.Extract(text, "notes.md", CancellationToken.None));
        string binary = Path.Combine(folder, "data.txt"); File.WriteAllBytes(binary, [65, 0, 66]);
        Assert.Equal("Text encoding is not supported", TransferSearch.Extract(binary, "data.txt", CancellationToken.None).Status);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(595, 842).AddText("Invoice total 42", 12, new(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        string pdf = Path.Combine(folder, "invoice.pdf"); File.WriteAllBytes(pdf, builder.Build());
        var extracted = TransferSearch.Extract(pdf, "invoice.PDF", CancellationToken.None);
        Assert.Contains("Invoice total 42", extracted.Text);
        Assert.Equal("Contents indexed", extracted.Status);
        Assert.Equal(new TransferSearch("", "Filename search only for this format"), TransferSearch.Extract(pdf, "invoice.zip", CancellationToken.None));
        Assert.Equal(TransferSearch.Limit, System.Text.Encoding.UTF8.GetByteCount(TransferSearch.Bounded(new string('é', 20_000))));
    }

    [Fact]
    public void BlockCopyRefusesCardsThatAreNoLongerLiveAsDrawn()
    {
        var store = Library.WithVault(); string? status = null; store.Changed += () => status = store.Status;
        store.Capture("alpha", null); store.Capture("beta", null);
        var alpha = store.Live("alpha"); var beta = store.Live("beta");
        Assert.False(store.BlockCopy(alpha with { Text = "ALPHA" }));
        store.Remove(alpha, false);
        Assert.True(store.BlockCopy(alpha));
        Assert.Equal("This item was deleted. Nothing was copied.", status);
        store.Update(Wire.Lock(beta, store.State.Pairing!.Key), false);
        Assert.True(store.BlockCopy(beta));
        Assert.Contains("moved to your Vault", status);
        Assert.True(store.BlockCopy(new Clip { Text = "never stored" }));
    }
}
