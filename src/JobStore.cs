using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelneVo.MemoQ;

/// <summary>
/// Remembers the Idempotency-Key each scan's upload uses, by the SHA-256 of the scan's content, so
/// importing the same scan again (after a time-out or a crash) sends the same key and BelneVo hands
/// back the document it already has. One small JSON file an account, named after a hash of the API
/// key: the key itself is never written.
/// </summary>
public sealed class JobStore(string folder, string apiKey)
{
    readonly string _path = Path.Combine(folder, $"belnevo-memoq-jobs-{Hash(Encoding.UTF8.GetBytes(apiKey))[..16]}.json");

    /// <summary>The scan's Idempotency-Key: the one saved for its content, or a new one, saved before the upload.</summary>
    public string KeyFor(string scanPath)
    {
        var content = Hash(File.ReadAllBytes(scanPath));
        var keys = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? []
            : [];
        if (keys.TryGetValue(content, out var key)) return key;
        keys[content] = key = Guid.NewGuid().ToString();
        File.WriteAllText(_path, JsonSerializer.Serialize(keys));
        return key;
    }

    static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
