using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
/// <summary>
/// Reads a plan out of one answer element. Bandwidth and inode limits are not read.
/// </summary>
internal static class VirtualminPlanReader
{
    /// <summary>The plan the element carried; null when it had no name to speak of.</summary>
    public static PanelPackageDetails? Read(VirtualminEntry entry)
    {
        string? name = entry.First("name");
        // A nameless or blank-named element yields no plan rather than one with an empty name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return new PanelPackageDetails(
            name,
            DiskQuotaBytes: VirtualminFigures.Figure(entry.First("server_block_quota"), VirtualminFigures.QuotaBlockBytes, allowZero: false),
            BandwidthBytes: null,
            Inodes: null,
            EmailAccounts: VirtualminFigures.Count(entry.First("maximum_mailbox")),
            Databases: VirtualminFigures.Count(entry.First("maximum_dbs")),
            Websites: VirtualminFigures.Count(entry.First("maximum_doms")));
    }
}
