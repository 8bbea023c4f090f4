/*
 * Reads Virtualmin domains through VirtualminDirectory and turns them into the SDK's account,
 * usage, package and paged list results. Like the login operations, each public method passes a
 * per-endpoint lambda and a Refused factory to VirtualminAccess.RunAsync. Single-account reads
 * normalize the provisioning reference, look the domain up and return NotFound when it is absent.
 * Listing pages through domain names with a name-based cursor. ToAccount is the shared mapping
 * from a directory domain to a PanelAccount, used by both the single read and the list.
 */
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Application;

internal sealed class VirtualminAccountReader
{
    /// <summary>
    ///     Rows per listing page.
    /// </summary>
    public const int ListPageSize = 100;

    private readonly VirtualminDirectory _directory;
    private readonly TimeProvider _timeProvider;

    public VirtualminAccountReader(VirtualminDirectory directory, TimeProvider timeProvider)
    {
        _directory = directory;
        _timeProvider = timeProvider;
    }

    public Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct)
    {
        return VirtualminAccess.RunAsync(
            context.Server,
            endpoint => GetUsageOnAsync(endpoint, context.Service, ct),
            PanelUsageResult.Refused);
    }

    public Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct)
    {
        return VirtualminAccess.RunAsync(
            context.Server,
            endpoint => ListOnAsync(endpoint, context, ct),
            PanelAccountListResult.Refused);
    }

    public Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(
        PanelListPackagesContext context,
        CancellationToken ct)
    {
        // Plans from the directory are wrapped as a successful result unchanged, and this lambda
        // has no refusal or not-found branch of its own.
        return VirtualminAccess.RunAsync(
            context.Server,
            async endpoint => ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Done(
                await _directory.ListPlansAsync(endpoint, ct)),
            ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused);
    }

    public Task<ValueResult<PanelAccount, PanelRefusalReason>> GetAccountAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        return VirtualminAccess.RunAsync(
            context.Server,
            async endpoint =>
            {
                if (!VirtualminDomainRules.TryNormalizeDomain(context.Service.ProvisioningRef, out var domain))
                {
                    return ValueResult<PanelAccount, PanelRefusalReason>.Refused(
                        PanelRefusalReason.UnknownProvisioningRef);
                }

                var found = await _directory.FindDomainAsync(endpoint, domain, ct);
                return found is null
                    ? ValueResult<PanelAccount, PanelRefusalReason>.NotFound()
                    : ValueResult<PanelAccount, PanelRefusalReason>.Done(ToAccount(endpoint, found));
            },
            ValueResult<PanelAccount, PanelRefusalReason>.Refused);
    }

    /// <summary>
    /// The domain name fills both leading fields. A disabled domain maps to Suspended and any other
    /// domain to Active.
    /// </summary>
    private static PanelAccount ToAccount(VirtualminEndpoint endpoint, VirtualminDomain domain)
    {
        return new PanelAccount(
            domain.Name,
            domain.Name,
            domain.IsDisabled ? PanelAccountStatus.Suspended : PanelAccountStatus.Active,
            domain.PlanName,
            endpoint.ControlPanelUrl);
    }

    private async Task<PanelUsageResult> GetUsageOnAsync(
        VirtualminEndpoint endpoint,
        PanelService service,
        CancellationToken ct)
    {
        if (!VirtualminDomainRules.TryNormalizeDomain(service.ProvisioningRef, out var domain))
        {
            return PanelUsageResult.Refused(PanelRefusalReason.UnknownProvisioningRef);
        }

        var found = await _directory.FindDomainAsync(endpoint, domain, ct);
        if (found is null)
        {
            return PanelUsageResult.NotFound();
        }

        // The read time comes from the injected TimeProvider rather than the system clock. The
        // mailbox, database and domain limits are copied alongside the disk and bandwidth figures.
        return PanelUsageResult.Read(new PanelUsage(
            found.DiskUsedBytes,
            found.DiskLimitBytes,
            found.BandwidthUsedBytes,
            found.BandwidthLimitBytes,
            _timeProvider.GetUtcNow())
        {
            MailboxesLimit = found.MailboxesLimit, DatabasesLimit = found.DatabasesLimit,
            DomainsLimit = found.DomainsLimit
        });
    }

    private async Task<PanelAccountListResult> ListOnAsync(
        VirtualminEndpoint endpoint,
        PanelListAccountsContext context,
        CancellationToken ct)
    {
        // An unsupported account level and an unparseable cursor both give a ServerRejected
        // refusal before any domain names are fetched from the server.
        if (!VirtualminAccountLevels.IsSupported(context.Level))
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.ServerRejected);
        }

        // The cursor is the last name of the previous page. When one is present it is normalized
        // the same way as a provisioning reference, and only names that compare ordinally greater
        // than it are kept.
        var after = string.Empty;
        if (context.Cursor is not null && !VirtualminDomainRules.TryNormalizeDomain(context.Cursor, out after))
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.ServerRejected);
        }

        var names = await _directory.ListDomainNamesAsync(endpoint, ct);

        var remaining = names
            .Where(name => string.CompareOrdinal(name, after) > 0)
            .ToList();
        // The page is the first ListPageSize names left after the cursor filter, taken in the
        // order the directory returned them.
        var page = remaining.Take(ListPageSize).ToList();
        // An empty remainder returns an empty page with no next cursor and skips the detail lookup
        // entirely.
        if (page.Count == 0)
        {
            return PanelAccountListResult.Page(Array.Empty<PanelAccount>(), null);
        }

        // Details are fetched only for this page's names, and the resulting accounts are sorted
        // ordinally by name before they are returned.
        var found = await _directory.FindDomainsAsync(endpoint, page, ct);
        var accounts = found
            .OrderBy(domain => domain.Name, StringComparer.Ordinal)
            .Select(domain => ToAccount(endpoint, domain))
            .ToList();

        // A next cursor is given only when names remain beyond this page. With 250 names left,
        // this page holds 100 and the cursor is its last name. With exactly 100 left, the cursor
        // is null.
        var next = remaining.Count > page.Count ? page[^1] : null;
        return PanelAccountListResult.Page(accounts, next);
    }
}
