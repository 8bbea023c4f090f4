namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
/// <summary>
/// Picks the login link out of a <c>create-login-link</c> run's output. A path is resolved against the
/// panel; a full link is taken only when it points at the panel's own scheme, host and port and carries no user info.
/// </summary>
internal static class VirtualminLoginLinks
{
    /// <summary>The link this run produced, or null when no line of the output carried one.</summary>
    public static Uri? Read(string? output, Uri panel)
    {
        ArgumentNullException.ThrowIfNull(panel);

        // The first line yielding a link wins, and later lines are ignored.
        foreach (var line in (output ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var text = line.Trim();
            if (IsPath(text))
            {
                return new Uri(panel, text);
            }

            if (Uri.TryCreate(text, UriKind.Absolute, out var link) && IsPanelLink(link, panel))
            {
                return link;
            }
        }

        return null;
    }

    /// <summary>
    /// "//host" is a scheme-relative link pointing off the panel, and "/\" can be read the same
    /// way, so neither counts as a path.
    /// </summary>
    private static bool IsPath(string text) => text.Length > 1 && text[0] == '/' && text[1] is not '/' and not '\\';

    /// <summary>
    /// Uri.Port gives the scheme's default when none is written, so an explicit default port still
    /// matches.
    /// </summary>
    private static bool IsPanelLink(Uri link, Uri panel) => link.UserInfo.Length == 0
        && string.Equals(link.Scheme, panel.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(link.Host, panel.Host, StringComparison.OrdinalIgnoreCase)
        && link.Port == panel.Port;
}
