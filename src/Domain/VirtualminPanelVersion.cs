namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// Reads the panel version out of an <c>info</c> answer.
/// </summary>
internal static class VirtualminPanelVersion
{
    /// <summary>An ordinary version string is a short run of letters, figures and punctuation, and nothing else.</summary>
    private const int MaxLength = 64;
    private const string Label = "virtualmin version";

    /// <summary>The version the answer reports, or null when it has none or it is not a plain version.</summary>
    public static string? Read(string? output)
    {
        foreach (var line in (output ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var text = line.Trim();
            // Only the first line opening with the label is used.
            if (!text.StartsWith(Label, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Separators between label and version are dropped, so "Virtualmin version: 7.1" gives
            // "7.1".
            var version = text[Label.Length..].TrimStart(':', '=', ' ', '\t').Trim();
            // A version that is not plain gives null without looking at later lines.
            return IsVersion(version) ? version : null;
        }

        return null;
    }

    /// <summary>Whether a value is a plain ordinary version string, with nothing that could carry text in it.</summary>
    private static bool IsVersion(string value) =>
        value.Length is > 0 and <= MaxLength
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+');
}
