namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// One item of a Virtualmin API answer's <c>data</c> listing: a name, and one or more texts under each label. A repeated label folds into a
/// list of texts.
/// </summary>
internal sealed record VirtualminEntry(string Name, IReadOnlyDictionary<string, IReadOnlyList<string>> Values)
{
    /// <summary>Gets the first text of a child element, or null when it is missing.</summary>
    public string? First(string label)
    {
        // Labels match without regard to case and the first match wins, so a later label differing
        // only in case is never read.
        foreach (var value in Values)
        {
            if (string.Equals(value.Key, label, StringComparison.OrdinalIgnoreCase))
            {
                // A label with an empty list reads as missing.
                return value.Value.Count == 0 ? null : value.Value[0].Trim();
            }
        }

        return null;
    }
}
