using System.Text;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
/// <summary>
/// Keeps an error text fit to show and to log.
/// <list type="bullet">
/// <item><description><see cref="Scrub"/> stops a password from being logged in the clear, and masks the other values the command carried.</description></item>
/// <item><description><see cref="ValuePlaceholder"/> and <see cref="ReplaceWholeToken"/> mask a value only where it stands alone, never inside a longer word.</description></item>
/// </list>
/// </summary>
internal static class VirtualminErrorText
{
    /// <summary>What a sensitive value is shown as.</summary>
    public const string ValuePlaceholder = "<value>";

    /// <summary>The error with the values the command carried masked, and control characters turned into spaces.</summary>
    public static string Scrub(string? error, VirtualminCommand command)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return string.Empty;
        }

        var text = error;
        // Longest values go first, so a secret masked everywhere cannot cut into a longer value
        // before that value is masked.
        foreach (var parameter in command.Parameters
            .Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .OrderByDescending(parameter => parameter.Value?.Length ?? 0))
        {
            var value = parameter.Value ?? string.Empty;
            // A secret is masked even inside a longer word; any other value only where it stands
            // alone.
            text = parameter.IsSecret ? text.Replace(value, "***", StringComparison.OrdinalIgnoreCase) : ReplaceWholeToken(text, value);
        }

        // Control characters become spaces, so a line break in the error cannot start a fake log
        // line.
        return new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
    }

    /// <summary>
    /// Replaces <paramref name="value" /> only where it stands alone: a substring of a longer token is left untouched.
    /// </summary>
    private static string ReplaceWholeToken(string text, string value)
    {
        StringBuilder builder = new();
        var scanned = 0;
        while (scanned < text.Length)
        {
            var at = text.IndexOf(value, scanned, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                break;
            }

            var after = at + value.Length;
            // A letter or digit on either side means the match sits inside a longer token. For
            // example, "ann" in "joanna" stays, but "user ann:" becomes "user <value>:".
            var embedded = (at > 0 && char.IsLetterOrDigit(text[at - 1])) || (after < text.Length && char.IsLetterOrDigit(text[after]));
            builder.Append(text, scanned, at - scanned);
            builder.Append(embedded ? text.Substring(at, value.Length) : ValuePlaceholder);
            // Scanning resumes after the match, so overlapping matches are not examined.
            scanned = after;
        }

        builder.Append(text, scanned, text.Length - scanned);
        return builder.ToString();
    }
}
