using Renrelia.Hostpanel.Plugins.Virtualmin.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Application;

/// <summary>
/// The reads the jobs share. "Not there" is null; any other refused reply is raised as a
/// <see cref="VirtualminPanelException"/> of kind ReadRefused, never a quiet null.
/// </summary>
internal sealed class VirtualminDirectory
{
    private readonly IVirtualminApi _api;

    public VirtualminDirectory(IVirtualminApi api)
    {
        _api = api;
    }

    /// <summary>The domain of that name, or null when the panel has none.</summary>
    public async Task<VirtualminDomain?> FindDomainAsync(VirtualminEndpoint endpoint, string domain, CancellationToken ct)
    {
        var reply = await SendReadAsync(endpoint, VirtualminCommands.FindDomain(domain), error => VirtualminNoMatch.IsNoDomain(error, domain), ct)
            .ConfigureAwait(false);
        return reply?.Entries.Select(VirtualminDomainReader.Read).FirstOrDefault(found => found.Name == domain);
    }

    /// <summary>The user's top-level domain, or null when the user owns none.</summary>
    public async Task<VirtualminDomain?> FindByUsernameAsync(VirtualminEndpoint endpoint, string username, CancellationToken ct)
    {
        var reply = await SendReadAsync(endpoint, VirtualminCommands.FindDomainsOfUser(username), error => VirtualminNoMatch.IsNoUser(error, username), ct)
            .ConfigureAwait(false);
        return reply?.Entries.Select(VirtualminDomainReader.Read).FirstOrDefault();
    }

    public async Task<IReadOnlyList<VirtualminDomain>> FindDomainsAsync(
        VirtualminEndpoint endpoint,
        IReadOnlyList<string> domains,
        CancellationToken ct)
    {
        var reply = await SendReadAsync(endpoint, VirtualminCommands.FindDomains(domains), ct).ConfigureAwait(false);
        return reply.Entries.Select(VirtualminDomainReader.Read).ToList();
    }

    /// <summary>The top-level domain names, sorted ordinally.</summary>
    public async Task<IReadOnlyList<string>> ListDomainNamesAsync(VirtualminEndpoint endpoint, CancellationToken ct)
    {
        var command = VirtualminCommands.ListTopLevelNames();
        var reply = await SendReadAsync(endpoint, command, ct).ConfigureAwait(false);
        return VirtualminDomainNames.Read(reply.Output)
            ?? throw new VirtualminPanelException(command.Program, VirtualminFailureKind.MalformedAnswer, message: "the listing holds a line that is not a domain");
    }

    /// <summary>The panel's plans; a nameless one is left out.</summary>
    public async Task<IReadOnlyList<PanelPackageDetails>> ListPlansAsync(VirtualminEndpoint endpoint, CancellationToken ct)
    {
        var reply = await SendReadAsync(endpoint, VirtualminCommands.ListPlans(), ct).ConfigureAwait(false);
        return reply.Entries.Select(VirtualminPlanReader.Read).OfType<PanelPackageDetails>().ToList();
    }

    /// <summary>The plan named as the package is, spelt as the panel spells it; null when the panel has none.</summary>
    public async Task<string?> ResolvePlanAsync(VirtualminEndpoint endpoint, string package, CancellationToken ct)
    {
        var plans = await ListPlansAsync(endpoint, ct).ConfigureAwait(false);
        return plans.FirstOrDefault(plan => string.Equals(plan.Name, package, StringComparison.OrdinalIgnoreCase))?.Name;
    }

    /// <summary>The panel's version, or null when the panel refuses or gives no readable version.</summary>
    public async Task<string?> ReadPanelVersionAsync(VirtualminEndpoint endpoint, CancellationToken ct)
    {
        var reply = await _api.SendAsync(endpoint, VirtualminCommands.PanelInfo(), ct).ConfigureAwait(false);
        return reply.Succeeded ? VirtualminPanelVersion.Read(reply.Output) : null;
    }

    private async Task<VirtualminReply> SendReadAsync(VirtualminEndpoint endpoint, VirtualminCommand command, CancellationToken ct)
        => (await SendReadAsync(endpoint, command, _ => false, ct).ConfigureAwait(false))!;

    /// <summary>The reply; null where the refusal is the panel's "not there", and any other refusal raised.</summary>
    private async Task<VirtualminReply?> SendReadAsync(
        VirtualminEndpoint endpoint,
        VirtualminCommand command,
        Func<string?, bool> isNoMatch,
        CancellationToken ct)
    {
        var reply = await _api.SendAsync(endpoint, command, ct).ConfigureAwait(false);
        return reply.Succeeded ? reply
            : isNoMatch(reply.Error) ? null
            : throw new VirtualminPanelException(command.Program, VirtualminFailureKind.ReadRefused, message: "the panel refused the read");
    }
}
