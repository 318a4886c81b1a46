using System.Net;

namespace IClippy;

internal sealed class LibraryState
{
    public Pairing? Pairing { get; set; }
    public string? Email { get; set; }
    public string? UserId { get; set; }
    public string? RefreshToken { get; set; }
    public long PlanQuotaBytes { get; set; }
    public long PlanUsedBytes { get; set; }
    public bool QuotaReduced { get; set; }
    public string DeviceID { get; set; } = Guid.NewGuid().ToString();
    public long Cursor { get; set; }
    public List<Clip> Clips { get; set; } = [];
    public List<Mutation> Pending { get; set; } = [];
    public List<Mutation> PreservedConflicts { get; set; } = [];
    public Dictionary<string, long> Revisions { get; set; } = [];
    public Preferences Preferences { get; set; } = new();
}

internal sealed class RelayFailure(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}
