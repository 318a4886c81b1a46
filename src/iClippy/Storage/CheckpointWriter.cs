namespace IClippy;

// Prepares a snapshot outside the lock, then commits it only if no newer version was committed.
internal sealed class CheckpointWriter
{
    private readonly object gate = new();
    private long committedVersion;

    public void Write(long version, Func<byte[]> prepare, Action<byte[]> commit)
    {
        var data = prepare();
        lock (gate)
        {
            if (version <= committedVersion) return;
            commit(data);
            committedVersion = version;
        }
    }
}
