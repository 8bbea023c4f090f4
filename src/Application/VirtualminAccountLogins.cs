/*
 * Issues single sign-on links and login details for a hosted Virtualmin domain on a given server.
 * Each public method hands a per-endpoint worker to VirtualminAccess.RunAsync, together with the
 * matching Refused factory. Both workers first normalize the service's provisioning reference into
 * a domain and look it up through the directory. An unusable reference gives an
 * UnknownProvisioningRef refusal and an absent domain gives NotFound, and in either case no
 * further server work is done.
 */
using Renrelia.Hostpanel.Plugins.Virtualmin.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualmin.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.Virtualmin.Application;

internal sealed class VirtualminAccountLogins
{
    private readonly IVirtualminApi _api;
    private readonly VirtualminDirectory _directory;

    public VirtualminAccountLogins(IVirtualminApi api, VirtualminDirectory directory)
    {
        _api = api;
        _directory = directory;
    }

    public Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct)
    {
        return VirtualminAccess.RunAsync(
            context.Server,
            endpoint => CreateLinkOnAsync(endpoint, context.Service, ct),
            PanelSsoResult.Refused);
    }

    public Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        return VirtualminAccess.RunAsync(
            context.Server,
            endpoint => LoginDetailsOnAsync(endpoint, context, ct),
            ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused);
    }

    private async Task<PanelSsoResult> CreateLinkOnAsync(
        VirtualminEndpoint endpoint,
        PanelService service,
        CancellationToken ct)
    {
        if (!VirtualminDomainRules.TryNormalizeDomain(service.ProvisioningRef, out var domain))
        {
            return PanelSsoResult.Refused(PanelRefusalReason.UnknownProvisioningRef);
        }

        var found = await _directory.FindDomainAsync(endpoint, domain, ct);
        if (found is null)
        {
            return PanelSsoResult.NotFound();
        }

        // Only a ProgramMissing panel failure becomes NotSupported here, and any other exception
        // from SendAsync is not caught in this method.
        VirtualminReply reply;
        try
        {
            reply = await _api.SendAsync(endpoint, VirtualminCommands.CreateLoginLink(domain), ct);
        }
        catch (VirtualminPanelException ex) when (ex.Kind == VirtualminFailureKind.ProgramMissing)
        {
            return PanelSsoResult.NotSupported();
        }

        // A reply reported as failed and output from which no link can be read both map to the
        // same ServerRejected refusal.
        if (!reply.Succeeded)
        {
            return PanelSsoResult.Refused(PanelRefusalReason.ServerRejected);
        }

        // The link is read from the command output against the endpoint's base address, and the
        // caller receives its absolute URI form.
        var link = VirtualminLoginLinks.Read(reply.Output, endpoint.BaseAddress);
        return link is null
            ? PanelSsoResult.Refused(PanelRefusalReason.ServerRejected)
            : PanelSsoResult.Issued(link.AbsoluteUri);
    }

    private async Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> LoginDetailsOnAsync(
        VirtualminEndpoint endpoint,
        PanelAccountContext context,
        CancellationToken ct)
    {
        if (!VirtualminDomainRules.TryNormalizeDomain(context.Service.ProvisioningRef, out var domain))
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(
                PanelRefusalReason.UnknownProvisioningRef);
        }

        var found = await _directory.FindDomainAsync(endpoint, domain, ct);
        if (found is null)
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();
        }

        // A domain with a blank or missing owner name cannot give a usable login user, so it is
        // refused instead of being returned with an empty name.
        if (string.IsNullOrWhiteSpace(found.OwnerName))
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(PanelRefusalReason.ServerRejected);
        }

        // No password is ever returned here. The host address comes from the server context, while
        // the panel URL comes from the endpoint.
        return ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(new PanelLoginDetails(
            found.OwnerName,
            ClientPassword: null,
            found.Name,
            context.Server.IpAddress,
            endpoint.ControlPanelUrl));
    }
}
