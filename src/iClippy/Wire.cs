using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IClippy;

// ---- Wire: JSON and sealing shared by the library, sync and transfers ----

internal static class Wire
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
    public static string Encode(object value) => JsonSerializer.Serialize(value, value.GetType(), Json);
    public static T Decode<T>(string json) => JsonSerializer.Deserialize<T>(json, Json)!;
    public static string RandomKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public static string Seal(byte[] plain, string key, string aad) => Convert.ToBase64String(FileTransferClient.Encrypt(plain, key, aad));
    public static byte[] Open(string sealedText, string key, string aad) => FileTransferClient.Decrypt(Convert.FromBase64String(sealedText), key, aad);

    /// <summary>A Vault item keeps only its id and times in the clear; the whole item is sealed in Text with the library key.</summary>
    public static Clip Lock(Clip clip, string key) => new()
    {
        Id = clip.Id, Created = clip.Created, Modified = clip.Modified, Deleted = clip.Deleted, IsVault = true,
        Text = Seal(Encoding.UTF8.GetBytes(Encode(clip with { IsVault = true })), key, "vault:" + clip.Id)
    };

    public static Clip Unlock(Clip clip, string? key) =>
        Decode<Clip>(Encoding.UTF8.GetString(Open(clip.Text, key ?? throw new CryptographicException("Vault is locked"), "vault:" + clip.Id)))
            with { Modified = clip.Modified, Deleted = clip.Deleted };
}
