/*
 * Turns a sync page's events array into (id, seq, Clip) tuples by opening each event's blob with
 * the key and that event's id, then decoding the UTF-8 text as a Clip.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using System.Text.Json;
using IClippy;

namespace IClippy;

internal static class SyncPage
{
    public static (string Id, long Seq, Clip Clip)[] Decode(JsonElement page, string key) =>
        page.GetProperty("events").EnumerateArray().Select(e => {
            string id = e.GetProperty("id").GetString()!;
            var clip = Wire.Decode<Clip>(Encoding.UTF8.GetString(Wire.Open(e.GetProperty("blob").GetString()!, key, id)));
            // A clip whose own Id differs from its event id stops the whole page.
            if (clip.Id != id) throw new CryptographicException("Record identity mismatch. Your library is preserved.");
            return (id, e.GetProperty("seq").GetInt64(), clip);
        }).ToArray();
}
