namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// Tells a lookup that found nothing apart from one that failed, by the exact line Virtualmin answers with.
/// </summary>
internal static class VirtualminNoMatch
{
    /// <summary>Whether a failure is the named domain not being there.</summary>
    public static bool IsNoDomain(string? error, string domain) =>
        Matches(error, $"Virtual server {domain} does not exist");

    /// <summary>Whether a failure is the named user not owning any domain.</summary>
    public static bool IsNoUser(string? error, string username) =>
        Matches(error, $"No top-level domain owned by {username} exists");

    /// <summary>
    /// Only the whole trimmed line, in exact case, counts. An error merely containing the phrase is
    /// treated as a real failure.
    /// </summary>
    private static bool Matches(string? error, string expected) =>
        string.Equals(error?.Trim(), expected, StringComparison.Ordinal);
}
