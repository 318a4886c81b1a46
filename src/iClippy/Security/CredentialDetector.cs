/*
 * Decides whether a piece of text looks like a secret and reports which rule matched first. The
 * checks run in a fixed order: a private key header, the provider key shapes, a JWT, a
 * secret-named assignment on any of the first 200 lines, and finally whole-text entropy. Scan
 * regexes wrap each pattern body in character boundaries so they can find a token inside longer
 * text. Token regexes anchor the same bodies so they match only a whole string. Label turns a
 * reason into display text.
 */
using System.Text.RegularExpressions;

namespace IClippy;

internal static class CredentialDetector
{
    /// <summary>
    /// Text longer than this is not scanned at all, and Match returns null.
    /// </summary>
    private const int ScanLimit = 64 * 1024;
    private const int EntropyLimit = 8 * 1024;
    private static readonly Regex PrivateKey = new("-----BEGIN [A-Z0-9 ]{0,24}PRIVATE KEY-----", RegexOptions.Compiled);
    private const string JwtBody = @"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}";
    private static readonly string[] ProviderBodies = ["sk_live_[A-Za-z0-9]{16,}", "rk_live_[A-Za-z0-9]{16,}", "pk_live_[A-Za-z0-9]{16,}", "whsec_[A-Za-z0-9]{16,}", "ghp_[A-Za-z0-9]{20,}", "gho_[A-Za-z0-9]{20,}", "github_pat_[A-Za-z0-9_]{22,}", "(AKIA|ASIA)[A-Z0-9]{16}", "xox[bp]-[A-Za-z0-9-]{10,}", "AIza[A-Za-z0-9_-]{35}", "SG\\.[A-Za-z0-9_-]{16,}\\.[A-Za-z0-9_-]{16,}", "glpat-[A-Za-z0-9_-]{20,}"];
    private static readonly Regex[] ProviderScans = ProviderBodies.Select(Boundary).ToArray();
    private static readonly Regex[] ProviderTokens = ProviderBodies.Select(b => new Regex("^(?:" + b + ")$", RegexOptions.Compiled)).ToArray();
    private static readonly Regex JwtScan = Boundary(JwtBody);
    private static readonly Regex JwtToken = new("^(?:" + JwtBody + ")$", RegexOptions.Compiled);
    private static readonly Regex AssignmentKey = new(@"^(export[ \t]+)?[A-Za-z0-9_.-]*(SECRET|TOKEN|PASSWORD|API_?KEY|CREDENTIAL)[A-Za-z0-9_.-]*[ \t]*[:=]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Masked = new("^[x*.…-]+$", RegexOptions.Compiled);
    private static readonly Regex Hex = new("^[0-9a-fA-F]+$", RegexOptions.Compiled), UuidShape = new("^[0-9a-fA-F-]{36}$", RegexOptions.Compiled), Numeric = new(@"^[0-9.,_+-]+$", RegexOptions.Compiled), Words = new("^[A-Za-z]+$", RegexOptions.Compiled), Opaque = new("^[A-Za-z0-9+/=_.~-]+$", RegexOptions.Compiled);
    public static string Label(CredentialReason reason) => reason switch { CredentialReason.PrivateKey => "private key block", CredentialReason.ProviderKey => "provider key", CredentialReason.JsonWebToken => "JWT", CredentialReason.Assignment => "credential assignment", _ => "high-entropy string" };
    /// <summary>
    /// The lookbehind rejects a match preceded by a letter, digit, _, +, /, = or -, so "xsk_live_…"
    /// does not count as an "sk_live_" key. The lookahead only forbids a following letter or digit.
    /// </summary>
    private static Regex Boundary(string body) => new("(?<![A-Za-z0-9_+/=-])(?:" + body + ")(?![A-Za-z0-9])", RegexOptions.Compiled);
    public static bool LooksLikeCredential(string text) => Match(text) != null;
    public static CredentialReason? Match(string text)
    {
        // Null, empty, oversized or whitespace-only text yields null.
        if (string.IsNullOrEmpty(text) || text.Length > ScanLimit) return null; var trimmed = text.Trim(); if (trimmed.Length == 0) return null;
        if (PrivateKey.IsMatch(trimmed)) return CredentialReason.PrivateKey;
        if (ProviderScans.Any(r => r.IsMatch(trimmed))) return CredentialReason.ProviderKey;
        if (JwtScan.IsMatch(trimmed)) return CredentialReason.JsonWebToken;
        // Lines are split on '\n' and only the first 200 are checked; IsCredentialAssignment
        // strips any '\r'.
        foreach (var raw in trimmed.Split('\n').Take(200)) if (IsCredentialAssignment(raw)) return CredentialReason.Assignment;
        // The entropy check applies only when the whole trimmed text is one whitespace-free token
        // of at most 8 KB.
        if (!trimmed.Any(char.IsWhiteSpace) && trimmed.Length <= EntropyLimit && IsHighEntropySecret(trimmed)) return CredentialReason.HighEntropy;
        return null;
    }

    // One provider key token, checked locally. Shapes reuse the scanner patterns.
    public static bool IsProviderKey(string token) => token.Length is >= 20 and <= 300 && ProviderTokens.Any(r => r.IsMatch(token));
    public static bool IsJWT(string token) => token.Length <= EntropyLimit && JwtToken.IsMatch(token);

    // KEY = value, KEY: value, or export KEY = value where KEY names a secret,
    // the value is 8–4096 characters, has no whitespace and is not a placeholder.
    public static bool IsCredentialAssignment(string rawLine)
    {
        // Lines starting with # or // are treated as comments and never count.
        var line = rawLine.Trim(' ', '\t', '\r'); if (line.Length > 4096 || line.StartsWith('#') || line.StartsWith("//")) return false;
        if (!AssignmentKey.IsMatch(line)) return false;
        // Splits at the first '=' or ':'. For "DB_PASSWORD: hunter2secret" the value is
        // "hunter2secret", which is 13 characters long, so the line matches.
        var delimiter = line.IndexOfAny(['=', ':']); if (delimiter < 0) return false;
        // Surrounding quotes, backticks and trailing commas or semicolons are stripped before the
        // length and placeholder checks.
        var value = line[(delimiter + 1)..].Trim(' ', '\t').Trim('"', '\'', '`', ',', ';');
        if (value.Length < 8 || value.Length > 4096 || value.Any(char.IsWhiteSpace)) return false;
        return !IsPlaceholder(value);
    }
    private static bool IsPlaceholder(string value)
    {
        string lower = value.ToLowerInvariant();
        if (value.StartsWith('$') || value.StartsWith('<') || value.StartsWith('{') || value.Contains("${")) return true;         // env/template refs
        if (new[] { "changeme", "placeholder", "example", "redacted" }.Any(lower.Contains)) return true;
        if (new[] { "your", "my-", "test-", "fake", "dummy" }.Any(lower.StartsWith)) return true;                         // your-key-here
        return Masked.IsMatch(lower);                                                                       // masked: xxxx****
    }
    public static bool IsHighEntropySecret(string token)
    {
        // Tokens outside 32 to 512 characters never match.
        if (token.Length is < 32 or > 512) return false;
        if (token.Any(char.IsWhiteSpace)) return false;                                                       // Prose contains spaces.
        if (token.Contains("://") || token.Contains('@') || token.Contains('/') || token.Contains('\\')) return false; // URLs, addresses, and paths are not credentials.
        if (Hex.IsMatch(token) || UuidShape.IsMatch(token) || Numeric.IsMatch(token) || Words.IsMatch(token)) return false; // Hex, UUID and numeric IDs and plain words must not match.
        if (!token.Any(char.IsAsciiLetter) || !token.Any(char.IsAsciiDigit)) return false;                    // Opaque tokens require both classes.
        if (!Opaque.IsMatch(token)) return false;
        // The threshold is in bits per character. For example, 32 characters drawn equally from 16
        // symbols score exactly 4.0 and pass, while 32 distinct characters score 5.0.
        return Entropy(token) >= 4.0;
    }
    public static double Entropy(string token)
    {
        // Computes Shannon entropy by counting each character, then summing -p·log2(p) over the
        // counts.
        var counts = new Dictionary<char, int>(); foreach (char ch in token) counts[ch] = counts.GetValueOrDefault(ch) + 1;
        double total = token.Length, entropy = 0;
        foreach (int count in counts.Values) { double p = count / total; entropy -= p * Math.Log2(p); }
        return entropy;
    }
}
