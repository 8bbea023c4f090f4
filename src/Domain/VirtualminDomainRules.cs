using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// Virtualmin's name rules: a fully-qualified domain of at least two labels of lowercase letters, digits and
/// hyphens, and a system username that starts with a letter or underscore and continues with letters, digits,
/// hyphens, dots or underscores, up to 32 characters.
/// </summary>
internal static class VirtualminDomainRules
{
    public const int MaxDomainLength = 253;
    public const int MaxLabelLength = 63;
    public const int MaxUsernameLength = 32;

    public static bool TryNormalizeDomain(string value, out string domain)
    {
        domain = string.Empty;
        // The length limit is checked before trimming, so surrounding whitespace counts toward the
        // 253.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxDomainLength)
        {
            return false;
        }

        var candidate = value.Trim().ToLowerInvariant();
        // A trailing dot yields an empty label, so "example.com." fails. A single label such as
        // "localhost" fails too.
        var labels = candidate.Split('.');
        if (labels.Length < 2 || !labels.All(IsLabel))
        {
            return false;
        }

        domain = candidate;
        return true;
    }

    /// <summary>
    /// Uppercase is rejected, not lowercased, and a leading digit fails.
    /// </summary>
    public static bool IsUsername(string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= MaxUsernameLength
        && value[0] is >= 'a' and <= 'z' or '_'
        && value.All(ch =>
            ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.');

    public static bool HasControlCharacters(string value) => value.Any(char.IsControl);

    /// <summary>
    /// Any non-empty value without control characters passes, spaces included.
    /// </summary>
    public static bool IsPassword(string? value) =>
        !string.IsNullOrEmpty(value) && !HasControlCharacters(value);

    public static bool IsEmail(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && !value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))
        && value.Split('@') is [{ Length: > 0 }, { } host]
        && host.Contains('.')
        && !host.StartsWith('.')
        && !host.EndsWith('.');

    private static bool IsLabel(string label)
    {
        // A label must be 1 to 63 characters and must not begin or end with a hyphen.
        if (label.Length is 0 or > MaxLabelLength || label[0] == '-' || label[^1] == '-')
        {
            return false;
        }

        return label.All(ch =>
            ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    }
}
