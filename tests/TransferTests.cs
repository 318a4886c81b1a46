using System.Net;
using System.Text;

namespace IClippy.Tests;

public class TransferTests
{
    static string Write(string name, byte[] bytes) { string path = Path.Combine(Library.Folder(), name); File.WriteAllBytes(path, bytes); return path; }
    static byte[] Random(int size) { var bytes = new byte[size]; new Random(size).NextBytes(bytes); return bytes; }
    static FileTransferClient Client(LibraryStore store) => new(store, journalDirectory: Library.Folder());
    static async Task<TransferItem> Only(FileTransferClient client) => (await client.List(CancellationToken.None)).Single();

    [Fact]
    public async Task UploadListAndDownloadGiveBackTheSameBytes()
    {
        var (first, second, _) = await Relay.Devices();
        byte[] bytes = Random(FileTransferClient.ChunkSize * 2 + 1000);
        await Client(first).Upload(Write("photo.raw", bytes), new Progress<double>(), CancellationToken.None);
        var item = await Only(Client(second));
        Assert.Equal(("photo.raw", bytes.Length, 3, "Uploaded · ready to download"), (item.Name, item.Record.Size, item.Record.Chunks, item.DeliverySummary));
        Assert.StartsWith("Temporary · Expires in 7 days", item.RetentionSummary);
        string saved = Path.Combine(Library.Folder(), "copy.raw");
        await Client(second).Download(item, saved, new Progress<double>(), CancellationToken.None);
        Assert.Equal(bytes, File.ReadAllBytes(saved));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(saved)!));
    }

    [Fact]
    public async Task InterruptedUploadResumesFromTheChunksAlreadySent()
    {
        var (first, _, _) = await Relay.Devices();
        string journals = Library.Folder(), path = Write("video.bin", Random(FileTransferClient.ChunkSize * 2 + 10));
        using var cancel = new CancellationTokenSource();
        var interrupted = new SyncProgress(value => { if (value is > 0 and < 1) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FileTransferClient(first, journalDirectory: journals).Upload(path, interrupted, cancel.Token));
        Assert.Empty(await Client(first).List(CancellationToken.None));
        var resumed = new List<double>();
        string id = await new FileTransferClient(first, journalDirectory: journals).Upload(path, new SyncProgress(resumed.Add), CancellationToken.None);
        Assert.Equal([1 / 3d, 2 / 3d, 1d], resumed);
        Assert.Equal(id, (await Only(Client(first))).Record.Id);
    }

    sealed class SyncProgress(Action<double> report) : IProgress<double> { public void Report(double value) => report(value); }

    [Fact]
    public async Task AChangedFileOrABadChunkIsRefused()
    {
        var (first, _, _) = await Relay.Devices();
        var client = Client(first);
        await client.Upload(Write("a.txt", Encoding.UTF8.GetBytes("original text")), new Progress<double>(), CancellationToken.None);
        var item = await Only(client);
        string target = Path.Combine(Library.Folder(), "a.txt");
        var tampered = item with { ChunkHashes = [Convert.ToBase64String(new byte[32])] };
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(tampered, target, new Progress<double>(), CancellationToken.None));
        Assert.Contains("Nothing was saved", refused.Message);
        Assert.False(File.Exists(target));
        using var http = new HttpClient();
        using var put = new HttpRequestMessage(HttpMethod.Put, Relay.Server.Address + "/api/transfers/" + item.Record.Id + "/chunks/0") { Content = new ByteArrayContent(new byte[5]) };
        put.Headers.Authorization = new("Bearer", await first.FileTransferAccess(first.State.UserId!, false));
        Assert.Equal(HttpStatusCode.BadRequest, (await http.SendAsync(put)).StatusCode);
    }

    [Fact]
    public async Task FileSentToTheOtherDeviceIsReceivedAndTheSenderSeesItSaved()
    {
        var (first, second, _) = await Relay.Devices();
        var sender = Client(first); var receiver = Client(second);
        await sender.Upload(Write("report.pdf", Random(3000)), new Progress<double>(), CancellationToken.None);
        Assert.Single(await receiver.List(CancellationToken.None));
        var device = (await sender.Devices(CancellationToken.None)).Single();
        await sender.Send(await Only(sender), device, CancellationToken.None);
        Assert.EndsWith("Waiting for device confirmation", (await Only(sender)).DeliverySummary);
        var incoming = await Only(receiver);
        Assert.StartsWith("From ", incoming.DeliverySummary);
        Assert.NotNull(incoming.IncomingFrom);
        await receiver.Download(incoming, Path.Combine(Library.Folder(), "report.pdf"), new Progress<double>(), CancellationToken.None, appIsForeground: true);
        Assert.EndsWith("Downloaded · ready to save or open", (await Only(sender)).DeliverySummary);
        await receiver.Report(incoming, "saved", 100);
        Assert.EndsWith(": Saved", (await Only(sender)).DeliverySummary);
        Assert.Equal("saved", (await Only(receiver)).IncomingState);
    }

    [Fact]
    public async Task LinksAreSharedReplacedAndRevokedAndFilesKeptOrMadeTemporary()
    {
        var (first, _, _) = await Relay.Devices();
        var client = Client(first);
        await client.Upload(Write("slides.key", Random(100)), new Progress<double>(), CancellationToken.None);
        string link = await client.Share(await Only(client), CancellationToken.None);
        Assert.StartsWith("https://transfers.example/share/#", link);
        string replaced = await client.Share(await Only(client), CancellationToken.None);
        Assert.NotEqual(link.Split('.')[1], replaced.Split('.')[1]);
        Assert.StartsWith("Link expires", (await Only(client)).LinkSummary);
        await client.Revoke(await Only(client), CancellationToken.None);
        Assert.Equal(("", 0), ((await Only(client)).LinkSummary, (await Only(client)).Record.Shared));
        await client.SetKept(await Only(client), true, CancellationToken.None);
        Assert.Equal(("Make temporary (7 days)", "Kept until you delete it · Uses 100 B of storage"), ((await Only(client)).RetentionAction, (await Only(client)).RetentionSummary));
        await client.SetKept(await Only(client), false, CancellationToken.None);
        Assert.StartsWith("Temporary · Expires in 7 days", (await Only(client)).RetentionSummary);
        await client.Delete(await Only(client), CancellationToken.None);
        Assert.Empty(await client.List(CancellationToken.None));
    }

    [Fact]
    public async Task IndexedContentsAreFoundThroughTheTraySearch()
    {
        var (first, _, _) = await Relay.Devices();
        var client = Client(first);
        await client.Upload(Write("minutes.md", Encoding.UTF8.GetBytes("Decided: adopt the zebra crossing design")), new Progress<double>(), CancellationToken.None);
        await client.Index(await Only(client), CancellationToken.None);
        var item = await Only(client);
        Assert.Equal("Contents indexed", item.SearchSummary);
        var index = new PreparedSearchIndex();
        index.Replace([new("file:" + item.Record.Id, item.Name + "\n" + item.Search?.Text, Kind: "File", Created: item.Record.Created / 1000d)], CancellationToken.None);
        Assert.Equal(["file:" + item.Record.Id], index.Search(new("zebra type:file"), CancellationToken.None));
    }

    [Fact]
    public async Task CollectionOfHistoryAndAFileGetsALinkThatIsRevoked()
    {
        var (first, _, _) = await Relay.Devices();
        var client = Client(first);
        await client.Upload(Write("map.png", Random(500)), new Progress<double>(), CancellationToken.None);
        var file = await Only(client);
        CollectionEntry[] items = [new("text", "Address", "12 Harbour Road"), new("file", file.Name, FileId: file.Record.Id, Key: file.Key, Name: file.Name)];
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CreateCollection("Trip", items, CancellationToken.None, () => false));
        var result = await client.CreateCollection("Trip", items, CancellationToken.None);
        Assert.StartsWith("https://transfers.example/collection/#", result.Url);
        Assert.True(result.Expires > DateTimeOffset.UtcNow.AddDays(6).ToUnixTimeMilliseconds());
        await client.RevokeCollection(result.Id, CancellationToken.None);
        await client.RevokeCollection(result.Id, CancellationToken.None);
        await Assert.ThrowsAsync<TransferFailure>(() => client.RevokeCollection(Guid.NewGuid().ToString(), CancellationToken.None));
    }

    [Fact]
    public async Task TrayFileCardsUploadACopiedFileAndAnnounceAnIncomingOne()
    {
        var (first, second, _) = await Relay.Devices();
        var cards = new FileCards(first);
        await cards.Capture([Write("budget.csv", Encoding.UTF8.GetBytes("rent,1200"))]);
        for (int wait = 0; wait < 200 && cards.Items.Any(c => c.Busy || c.Transfer is null); wait++) await Task.Delay(100);
        var card = cards.Items.Single();
        Assert.Equal(("Uploaded · ready to download", "Contents indexed"), (card.Status, card.Transfer!.SearchSummary));
        var inbox = new FileCards(second); int announced = 0; inbox.Incoming += count => announced += count;
        await inbox.Refresh();
        var sender = Client(first);
        await sender.Send(card.Transfer, (await sender.Devices(CancellationToken.None)).Single(), CancellationToken.None);
        await inbox.Refresh();
        await inbox.Refresh();
        Assert.Equal(1, announced);
        Assert.NotNull(inbox.Items.Single(c => c.Transfer?.Record.Id == card.Transfer.Record.Id).Transfer!.IncomingFrom);
    }
}
