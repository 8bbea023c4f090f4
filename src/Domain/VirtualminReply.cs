namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
/// <summary>
/// The outcome of one Virtualmin API command. A failed command still yields a reply, carrying its error.
/// </summary>
internal sealed record VirtualminReply(
    bool Succeeded,
    string? Error,
    IReadOnlyList<VirtualminEntry> Entries,
    string? Output = null
)
{
    /// <summary>A reply that succeeded.</summary>
    public static VirtualminReply Success(IReadOnlyList<VirtualminEntry> entries, string? output = null) => new(
        Succeeded: true,
        Error: null,
        Entries: entries,
        Output: output
    );

    /// <summary>A reply that did not succeed, with no answer body.</summary>
    public static VirtualminReply Failure(string error) => new(Succeeded: false, Error: error, Entries: Array.Empty<VirtualminEntry>());
}
