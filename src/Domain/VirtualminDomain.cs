namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>A virtual domain as the panel sees it, taken from the list data of <c>list-domains</c>.</summary>
internal sealed record VirtualminDomain(
    string Name,
    string PlanName,
    bool IsDisabled,
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes,
    string? OwnerName = null,
    int? MailboxesLimit = null,
    int? DatabasesLimit = null,
    int? DomainsLimit = null);
