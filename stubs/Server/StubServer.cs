// Stand-in for iClippy's servers, which can't be reached here: the account and sync relay
// (/api/…) and the file transfers API (/api/transfers…), on loopback, with data kept in memory.
// It never sees a password or a library key: accounts keep a hash of the verifier the client
// derives, and a library key wrapped by the client. Billing is a plain stand-in: checkout
// answers with a page that takes no payment, and only MakePro, a test's in-process call, makes
// an account Pro.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IClippy;

public sealed class StubServer : IDisposable
{
    const long Day = 86_400_000, ChunkSize = 4_194_304, MaxSize = 100 * 1024 * 1024;
    sealed class Account
    {
        public string Id = Guid.NewGuid().ToString(), Email = "", Verifier = "", WrappedKey = "";
        public bool Pro; public long Seq;
        public Dictionary<string, (long Seq, string Blob)> Records = [];
        public Dictionary<string, Transfer> Transfers = [];
        public HashSet<string> Spent = [];
        public Dictionary<string, JsonObject> Devices = [];
        public Dictionary<string, string?> Collections = [];
    }
    sealed class Transfer
    {
        public JsonObject Record = [];
        public byte[]?[] Chunks = [];
        public bool Ready;
        public string? ShareToken;
    }

    readonly HttpListener listener = new();
    readonly Dictionary<string, Account> accounts = [];
    readonly Dictionary<string, string> refreshTokens = [];
    readonly Dictionary<string, (string Account, DateTime Expires)> accessTokens = [];
    readonly object gate = new();
    public string Address { get; }
    public long FreeQuota { get; set; } = 200L * 1024 * 1024;
    public long ProQuota { get; set; } = 5L * 1024 * 1024 * 1024;
    public TimeSpan AccessLifetime { get; set; } = TimeSpan.FromMinutes(15);

