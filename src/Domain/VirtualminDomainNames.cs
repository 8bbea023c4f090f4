/*
 * Turns list-domains --name-only output into an ordinal-sorted list of lowercase, validated names.
 * Blank lines are skipped, but a single line that fails TryNormalizeDomain makes the whole result
 * null, as does null input.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>Reads the result of <c>list-domains --name-only</c>, one name per line.</summary>
internal static class VirtualminDomainNames
{
    public static IReadOnlyList<string>? Read(string? output)
    {
        if (output is null)
        {
            return null;
        }

        // The set also drops duplicates, e.g. "Example.com" and "example.com".
        var domains = new SortedSet<string>(System.StringComparer.Ordinal);
        foreach (var line in output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var name = line.Trim();
            if (name.Length == 0)
            {
                continue;
            }

            if (!VirtualminDomainRules.TryNormalizeDomain(name, out var domain))
            {
                return null;
            }

            domains.Add(domain);
        }

        return domains.ToList();
    }
}
