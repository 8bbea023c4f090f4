namespace Renrelia.Hostpanel.Plugins.Virtualmin.Domain;

/// <summary>
/// Field labels this plugin reads and writes for plans and domains.
/// </summary>
internal static class VirtualminFields
{
    /// <summary>
    /// The plan's Virtualmin plan name.
    /// </summary>
    public const string PlanName = "plan";

    /// <summary>
    /// Whether domains created against the plan come back disabled.
    /// </summary>
    public const string Disabled = "disabled";

    /// <summary>The domain's quota in server blocks.</summary>
    public const string QuotaBlocks = "server_block_quota";

    /// <summary>The bytes of the domain's quota that are used.</summary>
    public const string QuotaUsedBytes = "server_byte_quota_used";

    /// <summary>The monthly bandwidth allowance, in bytes.</summary>
    public const string BandwidthByteLimit = "bandwidth_byte_limit";

    /// <summary>The bandwidth the domain has used this month.</summary>
    public const string BandwidthByteUsage = "bandwidth_byte_usage";

    /// <summary>
    /// A Virtualmin plan's own name.
    /// </summary>
    public const string PlanEntryName = "name";

    /// <summary>
    /// A user's login name.
    /// </summary>
    public const string Username = "username";

    /// <summary>A domain's mailbox limit.</summary>
    public const string MaximumMailboxes = "maximum_mailboxes";

    /// <summary>A domain's database limit.</summary>
    public const string MaximumDatabases = "maximum_databases";

    /// <summary>A domain's sub-server limit.</summary>
    public const string MaximumSubServers = "maximum_sub-servers";

    /// <summary>A plan's mailbox limit.</summary>
    public const string PlanMaximumMailboxes = "maximum_mailbox";

    /// <summary>A plan's database limit.</summary>
    public const string PlanMaximumDatabases = "maximum_dbs";

    /// <summary>A plan's domain limit.</summary>
    public const string PlanMaximumDomains = "maximum_doms";
}
