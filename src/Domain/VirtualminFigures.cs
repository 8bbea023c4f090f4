using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
/// <summary>
/// Reads Virtualmin figures. A disk quota is reported in 1 KB blocks, so it is scaled to bytes here.
/// </summary>
internal static class VirtualminFigures
{
    public const long QuotaBlockBytes = 1024;
    public const long SingleUnit = 1;

    /// <summary>Reads one figure as a whole number, scaled to bytes; null when it is not a whole number or not set.</summary>
    public static long? Figure(string? value, long unitBytes, bool allowZero)
    {
        // NumberStyles.None refuses signs, spaces and separators, so "-5" or " 5" read as null.
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var reported))
        {
            return null;
        }

        if (reported == 0 && !allowZero)
        {
            return null;
        }

        // A product past long.MaxValue would overflow, so such a figure reads as null. For
        // example, 2048 blocks give 2,097,152 bytes.
        return reported <= long.MaxValue / unitBytes ? reported * unitBytes : null;
    }

    /// <summary>Reads one count; null when it is not a whole number or not set.</summary>
    public static int? Count(string? value)
    {
        var figure = Figure(value, SingleUnit, allowZero: false);
        // A count above int.MaxValue reads as null rather than being cut short.
        return figure is null || figure.Value > int.MaxValue ? null : (int)figure.Value;
    }
}
