using System.Text.RegularExpressions;

namespace Zaltavik.Mcp.Tools;

/// <summary>
/// Refuses text that looks like it holds a credential before anything is written: items are plain
/// files, and secrets belong in the vault, which this server never reaches. A placeholder such as
/// <c>password={{password}}</c> is not a secret and passes.
/// </summary>
public static class SecretCheck
{
    private static readonly (string What, Regex Pattern)[] Patterns =
    [
        ("a private key", new Regex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----", RegexOptions.Compiled)),
        ("an access key", new Regex(@"\bAKIA[0-9A-Z]{16}\b", RegexOptions.Compiled)),
        ("a token", new Regex(@"\b(?:gh[pousr]_[A-Za-z0-9]{30,}|github_pat_\w{20,}|xox[abprs]-[A-Za-z0-9-]{10,}|sk-[A-Za-z0-9_-]{20,})", RegexOptions.Compiled)),
        ("a token", new Regex(@"\beyJ[\w-]{10,}\.eyJ[\w-]{10,}\.[\w-]{10,}", RegexOptions.Compiled)),
        // A password in a connection string (Password=...;), or a quoted literal given to a password,
        // key or token name; placeholders, parameters and variables ({{x}}, <x>, $x, %x%, @x, *) are
        // no values, and neither is code such as password = input().
        ("a password", new Regex(@"\b(?:password|passwd|pwd)=(?![{<$%@:*])[^\s;'""]{4,}", RegexOptions.Compiled | RegexOptions.IgnoreCase)),
        ("a password or key", new Regex(@"\b(?:password|passwd|pwd|secret|api[_-]?key|access[_-]?token|client[_-]?secret|token)[""']?\s*[=:]\s*[""'](?![{<$%@*])[^""'\s]{6,}[""']",
            RegexOptions.Compiled | RegexOptions.IgnoreCase)),
        ("a password in an address", new Regex(@"\b[a-z][a-z0-9+.-]*://[^\s:/@]+:(?!\{\{)[^\s@/]+@", RegexOptions.Compiled | RegexOptions.IgnoreCase)),
    ];

    /// <summary>The refusal to give, or null when none of the texts looks like it holds a secret.</summary>
    public static string? Check(params string?[] texts)
    {
        foreach (var text in texts)
        {
            if (string.IsNullOrEmpty(text))
                continue;
            foreach (var (what, pattern) in Patterns)
                if (pattern.IsMatch(text))
                    return $"The text seems to hold {what}, so nothing was saved. Secrets belong in the Zaltavik vault, which this server cannot reach: leave the secret out or write a {{{{placeholder}}}} in its place.";
        }
        return null;
    }
}