    public StubServer(int port)
    {
        Address = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    static void Main(string[] args)
    {
        using var server = new StubServer(args.Length > 0 ? int.Parse(args[0]) : 8787);
        Console.WriteLine($"iClippy stub server on {server.Address}; point the app at it with ICLIPPY_SERVER={server.Address}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => listener.Close();

    /// <summary>Billing stand-in: the only way an account becomes Pro, for a test's own call.</summary>
    public void MakePro(string email) { lock (gate) accounts[email.ToLowerInvariant()].Pro = true; }

    sealed class Failure(int status, string message) : Exception(message) { public int Status { get; } = status; }
    static Failure Fail(int status, string message) => new(status, message);
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    static string Hash(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));

    async Task Serve(HttpListenerContext context)
    {
        var request = context.Request; var response = context.Response;
        object? answer; int status = 200;
        try
        {
            using var buffer = new MemoryStream();
            await request.InputStream.CopyToAsync(buffer);
            lock (gate) answer = Route(request.HttpMethod, request.Url!.AbsolutePath.TrimEnd('/'), request.QueryString, request.Headers["Authorization"], buffer.ToArray());
        }
        catch (Failure failure) { status = failure.Status; answer = new JsonObject { ["error"] = failure.Message }; }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or NullReferenceException)
        { status = 400; answer = new JsonObject { ["error"] = "The request was not understood." }; }
        response.StatusCode = status;
        byte[] body = answer switch
        {
            null => [],
            byte[] bytes => bytes,
            string html => Encoding.UTF8.GetBytes(html),
            JsonNode node => Encoding.UTF8.GetBytes(node.ToJsonString()),
            _ => throw new InvalidOperationException()
        };
        response.ContentType = answer switch { byte[] => "application/octet-stream", string => "text/html; charset=utf-8", _ => "application/json" };
        try { await response.OutputStream.WriteAsync(body, 0, body.Length); response.Close(); } catch (HttpListenerException) { }
    }

    object? Route(string method, string path, System.Collections.Specialized.NameValueCollection query, string? authorization, byte[] data)
    {
        JsonObject Body() => JsonNode.Parse(data)!.AsObject();
        string Text(string name) => (string?)Body()[name] ?? throw Fail(400, $"Missing {name}.");
        if (method == "GET" && path.StartsWith("/checkout/"))
            return "<html><body><h1>iClippy checkout (stand-in)</h1><p>This stand-in takes no payment. Your plan stays Free.</p></body></html>";
        switch (method, path)
        {
            case ("POST", "/api/accounts"):
            {
                string email = Text("email").Trim().ToLowerInvariant();
                if (accounts.ContainsKey(email)) throw Fail(409, "An account with this email already exists. Sign in instead.");
                var account = accounts[email] = new Account { Email = email, Verifier = Hash(Text("verifier")), WrappedKey = Text("wrappedKey") };
                return Session(account);
            }
            case ("POST", "/api/sessions"):
            {
                if (!accounts.TryGetValue(Text("email").Trim().ToLowerInvariant(), out var account) || account.Verifier != Hash(Text("verifier")))
                    throw Fail(401, "The email or password is not correct.");
                var session = Session(account); session["wrappedKey"] = account.WrappedKey;
                return session;
            }
            case ("POST", "/api/tokens"):
            {
                if (!refreshTokens.TryGetValue(Text("refreshToken"), out var id)) throw Fail(401, "Your session ended. Sign in again through Settings.");
                string token = Token(); accessTokens[token] = (id, DateTime.UtcNow + AccessLifetime);
                return new JsonObject { ["accessToken"] = token, ["expiresIn"] = AccessLifetime.TotalSeconds };
            }
        }
        var owner = Authorize(authorization);
        void CheckPassword() { if (owner.Verifier != Hash(Text("verifier"))) throw Fail(401, "The password is not correct. Nothing was deleted."); }
        Purge(owner);
        if (path.StartsWith("/api/transfers")) return Transfers(owner, method, path["/api/transfers".Length..], data);
        switch (method, path)
        {
            case ("GET", "/api/library"):
            {
                long after = long.Parse(query["after"] ?? "0");
                var events = new JsonArray();
                foreach (var (id, record) in owner.Records.Where(r => r.Value.Seq > after).OrderBy(r => r.Value.Seq).Take(200))
                    events.Add(new JsonObject { ["id"] = id, ["seq"] = record.Seq, ["blob"] = record.Blob });
                return new JsonObject { ["events"] = events };
            }
            case ("POST", "/api/library"):
            {
                string id = Text("id"), blob = Text("blob");
                long current = owner.Records.TryGetValue(id, out var record) ? record.Seq : 0;
                if ((long)Body()["base"]! != current) throw Fail(409, "This item changed on another device. Your edit is kept on this PC.");
                if (Used(owner) - (record.Blob?.Length ?? 0) + blob.Length > Quota(owner)) throw Fail(413, "Sync storage is full. Remove large clips or upgrade for more space.");
                owner.Records[id] = (++owner.Seq, blob);
                return new JsonObject { ["seq"] = owner.Seq };
            }
            case ("GET", "/api/plan"):
            {
                long used = Used(owner), quota = Quota(owner);
                return new JsonObject { ["usedBytes"] = used, ["quotaBytes"] = quota, ["pro"] = owner.Pro, ["storageNearLimit"] = used >= quota * 0.8, ["storageAtLimit"] = used >= quota };
            }
            case ("POST", "/api/checkout"):
                return new JsonObject { ["url"] = $"{Address}/checkout/{Token()}?term={Uri.EscapeDataString(Text("term"))}" };
            case ("POST", "/api/account/verify"):
                CheckPassword();
                return new JsonObject();
            case ("DELETE", "/api/account"):
                CheckPassword();
                accounts.Remove(owner.Email);
                foreach (var token in refreshTokens.Where(t => t.Value == owner.Id).Select(t => t.Key).ToArray()) refreshTokens.Remove(token);
                foreach (var token in accessTokens.Where(t => t.Value.Account == owner.Id).Select(t => t.Key).ToArray()) accessTokens.Remove(token);
                return new JsonObject();
        }
        throw Fail(404, "Not found.");
    }

    JsonObject Session(Account account)
    {
        string token = Token(); refreshTokens[token] = account.Id;
        return new JsonObject { ["userId"] = account.Id, ["refreshToken"] = token };
    }

    Account Authorize(string? authorization)
    {
        string token = authorization?.StartsWith("Bearer ") == true ? authorization[7..] : "";
        if (!accessTokens.TryGetValue(token, out var access) || access.Expires < DateTime.UtcNow) throw Fail(401, "Your session expired.");
        return accounts.Values.FirstOrDefault(a => a.Id == access.Account) ?? throw Fail(401, "This account was deleted.");
    }

    long Quota(Account account) => account.Pro ? ProQuota : FreeQuota;
    static long Used(Account account) => account.Records.Values.Sum(r => (long)r.Blob.Length) + account.Transfers.Values.Sum(t => (long)t.Record["size"]!);

    /// <summary>Temporary files expire seven days after upload; kept ones stay.</summary>
    static void Purge(Account account)
    {
        foreach (var (id, transfer) in account.Transfers.Where(t => t.Value.Ready && (int)t.Value.Record["kept"]! == 0 && (long)t.Value.Record["expires"]! < Now).ToArray())
        { account.Transfers.Remove(id); account.Spent.Add(id); }
    }

    object? Transfers(Account owner, string method, string path, byte[] data)
    {
        JsonObject Body() => JsonNode.Parse(data)!.AsObject();
        string[] parts = path.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        Transfer Find(string id) => owner.Transfers.TryGetValue(id, out var found) ? found : throw Fail(404, "This file is no longer available.");
        static void Upsert(JsonObject record, string list, JsonObject row)
        {
            var rows = record[list] as JsonArray ?? [];
            foreach (var old in rows.Where(r => (string)r!["deviceId"]! == (string)row["deviceId"]!).ToArray()) rows.Remove(old);
            rows.Add(row); record[list] = rows;
        }
        switch (method, parts)
        {
            case ("GET", []):
                return new JsonObject { ["files"] = new JsonArray(owner.Transfers.Values.Where(t => t.Ready).OrderByDescending(t => (long)t.Record["created"]!).Select(t => t.Record.DeepClone()).ToArray()) };
            case ("DELETE", []):
                foreach (var id in owner.Transfers.Keys) owner.Spent.Add(id);
                owner.Transfers.Clear(); owner.Collections.Clear();
                return new JsonObject();
            case ("POST", []):
            {
                var body = Body(); string id = (string)body["id"]!; long size = (long)body["size"]!;
                if (owner.Spent.Contains(id)) throw Fail(410, "This upload expired. Start it again.");
                if (owner.Transfers.ContainsKey(id)) return new JsonObject();
                if (size is < 1 or > MaxSize || (int)body["chunks"]! != (size + ChunkSize - 1) / ChunkSize) throw Fail(400, "Choose a file between 1 byte and 100 MB.");
                if (Used(owner) + size > Quota(owner)) throw Fail(413, "Storage is full. Delete kept files or upgrade for more space.");
                owner.Transfers[id] = new Transfer
                {
                    Chunks = new byte[(int)body["chunks"]!][],
                    Record = new JsonObject { ["id"] = id, ["size"] = size, ["chunks"] = (int)body["chunks"]!, ["metadata"] = (string)body["metadata"]!, ["wrappedKey"] = (string)body["wrappedKey"]!, ["created"] = 0, ["expires"] = 0, ["shared"] = 0, ["kept"] = 0 }
                };
                return new JsonObject();
            }
            case ("POST", ["devices"]):
            {
                var body = Body();
                owner.Devices[(string)body["id"]!] = new JsonObject { ["id"] = (string)body["id"]!, ["metadata"] = (string)body["metadata"]!, ["seen"] = Now };
                return new JsonObject();
            }
            case ("GET", ["devices"]):
                return new JsonObject { ["devices"] = new JsonArray(owner.Devices.Values.Select(d => d.DeepClone()).ToArray()) };
            case ("POST", ["collections"]):
            {
                var body = Body();
                if (body["fileIds"]!.AsArray().Any(f => !owner.Transfers.ContainsKey((string)f!))) throw Fail(404, "A file in this collection is no longer available.");
                string token = Token(); owner.Collections[(string)body["id"]!] = token;
                return new JsonObject { ["token"] = token, ["expires"] = Now + 7 * Day };
            }
            case ("DELETE", ["collections", var id, "share"]):
                if (!owner.Collections.ContainsKey(id)) throw Fail(404, "This collection is no longer shared.");
                owner.Collections[id] = null;
                return new JsonObject();
            case ("GET", [var id, "upload-status"]):
            {
                var transfer = Find(id);
                return new JsonObject { ["ready"] = transfer.Ready, ["received"] = new JsonArray(Enumerable.Range(0, transfer.Chunks.Length).Where(i => transfer.Chunks[i] is not null).Select(i => (JsonNode)i).ToArray()) };
            }
            case ("PUT", [var id, "chunks", var n]):
            {
                var transfer = Find(id); int index = int.Parse(n); long size = (long)transfer.Record["size"]!;
                if (transfer.Ready || index < 0 || index >= transfer.Chunks.Length || data.Length != Math.Min(ChunkSize, size - index * ChunkSize) + 28)
                    throw Fail(400, "This chunk does not belong to the upload.");
                transfer.Chunks[index] = data;
                return new JsonObject();
            }
            case ("GET", [var id, "chunks", var n]):
            {
                var transfer = Find(id); int index = int.Parse(n);
                return transfer.Ready && index >= 0 && index < transfer.Chunks.Length ? transfer.Chunks[index] : throw Fail(404, "This chunk is not available.");
            }
            case ("POST", [var id, "complete"]):
            {
                var transfer = Find(id);
                if (transfer.Chunks.Any(c => c is null)) throw Fail(409, "The upload is not complete yet.");
                transfer.Ready = true; transfer.Record["created"] = Now; transfer.Record["expires"] = Now + 7 * Day;
                return new JsonObject();
            }
            case ("POST", [var id, "search"]):
                Find(id).Record["searchMetadata"] = (string)Body()["metadata"]!;
                return new JsonObject();
            case ("POST", [var id, "send"]):
            {
                var body = Body(); var transfer = Find(id);
                if (!owner.Devices.ContainsKey((string)body["deviceId"]!)) throw Fail(404, "That device has not checked in.");
                Upsert(transfer.Record, "deliveries", new JsonObject { ["deviceId"] = (string)body["deviceId"]!, ["metadata"] = (string)body["metadata"]!, ["sentAt"] = Now });
                return new JsonObject();
            }
            case ("POST", [var id, "delivery-state"]):
            {
                var body = Body();
                Upsert(Find(id).Record, "deliveryStates", new JsonObject { ["deviceId"] = (string)body["deviceId"]!, ["metadata"] = (string)body["metadata"]!, ["updated"] = Now });
                return new JsonObject();
            }
            case ("POST", [var id, "share"]):
            {
                var transfer = Find(id); var record = transfer.Record;
                transfer.ShareToken = Token(); record["shared"] = 1;
                record["shareExpires"] = (int)record["kept"]! == 1 ? Now + 7 * Day : Math.Min(Now + 7 * Day, (long)record["expires"]!);
                return new JsonObject { ["token"] = transfer.ShareToken };
            }
            case ("DELETE", [var id, "share"]):
            {
                var transfer = Find(id);
                transfer.ShareToken = null; transfer.Record["shared"] = 0; transfer.Record.Remove("shareExpires");
                return new JsonObject();
            }
            case ("POST", [var id, "retention"]):
            {
                var record = Find(id).Record; bool kept = (bool)Body()["kept"]!;
                record["kept"] = kept ? 1 : 0;
                if (!kept) record["expires"] = Now + 7 * Day;
                return new JsonObject();
            }
            case ("DELETE", [var id]):
                if (!owner.Transfers.Remove(id)) throw Fail(404, "This file is no longer available.");
                owner.Spent.Add(id);
                return new JsonObject();
        }
        throw Fail(404, "Not found.");
    }
}
