/*
 * Maps one list-domains entry to a VirtualminDomain by taking the first value of each named field.
 * The name is lowercased. Byte fields use SingleUnit while the block quota is scaled by
 * QuotaBlockBytes. Usage figures pass allowZero true while limits pass false.
 */
using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// Builds a <see cref="VirtualminDomain"/> from one block of <c>list-domains --multiline</c> output. Usage and limits
/// are the Virtualmin server's figures.
/// </summary>
internal static class VirtualminDomainReader
{
    public static VirtualminDomain Read(VirtualminEntry entry)
    {
        return new VirtualminDomain(
            Name: entry.Name.ToLowerInvariant(),
            PlanName: entry.First("plan"),
            IsDisabled: IsOn(entry.First("disabled")),
            DiskUsedBytes: VirtualminFigures.Figure(entry.First("server_byte_quota_used"), VirtualminFigures.SingleUnit, allowZero: true),
            DiskLimitBytes: VirtualminFigures.Figure(entry.First("server_block_quota"), VirtualminFigures.QuotaBlockBytes, allowZero: false),
            BandwidthUsedBytes: VirtualminFigures.Figure(entry.First("bandwidth_byte_usage"), VirtualminFigures.SingleUnit, allowZero: true),
            BandwidthLimitBytes: VirtualminFigures.Figure(entry.First("bandwidth_byte_limit"), VirtualminFigures.SingleUnit, allowZero: false),
            OwnerName: entry.First("username"),
            MailboxesLimit: VirtualminFigures.Count(entry.First("maximum_mailboxes")),
            DatabasesLimit: VirtualminFigures.Count(entry.First("maximum_databases")),
            DomainsLimit: VirtualminFigures.Count(entry.First("maximum_sub-servers")));
    }

    /// <summary>
    /// Missing or blank counts as enabled. Any other value but no, false or 0, in any letter case,
    /// counts as disabled, e.g. "NO" gives false and "1" or "yes" gives true.
    /// </summary>
    private static bool IsOn(string? value) =>
        !string.IsNullOrWhiteSpace(value) && !OffWords.Contains(value, StringComparer.OrdinalIgnoreCase);

    private static readonly string[] OffWords = { "no", "false", "0", };
}
