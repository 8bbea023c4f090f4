using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
/// <summary>
/// Tells what is known about a reply that failed.
/// </summary>
/// <remarks>
/// <see cref="Classify"/> reads the reason out of the wording only. When no recognised wording matches, no reason is given.
/// </remarks>
internal static class VirtualminRefusals
{
    /// <summary>The line Virtualmin gives when the login may not run remote commands.</summary>
    public const string RemoteCommandsDenied = "You are not allowed to run remote commands";

    /// <summary>Opens the line Virtualmin gives when a remote program is not there.</summary>
    public const string ProgramMissingStart = "Remote program ";

    /// <summary>Closes the same line.</summary>
    public const string ProgramMissingEnd = " does not exist";

    /// <summary>The recognised wordings, checked in this order.</summary>
    private static readonly IReadOnlyList<(string[] Keywords, PanelRefusalReason Reason)> Rules =
    [
        (["password"], PanelRefusalReason.InvalidPassword),
        (["username"], PanelRefusalReason.InvalidIdentity),
        (["domain name"], PanelRefusalReason.InvalidDomain),
        (["virtual server", "already exists"], PanelRefusalReason.InvalidDomain),
        (["maximum"], PanelRefusalReason.AtLocalLimit),
        (["cannot create any more"], PanelRefusalReason.AtLocalLimit),
        (["limit"], PanelRefusalReason.AtLocalLimit),
    ];

    /// <summary>Whether a failure is Virtualmin refusing to run anything on this connection at all.</summary>
    public static bool IsRemoteAccessDenied(string? error) =>
        error is not null && error.Contains(RemoteCommandsDenied, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a failure says a program this plugin invokes is not there, rather than that the server has failed.</summary>
    public static bool IsProgramMissing(string? error) =>
        error is not null && error.Contains(ProgramMissingStart, StringComparison.OrdinalIgnoreCase)
            && error.Contains(ProgramMissingEnd, StringComparison.OrdinalIgnoreCase);

    /// <summary>Why a failure is known to be a refusal; null when none of the recognised wordings matched.</summary>
    public static PanelRefusalReason? Classify(string? error, VirtualminCommand command)
    {
        // Keywords are matched against the scrubbed text, so a value the command carried cannot
        // trigger a rule just by containing a keyword.
        string text = VirtualminErrorText.Scrub(error, command);
        // An empty or blank error gives no reason.
        if (text.Length == 0)
        {
            return null;
        }

        // Any secret parameter counts as a password here.
        bool carriesPassword = command.Parameters.Any(parameter => parameter.IsSecret);
        // The first matching rule wins, so an error naming both a password and a username is an
        // invalid password. The broad "limit" rule is checked last.
        foreach ((string[] keywords, PanelRefusalReason reason) in Rules)
        {
            // The password rule only counts when the command carried a password.
            if (reason == PanelRefusalReason.InvalidPassword && !carriesPassword)
            {
                continue;
            }

            // Every keyword must appear somewhere, in any case and any order, e.g. both "virtual
            // server" and "already exists".
            if (keywords.All(keyword => text.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            {
                return reason;
            }
        }

        return null;
    }
}
